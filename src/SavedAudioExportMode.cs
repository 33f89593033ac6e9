/*
 * Two choices for saved exports: take the first audio, or none.
 */
namespace DipshitCut;

internal enum SavedAudioExportMode
{
	FirstAudio,
	NoAudio
}
