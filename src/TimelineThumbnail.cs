/*
 * Pairs a frame image with its time on the timeline for the thumbnail strip.
 */
using System.Windows.Media;

namespace DipshitCut;

public sealed record TimelineThumbnail(TimeSpan Time, ImageSource Image);
