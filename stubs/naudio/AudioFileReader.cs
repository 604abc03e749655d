// STAND-IN for NAudio's AudioFileReader, which lives in the full NAudio package (it reaches for
// Media Foundation and ACM) and not in NAudio.Core, the only NAudio the project references on
// every OS. It reads WAV files only, through NAudio.Core's WaveFileReader, and presents them as
// 32-bit IEEE float samples at the file's rate and channel count, as the real one does. Compiled
// always (SELVILOR.App.csproj).
namespace NAudio.Wave;

public class AudioFileReader : WaveStream, ISampleProvider
{
    private readonly object _lock = new();
    private readonly WaveFileReader _reader;
    private readonly ISampleProvider _samples;
    private readonly int _sourceBytesPerFrame;
    private readonly int _destBytesPerFrame;

    public AudioFileReader(string fileName)
    {
        _reader = new WaveFileReader(fileName);
        _samples = _reader.ToSampleProvider();
        _sourceBytesPerFrame = _reader.WaveFormat.BlockAlign;
        _destBytesPerFrame = 4 * _samples.WaveFormat.Channels;
        Length = SourceToDest(_reader.Length);
    }

    public override WaveFormat WaveFormat => _samples.WaveFormat;

    public override long Length { get; }

    public override long Position
    {
        get => SourceToDest(_reader.Position);
        set
        {
            lock (_lock)
                _reader.Position = DestToSource(value);
        }
    }

    public override int Read(byte[] buffer, int offset, int count)
    {
        var waveBuffer = new WaveBuffer(buffer);
        return Read(waveBuffer.FloatBuffer, offset / 4, count / 4) * 4;
    }

    public int Read(float[] buffer, int offset, int count)
    {
        lock (_lock)
            return _samples.Read(buffer, offset, count);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
            _reader.Dispose();
        base.Dispose(disposing);
    }

    private long SourceToDest(long sourceBytes) => _destBytesPerFrame * (sourceBytes / _sourceBytesPerFrame);

    private long DestToSource(long destBytes) => _sourceBytesPerFrame * (destBytes / _destBytesPerFrame);
}
