/*
 * Turns system playback audio into 64 smoothed band levels between 0 and 1 for widgets to draw.
 * Callers bracket their use with Acquire and Release, and the reference count in _refs starts the
 * WASAPI loopback capture on the first Acquire and stops it on the last Release. The capture
 * thread's OnDataAvailable fills _buffer with samples and runs Analyze on each full block of 1024.
 * Analyze updates _levels, which readers copy out with CopyTo under the same _sync lock.
 */
using NAudio.CoreAudioApi;
using NAudio.Dsp;
using NAudio.Wave;

namespace ZenmeRa.Widgets;

/// <summary>系统播放音频的实时 64 频段频谱：WASAPI 回环采集 + Hann 窗 1024 点 FFT。</summary>
/// <remarks>
/// Shared loopback capture is started by the first Acquire and stopped by the last Release;
/// levels are read through CopyTo under the same lock.
/// </remarks>
internal sealed class AudioSpectrum
{
    public const int Bands = 64;
    private const int FftSize = 1024;
    /// <summary>
    /// The FFT call takes the transform length as a power of two, so this must stay log2(FftSize).
    /// </summary>
    private const int FftPower = 10;
    private static readonly Lazy<AudioSpectrum> Lazy = new(() => new AudioSpectrum());
    public static AudioSpectrum Instance => Lazy.Value;

    private readonly object _sync = new();
    private readonly float[] _buffer = new float[FftSize];
    private readonly Complex[] _fft = new Complex[FftSize];
    private readonly float[] _levels = new float[Bands];
    /// <summary>
    /// Slowly decaying per-band maximum; each band is scaled against its own recent loudness.
    /// </summary>
    private readonly float[] _peaks = new float[Bands];
    private WasapiLoopbackCapture? _capture;
    private int _buffered;
    private int _refs;
    private bool _usingFloat = true;
    private float _energy;

    public void Acquire()
    {
        lock (_sync)
        {
            _refs++;
            // If starting fails, _capture stays null and no retry happens until the count drops to
            // 0 and rises to 1 again.
            if (_refs == 1) StartCapture();
        }
    }

    public void Release()
    {
        WasapiLoopbackCapture? stopped = null;
        lock (_sync)
        {
            // Clamped at 0 so an extra Release cannot push the count negative.
            _refs = Math.Max(0, _refs - 1);
            if (_refs == 0) stopped = StopCapture();
        }
        // Disposing waits for the capture thread, which may itself be waiting for _sync in
        // OnDataAvailable, so it happens outside the lock.
        stopped?.Dispose();
    }

    public void CopyTo(float[] destination)
    {
        lock (_sync)
        {
            // A shorter destination receives only the first bands, and a longer one keeps its
            // trailing values.
            var count = Math.Min(destination.Length, Bands);
            Array.Copy(_levels, destination, count);
        }
    }

    private void StartCapture()
    {
        try
        {
            _capture = new WasapiLoopbackCapture();
            // Decided once per capture; any format other than 32-bit float is read as 16-bit PCM
            // in OnDataAvailable.
            _usingFloat = _capture.WaveFormat.Encoding == WaveFormatEncoding.IeeeFloat && _capture.WaveFormat.BitsPerSample == 32;
            _capture.DataAvailable += OnDataAvailable;
            _capture.StartRecording();
            Log.Write($"音浪采集已启动 {_capture.WaveFormat}");
        }
        catch (Exception ex)
        {
            Log.Write("音浪采集启动失败: " + ex.Message);
            _capture = null;
        }
    }

    /// <summary>Stops and detaches the capture; the caller disposes the one returned outside the lock.</summary>
    private WasapiLoopbackCapture? StopCapture()
    {
        var capture = _capture;
        if (capture == null) return null;
        try { capture.StopRecording(); } catch { }
        capture.DataAvailable -= OnDataAvailable;
        _capture = null;
        Log.Write("音浪采集已停止");
        return capture;
    }

    private void OnDataAvailable(object? sender, WaveInEventArgs e)
    {
        if (_capture == null || e.BytesRecorded == 0) return;
        var channels = _capture.WaveFormat.Channels;
        var frameSize = _capture.WaveFormat.BitsPerSample / 8 * channels;
        if (frameSize <= 0) return;
        var frameCount = e.BytesRecorded / frameSize;
        lock (_sync)
        {
            for (var f = 0; f < frameCount; f++)
            {
                // Only the first channel of each frame is read, so stereo input is analysed as
                // that channel alone.
                var pos = f * frameSize;
                float sample = _usingFloat
                    ? BitConverter.ToSingle(e.Buffer, pos)
                    : BitConverter.ToInt16(e.Buffer, pos) / 32768f;
                _buffer[_buffered++] = sample;
                // Blocks do not overlap, and leftover samples carry over into the next
                // DataAvailable call.
                if (_buffered >= FftSize)
                {
                    Analyze();
                    _buffered = 0;
                }
            }
        }
    }

    private void Analyze()
    {
        // 整体 RMS 能量包络：低频缺席但中高频频段仍有成分时衰减会卡住频段不归零，用能量门限强制归零静默频段。
        float sum = 0f;
        for (var i = 0; i < FftSize; i++) sum += _buffer[i] * _buffer[i];
        // The RMS is boosted by 3.4 and capped at 1, so an RMS of 0.1 gives 0.34.
        var rms = Math.Clamp((float)Math.Sqrt(sum / FftSize) * 3.4f, 0f, 1f);
        // Rises at once and falls by 10% per block.
        _energy = rms > _energy ? rms : _energy * 0.9f;
        for (var i = 0; i < FftSize; i++)
        {
            // Hann window that tapers the block edges to zero before the transform.
            var window = (float)(0.5 * (1.0 - Math.Cos(2.0 * Math.PI * i / (FftSize - 1))));
            _fft[i].X = _buffer[i] * window;
            _fft[i].Y = 0f;
        }
        FastFourierTransform.FFT(true, FftPower, _fft);
        for (var band = 0; band < Bands; band++)
        {
            // Bands span FFT bins 1 to 511 on a logarithmic scale: band 0 covers bin 1 only, and
            // band 63 covers bins 464 to 511.
            var low = (int)Math.Pow(2, band * 9d / Bands);
            var high = Math.Max(low + 1, (int)Math.Pow(2, (band + 1) * 9d / Bands));
            float magnitude = 0f;
            var count = 0;
            for (var i = low; i < high && i < FftSize / 2; i++)
            {
                magnitude += (float)Math.Sqrt(_fft[i].X * _fft[i].X + _fft[i].Y * _fft[i].Y);
                count++;
            }
            var avg = count > 0 ? magnitude / count : 0f;
            // Only bands that are near silent while overall energy is also low take this slow
            // decay.
            if (avg < 0.00004f && _energy < 0.02f)
            {
                // 静默：缓慢衰减到零
                _levels[band] *= 0.86f;
                continue;
            }
            var raw = (float)(Math.Log10(1f + avg * 14f) * 1.4d);
            // A collapsed peak is reset to 0.5 so a quiet band is not stretched to full height.
            if (_peaks[band] < 0.05f) _peaks[band] = 0.5f;
            _peaks[band] = Math.Max(raw, _peaks[band] * 0.9995f);
            var normalized = Math.Clamp(raw / Math.Max(_peaks[band], 0.05f), 0f, 1f);
            // Weights higher bands more, from 0.9 at band 0 up to about 1.39 at band 63.
            var boost = 0.9f + (band / (float)Bands) * 0.5f;
            normalized = (float)Math.Pow(Math.Clamp(normalized * boost, 0f, 1f), 0.72d);
            // Keeps every band at least at 45% of the energy envelope.
            normalized = Math.Max(normalized, _energy * 0.45f);
            // New levels jump up at once and fall by 16% per block.
            _levels[band] = normalized > _levels[band] ? normalized : _levels[band] * 0.84f;
        }
    }
}
