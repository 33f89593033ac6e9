/*
 * Holds default choices for an export as a record of settable properties, with labels such as "Any
 * size" and "No crop" standing for no limit.
 */
namespace DipshitCut;

internal sealed record ExportDefaults
{
    public string FileSizeLimit { get; set; } = "Any size";

    public string CropAspect { get; set; } = "No crop";

    public string MaxFrameRate { get; set; } = "Any FPS";

    public SavedAudioExportMode AudioMode { get; set; } = SavedAudioExportMode.FirstAudio;

    public string OutputFormat { get; set; } = "H264";

    public string EncodingPreset { get; set; } = "Normal";

    public string WatermarkText { get; set; } = "";

    /// <summary>
    /// The three flags default to false when unset.
    /// </summary>
    public bool PreserveFullResolution { get; set; }

    public bool PreserveHighQualityAudio { get; set; }

    public bool PreciseCut { get; set; }
}
