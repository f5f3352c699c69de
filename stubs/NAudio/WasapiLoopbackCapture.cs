// SKELETON - to be replaced: stand-in for NAudio.Wasapi's WasapiLoopbackCapture.
namespace NAudio.Wave;

public class WasapiLoopbackCapture : IWaveIn
{
    public WaveFormat WaveFormat { get; set; } = WaveFormat.CreateIeeeFloatWaveFormat(44100, 2);
    public event EventHandler<WaveInEventArgs>? DataAvailable;
    public event EventHandler<StoppedEventArgs>? RecordingStopped;
    public void StartRecording() { }
    public void StopRecording() { }
    public void Dispose() { }
}
