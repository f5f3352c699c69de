// Stand-in for NAudio.Wasapi's MediaFoundationReader, built where Media Foundation is not (anything
// but Windows). Debian's ffmpeg does the decoding: ffprobe checks the file and reads its length when
// the reader is made, and ffmpeg decodes the whole file to 16-bit 44.1 kHz stereo PCM in memory on the
// first read, so a library scan that only asks for TotalTime stays cheap.
using System.Diagnostics;
using System.Globalization;

namespace NAudio.Wave;

public class MediaFoundationReader : WaveStream
{
    readonly string _file;
    readonly TimeSpan _probed;
    byte[]? _pcm;
    long _position;

    public MediaFoundationReader(string file)
    {
        _file = file;
        // An audio stream and a duration are what make the file playable; anything else throws, as
        // Media Foundation does on a file it cannot open.
        var info = Run("ffprobe", $"-v error -show_entries stream=codec_type:format=duration -of default=nw=1 {Quoted}", out var error);
        string text = System.Text.Encoding.UTF8.GetString(info);
        var duration = text.Split('\n').FirstOrDefault(l => l.StartsWith("duration="))?.Substring(9).Trim();
        if (!text.Contains("codec_type=audio") || !double.TryParse(duration, NumberStyles.Float, CultureInfo.InvariantCulture, out double seconds))
            throw new InvalidDataException("无法解码音频文件: " + file + " " + error);
        _probed = TimeSpan.FromSeconds(seconds);
    }

    public override WaveFormat WaveFormat { get; } = new(44100, 16, 2);

    public override long Length => _pcm?.Length ?? (long)(_probed.TotalSeconds * WaveFormat.AverageBytesPerSecond) / 4 * 4;

    public override long Position
    {
        get => Interlocked.Read(ref _position);
        // Kept on a whole frame, so a seek never splits a sample.
        set => Interlocked.Exchange(ref _position, Math.Max(0, value - value % WaveFormat.BlockAlign));
    }

    public override int Read(byte[] buffer, int offset, int count)
    {
        _pcm ??= Run("ffmpeg", $"-v error -nostdin -i {Quoted} -vn -f s16le -ac 2 -ar 44100 -", out var error) is { Length: > 0 } pcm
            ? pcm : throw new InvalidDataException("无法解码音频文件: " + _file + " " + error);
        long position = Position;
        int n = (int)Math.Max(0, Math.Min(count, _pcm.Length - position));
        Array.Copy(_pcm, position, buffer, offset, n);
        Interlocked.CompareExchange(ref _position, position + n, position);
        return n;
    }

    string Quoted => "\"" + _file.Replace("\"", "\\\"") + "\"";

    static byte[] Run(string tool, string arguments, out string error)
    {
        var info = new ProcessStartInfo(tool, arguments)
        {
            UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true,
        };
        using var process = Process.Start(info)!;
        var stderr = process.StandardError.ReadToEndAsync();
        using var output = new MemoryStream();
        process.StandardOutput.BaseStream.CopyTo(output);
        process.WaitForExit();
        error = stderr.Result.Trim().Replace('\n', ' ');
        return process.ExitCode == 0 ? output.ToArray() : [];
    }
}
