using System.Diagnostics;
using System.IO.Pipes;

namespace ScreenCraft.Core.Encoding;

/// <summary>
/// Runs the live ffmpeg and serves its inputs as named pipes. ffmpeg opens its inputs in order,
/// and each audio pipe only after the input before it has been read, so all pipes are created
/// before ffmpeg starts and StartAsync returns once the video pipe is connected; the caller then
/// writes frames and waits for each audio pipe in turn.
/// </summary>
public sealed class FFmpegRecorder : IAsyncDisposable
{
    private const int TailLines = 40;
    private static readonly TimeSpan ExitTimeout = TimeSpan.FromSeconds(30);

    private readonly string _ffmpeg;
    private readonly string _args;
    private readonly PipeSet _pipes;
    private readonly Queue<string> _tail = new();
    // Cancels the connection waits still pending when the pipes close, so they end as cancelled
    // instead of faulting unobserved on a disposed pipe.
    private readonly CancellationTokenSource _teardown = new();
    private Process? _process;
    private Task? _exited;
    private NamedPipeServerStream? _video;
    private NamedPipeServerStream? _mic;
    private NamedPipeServerStream? _system;
    private Task? _videoConnected;
    private Task? _micConnected;
    private Task? _systemConnected;
    private volatile NamedPipeServerStream? _connectedVideo;

    /// <summary>Null sampai ffmpeg tersambung; frame yang datang sebelumnya dilewati pemanggil.</summary>
    public NamedPipeServerStream? VideoPipe => _connectedVideo;
    public NamedPipeServerStream? MicPipe => _mic;
    public NamedPipeServerStream? SystemPipe => _system;

    /// <summary>Baris-baris terakhir stderr ffmpeg, untuk pesan galat.</summary>
    public string StdErrTail
    {
        get
        {
            lock (_tail)
            {
                return string.Join(Environment.NewLine, _tail);
            }
        }
    }

    public FFmpegRecorder(string ffmpeg, string args, PipeSet pipes)
    {
        _ffmpeg = ffmpeg;
        _args = args;
        _pipes = pipes;
    }

    public async Task StartAsync(CancellationToken token = default)
    {
        (_video, _videoConnected) = Listen(_pipes.Video);
        if (_pipes.Mic is not null)
        {
            (_mic, _micConnected) = Listen(_pipes.Mic);
        }
        if (_pipes.System is not null)
        {
            (_system, _systemConnected) = Listen(_pipes.System);
        }

        var psi = new ProcessStartInfo(_ffmpeg, _args)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardError = true,
            // Redirected so ffmpeg never waits on or reads from a console.
            RedirectStandardInput = true,
        };
        _process = new Process { StartInfo = psi };
        _process.ErrorDataReceived += (_, e) =>
        {
            if (e.Data is null)
            {
                return;
            }
            lock (_tail)
            {
                _tail.Enqueue(e.Data);
                if (_tail.Count > TailLines)
                {
                    _tail.Dequeue();
                }
            }
        };
        _process.Start();
        _process.BeginErrorReadLine();
        _exited = _process.WaitForExitAsync();

        await WaitConnectedAsync(_videoConnected, token);
        _connectedVideo = _video;
    }

    public Task WaitMicConnectedAsync(CancellationToken token = default) => WaitConnectedAsync(_micConnected, token);

    public Task WaitSystemConnectedAsync(CancellationToken token = default) => WaitConnectedAsync(_systemConnected, token);

    /// <summary>
    /// Closing the pipes is ffmpeg's end of input: it then flushes the encoders and writes the
    /// trailer. Returns ffmpeg's exit code, or -2 when it did not finish within the time limit.
    /// </summary>
    public async Task<int> StopAsync()
    {
        if (_process is null || _exited is null)
        {
            return -1;
        }
        _connectedVideo = null;
        // Writes are unbuffered and closing a pipe keeps the data ffmpeg has not read yet, so
        // disposing the server ends is all the flushing needed.
        DisposePipes();

        if (await Task.WhenAny(_exited, Task.Delay(ExitTimeout)) != _exited)
        {
            Kill();
            return -2;
        }
        return _process.ExitCode;
    }

    public ValueTask DisposeAsync()
    {
        _connectedVideo = null;
        Kill();
        DisposePipes();
        _process?.Dispose();
        _process = null;
        return ValueTask.CompletedTask;
    }

    private (NamedPipeServerStream Pipe, Task Connected) Listen(string name)
    {
        var pipe = new NamedPipeServerStream(name, PipeDirection.Out, 1, PipeTransmissionMode.Byte,
            PipeOptions.Asynchronous);
        return (pipe, pipe.WaitForConnectionAsync(_teardown.Token));
    }

    /// <summary>Waits for ffmpeg to open a pipe, failing with its stderr when it exits first.</summary>
    private async Task WaitConnectedAsync(Task? connected, CancellationToken token)
    {
        if (connected is null || _exited is null)
        {
            throw new InvalidOperationException("Pipa ffmpeg belum dibuat.");
        }
        if (await Task.WhenAny(connected, _exited).WaitAsync(token) != connected)
        {
            throw new InvalidOperationException(
                $"ffmpeg berhenti sebelum tersambung (kode {_process!.ExitCode}). {StdErrTail.Trim()}");
        }
        await connected;
    }

    private void Kill()
    {
        try
        {
            if (_process is { HasExited: false })
            {
                _process.Kill(entireProcessTree: true);
            }
        }
        catch (Exception)
        {
            // The process exited between the check and the kill.
        }
    }

    private void DisposePipes()
    {
        _teardown.Cancel();
        _video?.Dispose();
        _mic?.Dispose();
        _system?.Dispose();
    }
}

