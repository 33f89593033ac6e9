/*
 * Models an import source as either a local file path or a remote URL.
 */
namespace DipshitCut;

internal abstract record VideoImportRequest
{
	/// <summary>
	/// The private constructor keeps the two nested records as the only possible subtypes.
	/// </summary>
	private VideoImportRequest()
	{
	}

	public sealed record LocalFile(string Path) : VideoImportRequest;

	public sealed record RemoteUrl(Uri Url) : VideoImportRequest;
}
