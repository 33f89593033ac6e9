/*
 * Nested types that describe MainWindow's export choices: which audio stream to keep, which video
 * encoder preset to use, audio bitrate presets, frame rate caps and the crop, frame rate and
 * watermark transform for a cut. The records and enums hold only data, apart from two derived
 * values: FrameRateLimit turns a limit into a concrete rate for a given source, and
 * ExportVideoTransform reports whether any transform forces a re-encode.
 */
using System.Windows;

namespace DipshitCut;

public partial class MainWindow : Window
{
    private enum AudioExportMode
    {
        FirstAudio,
        NoAudio,
        SpecificStream,
    }

    /// <summary>
    /// StreamIndex is only meaningful with SpecificStream. Both static presets carry null.
    /// </summary>
    private sealed record AudioExportSelection(AudioExportMode Mode, int? StreamIndex)
    {
        public static AudioExportSelection FirstAudio { get; } = new(AudioExportMode.FirstAudio, null);
        public static AudioExportSelection NoAudio { get; } = new(AudioExportMode.NoAudio, null);
    }

    private enum OutputVideoKind
    {
        H264,
        Hevc,
        Vp8,
        Vp9,
        Av1,
    }

    private enum HardwareEncoderKind
    {
        None,
        Nvenc,
        Qsv,
        Amf,
    }

    /// <summary>
    /// Kind groups presets by codec, so several presets share one Kind and differ by Encoder and
    /// HardwareKind. Only the software H264 preset leaves ForceReencode false. Every hardware
    /// preset sets SupportsTwoPassSizeLimit to false, while software presets keep the default true.
    /// </summary>
    private sealed record OutputVideoSettings(OutputVideoKind Kind, string Name, string Encoder, string AudioEncoder, string Extension, bool ForceReencode, HardwareEncoderKind HardwareKind = HardwareEncoderKind.None, bool SupportsTwoPassSizeLimit = true)
    {
        public static OutputVideoSettings H264 { get; } = new(OutputVideoKind.H264, "H264", "libx264", "aac", ".mp4", false);
        public static OutputVideoSettings Hevc { get; } = new(OutputVideoKind.Hevc, "H265", "libx265", "aac", ".mp4", true);
        public static OutputVideoSettings Vp8 { get; } = new(OutputVideoKind.Vp8, "VP8", "libvpx", "libopus", ".webm", true);
        public static OutputVideoSettings Vp9 { get; } = new(OutputVideoKind.Vp9, "VP9", "libvpx-vp9", "libopus", ".webm", true);
        public static OutputVideoSettings Av1 { get; } = new(OutputVideoKind.Av1, "AV1", "libsvtav1", "libopus", ".webm", true);
        public static OutputVideoSettings H264Nvenc { get; } = new(OutputVideoKind.H264, "H264 NVENC", "h264_nvenc", "aac", ".mp4", true, HardwareEncoderKind.Nvenc, false);
        public static OutputVideoSettings HevcNvenc { get; } = new(OutputVideoKind.Hevc, "H265 NVENC", "hevc_nvenc", "aac", ".mp4", true, HardwareEncoderKind.Nvenc, false);
        public static OutputVideoSettings Av1Nvenc { get; } = new(OutputVideoKind.Av1, "AV1 NVENC", "av1_nvenc", "libopus", ".webm", true, HardwareEncoderKind.Nvenc, false);
        public static OutputVideoSettings H264Qsv { get; } = new(OutputVideoKind.H264, "H264 QSV", "h264_qsv", "aac", ".mp4", true, HardwareEncoderKind.Qsv, false);
        public static OutputVideoSettings HevcQsv { get; } = new(OutputVideoKind.Hevc, "H265 QSV", "hevc_qsv", "aac", ".mp4", true, HardwareEncoderKind.Qsv, false);
        public static OutputVideoSettings Vp9Qsv { get; } = new(OutputVideoKind.Vp9, "VP9 QSV", "vp9_qsv", "libopus", ".webm", true, HardwareEncoderKind.Qsv, false);
        public static OutputVideoSettings Av1Qsv { get; } = new(OutputVideoKind.Av1, "AV1 QSV", "av1_qsv", "libopus", ".webm", true, HardwareEncoderKind.Qsv, false);
        public static OutputVideoSettings H264Amf { get; } = new(OutputVideoKind.H264, "H264 AMF", "h264_amf", "aac", ".mp4", true, HardwareEncoderKind.Amf, false);
        public static OutputVideoSettings HevcAmf { get; } = new(OutputVideoKind.Hevc, "H265 AMF", "hevc_amf", "aac", ".mp4", true, HardwareEncoderKind.Amf, false);
        public static OutputVideoSettings Av1Amf { get; } = new(OutputVideoKind.Av1, "AV1 AMF", "av1_amf", "libopus", ".webm", true, HardwareEncoderKind.Amf, false);

        /// <summary>
        /// Holds all fifteen presets: software encoders first, then NVENC, QSV and AMF, each group
        /// in codec order.
        /// </summary>
        public static IReadOnlyList<OutputVideoSettings> All { get; } =
        [
            H264, Hevc, Vp8, Vp9, Av1, H264Nvenc, HevcNvenc, Av1Nvenc, H264Qsv, HevcQsv, Vp9Qsv, Av1Qsv, H264Amf, HevcAmf, Av1Amf
        ];
    }

    private readonly record struct AspectRatio(double Width, double Height);

    private readonly record struct AudioEncodeSettings(int Kbps, int? Channels)
    {
        /// <summary>
        /// None uses zero for both bitrate and channels. Standard leaves Channels null, while
        /// LowMono sets it to one.
        /// </summary>
        public static AudioEncodeSettings None { get; } = new(0, 0);
        public static AudioEncodeSettings Standard { get; } = new(96, null);
        public static AudioEncodeSettings LowMono { get; } = new(64, 1);
    }

    /// <summary>
    /// Exactly one of the two values is set when built through Absolute or SourceDivisor.
    /// </summary>
    private readonly record struct FrameRateLimit(double? AbsoluteFrameRate, double? SourceDivisorValue)
    {
        public static FrameRateLimit Absolute(double frameRate) => new(frameRate, null);
        public static FrameRateLimit SourceDivisor(double divisor) => new(null, divisor);

        /// <summary>
        /// Returns the target rate, or null when no change should be made. For example,
        /// SourceDivisor(2) on a 60 fps source gives 30, which is below 59.999, so 30 is returned.
        /// Absolute(60) on the same source is not below 59.999, so it gives null. When the source
        /// rate is zero or negative, the absolute value is returned unchecked and a divisor limit
        /// yields null.
        /// </summary>
        public double? Resolve(double sourceFrameRate)
        {
            if (sourceFrameRate <= 0.0) return AbsoluteFrameRate;

            var resolved = SourceDivisorValue.HasValue
                ? sourceFrameRate / SourceDivisorValue.Value
                : AbsoluteFrameRate;
            // Null also covers an absolute limit at or below zero. The 0.001 tolerance below keeps
            // a target equal to the source rate from counting as a reduction.
            if (resolved is null || resolved <= 0.0) return null;

            // Never upsample video or generate duplicate/blended frames.
            return resolved < sourceFrameRate - 0.001 ? resolved : null;
        }
    }

    private enum PreciseCutOutcome
    {
        SmartRendered,
        Reencoded,
    }

    private readonly record struct VideoResolution(int Width, int Height);

    private sealed record SizeLimitedEncodeResult(VideoResolution Resolution, int VideoKbps, int AudioKbps, int? AudioChannels, double? FrameRate);

    private readonly record struct SourceSizeTargetSuggestion(long TargetBytes, long InputBytes);

    /// <summary>
    /// AudioStreamCount lets callers check whether a chosen audio stream exists.
    /// </summary>
    private sealed record SourceVideoInfo(TimeSpan Duration, double FrameRate, int Width, int Height, string VideoCodec, int AudioStreamCount);

    private sealed record VideoCrop(int Width, int Height, int X, int Y);

    private sealed record ExportVideoTransform(VideoCrop? Crop, double? FrameRate, string WatermarkText, bool ForceReencode)
    {
        /// <summary>
        /// Any one setting is enough to require a re-encode: a crop, a frame rate, a non-empty
        /// watermark or the forced flag. A null or empty watermark text adds nothing.
        /// </summary>
        public bool RequiresReencode => ForceReencode || Crop is not null || FrameRate is not null || !string.IsNullOrEmpty(WatermarkText);
    }
}
