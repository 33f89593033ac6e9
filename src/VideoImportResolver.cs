/*
 * Turns clipboard contents or a drag-and-drop data object into a video import request, either a
 * local video file or an http/https URL. A file-drop list is tried first, and the first existing
 * path with a video extension wins. Otherwise text is pulled out and scanned, first as a whole and
 * then token by token. An ExternalException raised while reading makes either entry point return
 * false.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;

namespace DipshitCut;

internal static class VideoImportResolver
{
	/// <summary>
	/// The set is case-insensitive, so ".MP4" matches. Path.GetExtension keeps the leading dot,
	/// which is why each entry has one.
	/// </summary>
	private static readonly HashSet<string> VideoFileExtensions = new(StringComparer.OrdinalIgnoreCase)
	{
		".3g2",
		".3gp",
		".avi",
		".divx",
		".dv",
		".flv",
		".m2ts",
		".m4v",
		".mkv",
		".mov",
		".mp4",
		".mpeg",
		".mpg",
		".mts",
		".mxf",
		".ogv",
		".rm",
		".rmvb",
		".ts",
		".vob",
		".webm",
		".wmv"
	};

	public static bool TryFromClipboard(out VideoImportRequest? request)
	{
		request = null;

		try
		{
			// A drop list with no usable video falls through to the text check instead of failing.
			if (Clipboard.ContainsFileDropList() && TryFromFileDrop(Clipboard.GetFileDropList().Cast<string>(), out request))
			{
				return true;
			}

			return Clipboard.ContainsText() && TryFromText(Clipboard.GetText(), out request);
		}
		catch (ExternalException)
		{
			return false;
		}
	}

	public static bool TryFromDataObject(IDataObject data, out VideoImportRequest? request)
	{
		request = null;

		try
		{
			if (data.GetDataPresent(DataFormats.FileDrop) &&
				data.GetData(DataFormats.FileDrop) is string[] paths &&
				TryFromFileDrop(paths, out request))
			{
				return true;
			}

			return TryGetDataObjectText(data, out var text) && TryFromText(text, out request);
		}
		catch (ExternalException)
		{
			return false;
		}
	}

	public static bool IsVideoFilePath(string path)
	{
		return VideoFileExtensions.Contains(Path.GetExtension(path));
	}

	private static bool TryFromFileDrop(IEnumerable<string> paths, out VideoImportRequest? request)
	{
		request = null;

		foreach (var path in paths)
		{
			// Missing files and other extensions are skipped, and any paths after the first match
			// are ignored.
			if (string.IsNullOrWhiteSpace(path) || !File.Exists(path) || !IsVideoFilePath(path))
			{
				continue;
			}

			request = new VideoImportRequest.LocalFile(path);
			return true;
		}

		return false;
	}

	private static bool TryFromText(string text, out VideoImportRequest? request)
	{
		request = null;

		foreach (var candidate in GetTextCandidates(text))
		{
			// The local path is checked before URL parsing. Uri.TryCreate would accept an absolute
			// Windows path as a file URI, which the scheme check below would then drop.
			if (File.Exists(candidate) && IsVideoFilePath(candidate))
			{
				request = new VideoImportRequest.LocalFile(candidate);
				return true;
			}

			if (!Uri.TryCreate(candidate, UriKind.Absolute, out var url))
			{
				continue;
			}

			if (url.Scheme != Uri.UriSchemeHttp && url.Scheme != Uri.UriSchemeHttps)
			{
				continue;
			}

			request = new VideoImportRequest.RemoteUrl(url);
			return true;
		}

		return false;
	}

	private static IEnumerable<string> GetTextCandidates(string text)
	{
		// The whole text is yielded first so that a path with spaces, such as "C:\My
		// Videos\a.mp4", can match before splitting breaks it apart.
		var cleanedText = CleanTextCandidate(text);
		if (!string.IsNullOrWhiteSpace(cleanedText))
		{
			yield return cleanedText;
		}

		foreach (var token in text.Split(['\r', '\n', '\t', ' '], StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
		{
			var cleaned = CleanTextCandidate(token);
			if (!string.IsNullOrWhiteSpace(cleaned))
			{
				yield return cleaned;
			}
		}
	}

	private static string CleanTextCandidate(string value)
	{
		return value.Trim().Trim('"', '\'', '<', '>', ',', ';');
	}

	private static bool TryGetDataObjectText(IDataObject data, out string text)
	{
		text = "";
		// The order of this array sets the priority between formats.
		var formats = new[]
		{
			DataFormats.UnicodeText,
			DataFormats.Text,
			"UniformResourceLocatorW",
			"UniformResourceLocator"
		};

		foreach (var format in formats)
		{
			if (!data.GetDataPresent(format))
			{
				continue;
			}

			var value = data.GetData(format);
			switch (value)
			{
				case string stringValue when !string.IsNullOrWhiteSpace(stringValue):
					text = stringValue;
					return true;
				case MemoryStream stream:
					// Of these formats, only "UniformResourceLocatorW" ends in W, so only that one
					// is decoded as UTF-16 and the rest as UTF-8.
					var unicode = format.EndsWith("W", StringComparison.Ordinal);
					if (TryReadString(stream, unicode, out var streamText))
					{
						text = streamText;
						return true;
					}

					break;
			}
		}

		return false;
	}

	private static bool TryReadString(MemoryStream stream, bool unicode, out string text)
	{
		text = "";
		var bytes = stream.ToArray();
		if (bytes.Length == 0)
		{
			return false;
		}

		// Trailing NUL terminators are removed before the whitespace trim.
		text = (unicode ? System.Text.Encoding.Unicode : System.Text.Encoding.UTF8).GetString(bytes).TrimEnd('\0').Trim();
		return !string.IsNullOrWhiteSpace(text);
	}
}
