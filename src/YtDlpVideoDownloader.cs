/*
 * Downloads a video from a URL by running yt-dlp into a new session folder under a cache
 * directory, then returns the newest supported video file found there. Each download first clears
 * cache folders older than a day, sparing the path to keep, and then checks that yt-dlp starts and
 * reports a version. Lines from both process streams go into one shared buffer for error messages,
 * and selected lines become throttled status reports. After a successful download, a marker file
 * records the video's path relative to its session folder, and later cleanup reads that marker to
 * decide what to delete.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace DipshitCut;

internal sealed class YtDlpVideoDownloader
{
	private const string YtDlpExecutable = "yt-dlp";
	private const string DownloadMarkerFileName = ".dipshitcut-download";
	/// <summary>
	/// A marked session whose marker was written within this span survives cleanup, and so does an
	/// unmarked folder modified within it.
	/// </summary>
	private static readonly TimeSpan CacheMaxAge = TimeSpan.FromDays(1);
	/// <summary>
	/// This is the minimum gap between progress reports from one stream reader; non-progress status
	/// lines are never throttled.
	/// </summary>
	private static readonly TimeSpan ProgressStatusInterval = TimeSpan.FromMilliseconds(250);
	private static readonly Regex WhitespaceRegex = new(@"\s+", RegexOptions.Compiled | RegexOptions.CultureInvariant);

	public YtDlpVideoDownloader(string cacheDirectory)
	{
		CacheDirectory = cacheDirectory;
	}

	public string CacheDirectory { get; }

	public static YtDlpVideoDownloader CreateDefault()
	{
		return new YtDlpVideoDownloader(Path.Combine(
			Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
			"DipshitCut",
			"Downloads"));
	}

	public async Task<string> DownloadAsync(Uri url, string pathToKeep, Action<string> reportStatus, CancellationToken cancellationToken)
	{
		Directory.CreateDirectory(CacheDirectory);
		// Cleanup runs before the yt-dlp check, so the cache is cleared even when the download
		// then fails to start.
		CleanupOldDownloads(pathToKeep);
		await EnsureYtDlpAvailableAsync(cancellationToken);

		var sessionDirectory = CreateSessionDirectory();
		Directory.CreateDirectory(sessionDirectory);

		reportStatus($"Downloading video from {url.Host}...");
		using var process = CreateDownloadProcess(url, sessionDirectory);
		var output = new StringBuilder();

		try
		{
			process.Start();
		}
		catch (System.ComponentModel.Win32Exception ex)
		{
			process.Dispose();
			throw new InvalidOperationException("yt-dlp was not found in PATH.", ex);
		}

		// Both streams are drained at the same time so a full pipe cannot stall yt-dlp; they share
		// one builder, so the reader locks it.
		var stderrTask = ReadProcessLinesAsync(process.StandardError, output, reportStatus, cancellationToken);
		var stdoutTask = ReadProcessLinesAsync(process.StandardOutput, output, reportStatus, cancellationToken);

		try
		{
			// Awaiting the readers after exit means all output is captured before ExitCode is
			// checked and the output summarized.
			await WaitForExitOrCancelAsync(process, cancellationToken);
			await Task.WhenAll(stderrTask, stdoutTask);
		}
		catch
		{
			// On cancellation or a read failure, the partial session folder is removed before the
			// exception propagates.
			TryDeleteDirectory(sessionDirectory);
			throw;
		}

		if (process.ExitCode != 0)
		{
			TryDeleteDirectory(sessionDirectory);
			throw new InvalidOperationException($"yt-dlp failed: {SummarizeProcessOutput(output.ToString())}");
		}

		var downloadedPath = FindDownloadedVideoFile(sessionDirectory);
		// The marker is written only after success, so cleanup handles folders from failed or
		// interrupted runs by the unmarked-folder rule instead.
		WriteDownloadMarker(sessionDirectory, downloadedPath);
		return downloadedPath;
	}

	private static async Task EnsureYtDlpAvailableAsync(CancellationToken cancellationToken)
	{
		using var process = new Process
		{
			StartInfo = new ProcessStartInfo
			{
				FileName = YtDlpExecutable,
				UseShellExecute = false,
				RedirectStandardError = true,
				RedirectStandardOutput = true,
				CreateNoWindow = true
			}
		};
		process.StartInfo.ArgumentList.Add("--version");

		try
		{
			process.Start();
		}
		catch (System.ComponentModel.Win32Exception ex)
		{
			process.Dispose();
			throw new InvalidOperationException("yt-dlp was not found in PATH.", ex);
		}

		// Both reads start before the exit wait, which avoids blocking when the version output
		// fills a pipe buffer.
		var stdoutTask = process.StandardOutput.ReadToEndAsync(cancellationToken);
		var stderrTask = process.StandardError.ReadToEndAsync(cancellationToken);
		await WaitForExitOrCancelAsync(process, cancellationToken);
		await Task.WhenAll(stdoutTask, stderrTask);

		if (process.ExitCode != 0)
		{
			throw new InvalidOperationException($"yt-dlp is not usable: {SummarizeProcessOutput(stderrTask.Result)}");
		}
	}

	private Process CreateDownloadProcess(Uri url, string sessionDirectory)
	{
		var startInfo = new ProcessStartInfo
		{
			FileName = YtDlpExecutable,
			UseShellExecute = false,
			RedirectStandardError = true,
			RedirectStandardOutput = true,
			CreateNoWindow = true
		};

		startInfo.ArgumentList.Add("--no-playlist");
		startInfo.ArgumentList.Add("--no-mtime");
		// --newline puts each progress update on its own line, so ReadLineAsync sees every update.
		startInfo.ArgumentList.Add("--newline");
		startInfo.ArgumentList.Add("-f");
		// The format asks for best video plus best audio and falls back to the best single file;
		// merged results use the mkv container.
		startInfo.ArgumentList.Add("bv*+ba/b");
		startInfo.ArgumentList.Add("--merge-output-format");
		startInfo.ArgumentList.Add("mkv");
		startInfo.ArgumentList.Add("-P");
		startInfo.ArgumentList.Add(sessionDirectory);
		startInfo.ArgumentList.Add("-o");
		// The title is cut to 200 bytes and the id is appended, which keeps file names bounded and
		// distinct.
		startInfo.ArgumentList.Add("%(title).200B [%(id)s].%(ext)s");
		startInfo.ArgumentList.Add(url.AbsoluteUri);

		return new Process
		{
			StartInfo = startInfo
		};
	}

	private string CreateSessionDirectory()
	{
		var timestamp = DateTime.UtcNow.ToString("yyyyMMdd-HHmmss");
		// Eleven hex digits of a GUID keep sessions started in the same second apart, giving names
		// like "yyyyMMdd-HHmmss-" plus those digits.
		var suffix = Guid.NewGuid().ToString("N")[..11];
		return Path.Combine(CacheDirectory, $"{timestamp}-{suffix}");
	}

	public void CleanupOldDownloads(string pathToKeep)
	{
		if (!Directory.Exists(CacheDirectory))
		{
			return;
		}

		var cutoff = DateTime.UtcNow - CacheMaxAge;
		foreach (var directory in Directory.EnumerateDirectories(CacheDirectory))
		{
			CleanupDownloadDirectory(directory, cutoff, pathToKeep);
		}
	}

	/// <summary>
	/// Any exception is swallowed, so one unreadable folder does not stop cleanup of the others.
	/// </summary>
	private static void CleanupDownloadDirectory(string directory, DateTime cutoff, string pathToKeep)
	{
		try
		{
			var marker = Path.Combine(directory, DownloadMarkerFileName);
			if (File.Exists(marker))
			{
				if (File.GetLastWriteTimeUtc(marker) >= cutoff)
				{
					return;
				}

				// A true result means the kept file is listed, so the marker and folder stay;
				// otherwise the marker goes and the folder is removed only if nothing else is left
				// in it.
				if (!DeleteMarkedDownloadFiles(directory, marker, pathToKeep))
				{
					TryDeleteFile(marker);
					TryDeleteDirectoryIfEmpty(directory);
				}

				return;
			}

			// An unmarked folder is deleted only when it is old, does not hold pathToKeep, and
			// contains no supported video file.
			if (Directory.GetLastWriteTimeUtc(directory) < cutoff &&
				!ContainsPath(directory, pathToKeep) &&
				!ContainsSupportedVideoFile(directory))
			{
				TryDeleteDirectory(directory);
			}
		}
		catch
		{
			// Cache cleanup should not break the actual import flow.
		}
	}

	private static bool DeleteMarkedDownloadFiles(string directory, string markerPath, string pathToKeep)
	{
		var shouldPreserveSession = false;
		foreach (var relativePath in File.ReadLines(markerPath))
		{
			if (string.IsNullOrWhiteSpace(relativePath))
			{
				continue;
			}

			var path = Path.GetFullPath(Path.Combine(directory, relativePath));
			// Entries that resolve outside the session folder, such as "../x", are skipped, so the
			// marker can only cause deletions inside that folder.
			if (!IsInsideDirectory(directory, path))
			{
				continue;
			}

			if (IsSamePath(pathToKeep, path))
			{
				shouldPreserveSession = true;
				continue;
			}

			TryDeleteFile(path);
		}

		return shouldPreserveSession;
	}

	private static bool ContainsPath(string directory, string path)
	{
		return !string.IsNullOrWhiteSpace(path) && IsInsideDirectory(directory, Path.GetFullPath(path));
	}

	private static bool IsInsideDirectory(string directory, string path)
	{
		// Trailing separators are trimmed and exactly one is appended, so "cache\a2\f" does not
		// match "cache\a" and the folder itself does not count as inside it.
		var directoryPath = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
		return path.StartsWith(directoryPath + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
	}

	private static bool IsSamePath(string left, string right)
	{
		// An empty or whitespace left path matches nothing, so an empty pathToKeep preserves no
		// file.
		return !string.IsNullOrWhiteSpace(left) &&
		       string.Equals(Path.GetFullPath(left), Path.GetFullPath(right), StringComparison.OrdinalIgnoreCase);
	}

	private static void WriteDownloadMarker(string sessionDirectory, string downloadedPath)
	{
		var relative = Path.GetRelativePath(sessionDirectory, downloadedPath);
		File.WriteAllText(Path.Combine(sessionDirectory, DownloadMarkerFileName), relative);
	}

	private static string FindDownloadedVideoFile(string sessionDirectory)
	{
		// The search is recursive, and when several supported files exist the one written last is
		// returned.
		var downloadedPath = Directory.EnumerateFiles(sessionDirectory, "*", SearchOption.AllDirectories)
			.Where(VideoImportResolver.IsVideoFilePath)
			.Select(path => new FileInfo(path))
			.OrderByDescending(info => info.LastWriteTimeUtc)
			.FirstOrDefault()
			?.FullName;

		if (downloadedPath is null)
		{
			throw new InvalidOperationException("yt-dlp finished without producing a supported video file.");
		}

		return downloadedPath;
	}

	private static bool ContainsSupportedVideoFile(string directory)
	{
		return Directory.EnumerateFiles(directory, "*", SearchOption.AllDirectories)
			.Any(VideoImportResolver.IsVideoFilePath);
	}

	private static async Task ReadProcessLinesAsync(
		StreamReader reader,
		StringBuilder output,
		Action<string> reportStatus,
		CancellationToken cancellationToken)
	{
		// MinValue lets the first progress line through immediately.
		var lastProgressStatusAt = DateTimeOffset.MinValue;

		while (await reader.ReadLineAsync(cancellationToken) is { } line)
		{
			lock (output)
			{
				output.AppendLine(line);
			}

			// Non-status lines are still recorded in output for error summaries; they just produce
			// no report.
			if (TryFormatStatusLine(line, out var status, out var isProgress) &&
			    ShouldReportStatus(isProgress, ref lastProgressStatusAt))
			{
				reportStatus(status);
			}
		}
	}

	private static bool TryFormatStatusLine(string line, out string status, out bool isProgress)
	{
		status = "";
		isProgress = false;

		if (line.StartsWith("[download] Destination:", StringComparison.OrdinalIgnoreCase))
		{
			status = "Downloading video...";
			return true;
		}

		// Any "[download]" line with a percent sign counts as progress; runs of whitespace
		// collapse, so "  45%   of  10MiB" becomes "45% of 10MiB".
		if (line.StartsWith("[download]", StringComparison.OrdinalIgnoreCase) && line.Contains('%'))
		{
			var details = line["[download]".Length..].Trim();
			details = WhitespaceRegex.Replace(details, " ");
			status = $"Downloading video: {details}";
			isProgress = true;
			return true;
		}

		if (line.StartsWith("[Merger]", StringComparison.OrdinalIgnoreCase))
		{
			status = "Merging downloaded video...";
			return true;
		}

		return false;
	}

	private static bool ShouldReportStatus(bool isProgress, ref DateTimeOffset lastProgressStatusAt)
	{
		if (!isProgress)
		{
			return true;
		}

		var now = DateTimeOffset.UtcNow;
		// With updates at 0, 100 and 300 ms, reports go out at 0 and 300; each stream reader keeps
		// its own timestamp.
		if (now - lastProgressStatusAt < ProgressStatusInterval)
		{
			return false;
		}

		lastProgressStatusAt = now;
		return true;
	}

	private static async Task WaitForExitOrCancelAsync(Process process, CancellationToken cancellationToken)
	{
		try
		{
			await process.WaitForExitAsync(cancellationToken);
		}
		catch (OperationCanceledException)
		{
			if (!process.HasExited)
			{
				// Killing the whole tree also ends any child processes yt-dlp started, and the
				// cancellation is then rethrown.
				process.Kill(entireProcessTree: true);
			}

			throw;
		}
	}

	private static string SummarizeProcessOutput(string text)
	{
		// Both newline styles are handled and blank lines dropped; the last remaining line is
		// returned, or "no output" if there is none.
		var lines = text.Split(["\r\n", "\n"], StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
		return lines.Length == 0 ? "no output" : lines[^1];
	}

	private static void TryDeleteFile(string path)
	{
		try
		{
			if (File.Exists(path))
			{
				File.Delete(path);
			}
		}
		catch
		{
			// Cache cleanup should not break the actual import flow.
		}
	}

	private static void TryDeleteDirectory(string directory)
	{
		try
		{
			if (Directory.Exists(directory))
			{
				Directory.Delete(directory, recursive: true);
			}
		}
		catch
		{
			// Cache cleanup should not break the actual import flow.
		}
	}

	private static void TryDeleteDirectoryIfEmpty(string directory)
	{
		try
		{
			// The delete is non-recursive and happens only when no files or subfolders remain, so
			// leftover files keep the folder.
			if (Directory.Exists(directory) && !Directory.EnumerateFileSystemEntries(directory).Any())
			{
				Directory.Delete(directory);
			}
		}
		catch
		{
			// Cache cleanup should not break the actual import flow.
		}
	}
}
