/*
 * Tests that UserDefaultsStore saves ExportDefaults as JSON and reads them back, and checks the
 * three results TryLoad can give: loaded values, no file, and unreadable content. Each test gets
 * its own temporary folder, which Dispose deletes.
 */
namespace DipshitCut.Tests;

public sealed class UserDefaultsStoreTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("dipshitcut-settings-").FullName;

    public void Dispose()
    {
        Directory.Delete(_folder, recursive: true);
    }

    [Fact]
    public void SavedDefaultsLoadBackWithEveryValue()
    {
        // The nested folder does not exist yet, so Save has to create the missing parent
        // directories.
        var store = new UserDefaultsStore(Path.Combine(_folder, "nested", "settings.json"));
        var saved = new ExportDefaults
        {
            FileSizeLimit = "8.5MB",
            CropAspect = "21:9",
            MaxFrameRate = "1/3 source",
            AudioMode = SavedAudioExportMode.NoAudio,
            OutputFormat = "VP9",
            EncodingPreset = "Fast",
            WatermarkText = "It's mine",
            PreserveFullResolution = true,
            PreserveHighQualityAudio = true,
            PreciseCut = true
        };

        store.Save(saved);

        Assert.True(store.TryLoad(out ExportDefaults? loaded, out string? error));
        Assert.Null(error);
        // Compares the whole object, so any property lost between save and load fails here.
        Assert.Equal(saved, loaded);
        // The audio mode enum is expected in the file as its name, not as a number.
        Assert.Contains("\"NoAudio\"", File.ReadAllText(store.FilePath));
    }

    [Fact]
    public void MissingFileIsFineButFileThatIsNotJsonFailsWithMessage()
    {
        var store = new UserDefaultsStore(Path.Combine(_folder, "settings.json"));
        // A missing file is not an error: TryLoad succeeds with no defaults and no message.
        Assert.True(store.TryLoad(out ExportDefaults? missing, out string? missingError));
        Assert.Null(missing);
        Assert.Null(missingError);

        File.WriteAllText(store.FilePath, "this is not json");

        Assert.False(store.TryLoad(out ExportDefaults? loaded, out string? error));
        Assert.Null(loaded);
        Assert.False(string.IsNullOrWhiteSpace(error));
    }
}
