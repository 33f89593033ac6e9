/*
 * Loads and saves export defaults as indented JSON in one file, with enums written by name.
 * TryLoad reports success and a null result when the file does not exist, and turns read and parse
 * failures into a message instead of throwing. Save creates the folder if needed, writes a
 * uniquely named temporary file, then moves it over the target.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DipshitCut;

internal sealed class UserDefaultsStore
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    public UserDefaultsStore(string filePath)
    {
        FilePath = filePath;
    }

    public string FilePath { get; }

    /// <summary>
    /// Puts settings.json in an application subfolder of the per-user local application data
    /// folder.
    /// </summary>
    public static UserDefaultsStore CreateDefault()
    {
        var folder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "DipshitCut");
        return new UserDefaultsStore(Path.Combine(folder, "settings.json"));
    }

    public bool TryLoad(out ExportDefaults? defaults, out string? errorMessage)
    {
        defaults = null;
        errorMessage = null;

        if (!File.Exists(FilePath))
        {
            // A missing file counts as success with defaults left null, which callers can tell
            // apart from a failed load.
            return true;
        }

        try
        {
            var json = File.ReadAllText(FilePath);
            defaults = JsonSerializer.Deserialize<ExportDefaults>(json, JsonOptions);
            // Deserializing the JSON literal null yields no object, which is reported as a
            // failure.
            if (defaults is null)
            {
                errorMessage = "settings file is empty";
                return false;
            }

            return true;
        }
        catch (Exception exc) when (exc is IOException or UnauthorizedAccessException or JsonException or NotSupportedException)
        {
            errorMessage = exc.Message;
            return false;
        }
    }

    public void Save(ExportDefaults defaults)
    {
        var directory = Path.GetDirectoryName(FilePath);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        var json = JsonSerializer.Serialize(defaults, JsonOptions);
        // If the write fails, the existing settings file is left untouched, because it is replaced
        // only by the final move.
        var temporaryPath = $"{FilePath}.{Guid.NewGuid():N}.tmp";
        File.WriteAllText(temporaryPath, json);
        File.Move(temporaryPath, FilePath, overwrite: true);
    }
}
