/*
 * Runs mpv as a child process that draws into a given window and controls it with line-delimited
 * JSON over a named pipe. StartAsync is the only way to build a player: it starts the process,
 * connects the pipe, starts a background read loop and subscribes to two properties. Commands are
 * tagged with a request id and park a TaskCompletionSource until the read loop sees the matching
 * reply, while events from the same loop update the position, end state and pending file load.
 * When the pipe closes, every waiter is failed so no caller hangs.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;

namespace DipshitCut;

internal sealed class MpvPlayer : IDisposable
{
    private const string MpvExecutable = "mpv";
    /// <summary>
    /// mpv echoes these ids in property-change events, which is how the two observed properties are
    /// told apart.
    /// </summary>
    private const int TimePositionObserverId = 1;
    private const int EndReachedObserverId = 2;
    private readonly Process _process;
    private readonly NamedPipeClientStream _pipe;
    private readonly StreamReader _reader;
    private readonly StreamWriter _writer;
    /// <summary>
    /// Serialises writes so lines from concurrent commands never interleave on the pipe.
    /// </summary>
    private readonly SemaphoreSlim _writeLock = new(1, 1);
    /// <summary>
    /// Written by callers and drained by the read loop on another thread, hence the lock around
    /// every access.
    /// </summary>
    private readonly Dictionary<long, TaskCompletionSource> _pendingRequests = [];
    /// <summary>
    /// Asynchronous continuations keep code awaiting a load from running inside HandleMessage on
    /// the read loop.
    /// </summary>
    private TaskCompletionSource _fileLoaded = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private long _nextRequestId;
    private double _positionSeconds;
    private volatile bool _isEnded;

    private MpvPlayer(Process process, NamedPipeClientStream pipe)
    {
        _process = process;
        _pipe = pipe;
        // No BOM, so mpv never sees stray bytes before the first JSON line.
        _reader = new StreamReader(pipe, new UTF8Encoding(false));
        _writer = new StreamWriter(pipe, new UTF8Encoding(false));
    }

    public TimeSpan Position => TimeSpan.FromSeconds(Volatile.Read(ref _positionSeconds));

    public bool IsEnded => _isEnded;

    public static async Task<MpvPlayer> StartAsync(IntPtr windowHandle)
    {
        // A fresh GUID in the name keeps several players from colliding on one pipe.
        string pipeName = $"dipshitcut-mpv-{Guid.NewGuid():N}";
        var startInfo = new ProcessStartInfo
        {
            FileName = MpvExecutable,
            UseShellExecute = false,
            CreateNoWindow = true
        };

        startInfo.ArgumentList.Add($"--wid={windowHandle.ToInt64()}");
        startInfo.ArgumentList.Add($@"--input-ipc-server=\\.\pipe\{pipeName}");
        // Idle keeps mpv alive with no file, keep-open holds the last frame so eof-reached can
        // become true, and it starts paused.
        startInfo.ArgumentList.Add("--idle=yes");
        startInfo.ArgumentList.Add("--keep-open=yes");
        startInfo.ArgumentList.Add("--pause");
        startInfo.ArgumentList.Add("--hr-seek=yes");
        // These turn off mpv's own controls, OSD and key handling so the host window handles
        // input.
        startInfo.ArgumentList.Add("--no-osc");
        startInfo.ArgumentList.Add("--osd-level=0");
        startInfo.ArgumentList.Add("--input-default-bindings=no");
        startInfo.ArgumentList.Add("--input-vo-keyboard=no");

        var process = new Process
        {
            StartInfo = startInfo
        };

        try
        {
            process.Start();
        }
        catch (System.ComponentModel.Win32Exception ex)
        {
            process.Dispose();
            throw new InvalidOperationException("mpv was not found in PATH.", ex);
        }

        var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        try
        {
            // Waits up to 10 seconds for mpv to create the pipe server.
            await pipe.ConnectAsync(10000);
        }
        catch (TimeoutException ex)
        {
            pipe.Dispose();
            process.Kill();
            process.Dispose();
            throw new InvalidOperationException("mpv did not open its IPC pipe.", ex);
        }

        var player = new MpvPlayer(process, pipe);
        // The read loop must run before any command is sent, since SendCommandAsync only finishes
        // when a reply is read.
        _ = player.ReadEventsAsync();
        await player.SendCommandAsync("observe_property", TimePositionObserverId, "time-pos");
        await player.SendCommandAsync("observe_property", EndReachedObserverId, "eof-reached");
        return player;
    }

    public async Task LoadAsync(string path)
    {
        // The new waiter exists before loadfile goes out so its file-loaded event is not missed;
        // the local copy keeps this call on its own waiter if a later load replaces the field.
        _fileLoaded = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        TaskCompletionSource fileLoaded = _fileLoaded;
        _isEnded = false;
        Volatile.Write(ref _positionSeconds, 0);
        // The reply only confirms the command was accepted; the file-loaded or error event settles
        // the load.
        await SendCommandAsync("loadfile", path);
        await fileLoaded.Task;
    }

    public Task SeekAsync(TimeSpan position)
    {
        // Seconds to an exact seek: 1 min 30.5 s is sent as 90.5.
        return SendCommandAsync("seek", position.TotalSeconds, "absolute+exact");
    }

    public Task SetPauseAsync(bool isPaused)
    {
        return SendCommandAsync("set_property", "pause", isPaused);
    }

    public Task StepFrameAsync()
    {
        return SendCommandAsync("frame-step");
    }

    public void Dispose()
    {
        try
        {
            if (!_process.HasExited)
            {
                _process.Kill();
            }
        }
        catch (InvalidOperationException)
        {
            // The process is already gone.
        }

        // Closing the pipe ends the read loop, which then fails any outstanding requests.
        _pipe.Dispose();
        _process.Dispose();
    }

    private async Task SendCommandAsync(params object[] command)
    {
        // Ids start at 1 and stay unique across concurrent callers.
        long requestId = Interlocked.Increment(ref _nextRequestId);
        var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // Registered before writing so a fast reply still finds its entry.
        lock (_pendingRequests)
        {
            _pendingRequests[requestId] = completion;
        }

        // Produces for example {"command":["seek",90.5,"absolute+exact"],"request_id":3}.
        string line = JsonSerializer.Serialize(new { command, request_id = requestId });
        await _writeLock.WaitAsync();
        try
        {
            // mpv reads one JSON message per line.
            await _writer.WriteAsync(line + "\n");
            await _writer.FlushAsync();
        }
        finally
        {
            _writeLock.Release();
        }

        await completion.Task;
    }

    private async Task ReadEventsAsync()
    {
        try
        {
            // Ends on end of stream, when ReadLineAsync returns null.
            while (await _reader.ReadLineAsync() is { } line)
            {
                HandleMessage(line);
            }
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException)
        {
            // The pipe closes when the player is disposed or mpv exits.
        }

        var closed = new InvalidOperationException("mpv closed its IPC pipe.");
        // TrySetException does nothing for waiters already completed.
        _fileLoaded.TrySetException(closed);
        lock (_pendingRequests)
        {
            foreach (TaskCompletionSource pending in _pendingRequests.Values)
            {
                pending.TrySetException(closed);
            }

            _pendingRequests.Clear();
        }
    }

    private void HandleMessage(string line)
    {
        using JsonDocument document = JsonDocument.Parse(line);
        JsonElement message = document.RootElement;

        // Only replies carry request_id; events do not.
        if (message.TryGetProperty("request_id", out JsonElement requestIdElement) &&
            requestIdElement.TryGetInt64(out long requestId))
        {
            TaskCompletionSource? completion;
            lock (_pendingRequests)
            {
                _pendingRequests.Remove(requestId, out completion);
            }

            // mpv reports success as the string "success"; any other value, or no error field,
            // becomes an exception.
            string? error = message.TryGetProperty("error", out JsonElement errorElement) ? errorElement.GetString() : null;
            if (error == "success")
            {
                // completion is null when the id is unknown, such as after the pending table was
                // drained.
                completion?.TrySetResult();
            }
            else
            {
                completion?.TrySetException(new InvalidOperationException($"mpv: {error}"));
            }

            return;
        }

        string? eventName = message.TryGetProperty("event", out JsonElement eventElement) ? eventElement.GetString() : null;
        bool hasData = message.TryGetProperty("data", out JsonElement data);
        switch (eventName)
        {
            case "file-loaded":
                _fileLoaded.TrySetResult();
                break;
            // Only an end-file with reason error fails the load; other reasons are ignored.
            case "end-file" when message.TryGetProperty("reason", out JsonElement reason) && reason.GetString() == "error":
                _fileLoaded.TrySetException(new InvalidOperationException("mpv could not open the file."));
                break;
            case "property-change" when message.GetProperty("id").GetInt32() == TimePositionObserverId:
                // time-pos is null while nothing is loaded, which is stored as 0.
                Volatile.Write(ref _positionSeconds, hasData && data.ValueKind == JsonValueKind.Number ? data.GetDouble() : 0);
                break;
            case "property-change" when message.GetProperty("id").GetInt32() == EndReachedObserverId:
                // Any value but JSON true, including null, counts as not ended.
                _isEnded = hasData && data.ValueKind == JsonValueKind.True;
                break;
        }
    }
}
