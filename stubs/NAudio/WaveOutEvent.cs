// Stand-in for NAudio.WinMM's WaveOutEvent, built where there is no sound device (anything but
// Windows). It plays at the real-time rate on a thread of its own: it reads the provider in 50 ms
// blocks paced by a clock, hands each block to the loopback capture (Loopback below) and then drops it.
using System.Diagnostics;

namespace NAudio.Wave;

public class WaveOutEvent : IWavePlayer
{
    // PlaybackStopped is raised on the context the player was made on, as the real one does.
    readonly SynchronizationContext? _context = SynchronizationContext.Current;
    readonly AutoResetEvent _wake = new(false);
    IWaveProvider? _provider;
    volatile PlaybackState _state;
    volatile int _run;

    public PlaybackState PlaybackState => _state;
    public WaveFormat OutputWaveFormat => _provider!.WaveFormat;
    // No device to turn down: the program sets its volume through the sample providers.
    public float Volume { get; set; } = 1;
    public event EventHandler<StoppedEventArgs>? PlaybackStopped;

    public void Init(IWaveProvider waveProvider) => _provider = waveProvider;

    public void Play()
    {
        if (_provider == null) throw new InvalidOperationException("Must call Init first");
        var was = _state;
        _state = PlaybackState.Playing;
        if (was == PlaybackState.Stopped) new Thread(Run) { IsBackground = true, Name = "WaveOutEvent" }.Start(++_run);
        else _wake.Set();
    }

    public void Pause()
    {
        if (_state == PlaybackState.Playing) _state = PlaybackState.Paused;
    }

    public void Stop()
    {
        if (_state == PlaybackState.Stopped) return;
        _state = PlaybackState.Stopped;
        _wake.Set();
    }

    public void Dispose() => Stop();

    void Run(object? run)
    {
        var format = _provider!.WaveFormat;
        var buffer = new byte[Math.Max(1, format.AverageBytesPerSecond / 20 / format.BlockAlign) * format.BlockAlign];
        // The clock runs only while playing, so a pause does not count as time played.
        var clock = new Stopwatch();
        long played = 0;
        Exception? error = null;
        try
        {
            while (_run == (int)run! && _state != PlaybackState.Stopped)
            {
                if (_state == PlaybackState.Paused) { clock.Stop(); _wake.WaitOne(100); continue; }
                int n = _provider.Read(buffer, 0, buffer.Length);
                if (n <= 0) break;
                clock.Start();
                Loopback.Publish(format, buffer, n);
                played += n;
                long ahead = played * 1000 / format.AverageBytesPerSecond - clock.ElapsedMilliseconds;
                if (ahead > 0) _wake.WaitOne((int)ahead);
            }
        }
        catch (Exception ex) { error = ex; }
        if (_run != (int)run!) return;
        _state = PlaybackState.Stopped;
        var args = new StoppedEventArgs(error);
        if (_context == null) PlaybackStopped?.Invoke(this, args);
        else _context.Post(_ => PlaybackStopped?.Invoke(this, args), null);
    }
}

/// <summary>What the outputs play, handed on to the loopback captures; there is no mixer, so two
/// outputs playing at once both arrive.</summary>
internal static class Loopback
{
    public static event Action<WaveFormat, byte[], int>? Played;

    public static void Publish(WaveFormat format, byte[] buffer, int count) => Played?.Invoke(format, buffer, count);
}
