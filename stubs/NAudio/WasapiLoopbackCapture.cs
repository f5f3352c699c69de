// Stand-in for NAudio.Wasapi's WasapiLoopbackCapture, built where there is no sound device (anything
// but Windows). It records what the WaveOutEvent stand-in plays (through Loopback), converted to the
// 32-bit float stereo 44.1 kHz a shared-mode mix format usually is.
namespace NAudio.Wave;

public class WasapiLoopbackCapture : IDisposable
{
    public WaveFormat WaveFormat { get; } = WaveFormat.CreateIeeeFloatWaveFormat(44100, 2);
    public event EventHandler<WaveInEventArgs>? DataAvailable;

    public void StartRecording()
    {
        Loopback.Played -= OnPlayed;
        Loopback.Played += OnPlayed;
    }

    public void StopRecording() => Loopback.Played -= OnPlayed;

    public void Dispose() => StopRecording();

    // Raised on the output's thread. Sources are 32-bit float or 16-bit PCM; rate and channels are
    // mapped to the capture's by taking the nearest earlier frame and the nearest channel.
    void OnPlayed(WaveFormat from, byte[] data, int count)
    {
        var to = WaveFormat;
        int frames = (int)((long)(count / from.BlockAlign) * to.SampleRate / from.SampleRate);
        var buffer = new byte[frames * to.BlockAlign];
        bool isFloat = from.Encoding == WaveFormatEncoding.IeeeFloat;
        for (int f = 0; f < frames; f++)
        {
            int source = (int)((long)f * from.SampleRate / to.SampleRate) * from.BlockAlign;
            for (int c = 0; c < to.Channels; c++)
            {
                int at = source + Math.Min(c, from.Channels - 1) * from.BitsPerSample / 8;
                float sample = isFloat ? BitConverter.ToSingle(data, at) : BitConverter.ToInt16(data, at) / 32768f;
                Buffer.BlockCopy(BitConverter.GetBytes(sample), 0, buffer, (f * to.Channels + c) * 4, 4);
            }
        }
        DataAvailable?.Invoke(this, new WaveInEventArgs(buffer, buffer.Length));
    }
}
