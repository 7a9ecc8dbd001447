// Stand-in for NAudio.Wasapi's NAudio.Wave.WasapiLoopbackCapture (what the speakers play) when not
// on Windows. The "speaker mix" is the WAV file named by LIVECOACH_LOOPBACK_WAV, delivered in real
// time as 32-bit float packets of 50 ms; after the file ends the speakers are silent. Only the
// members LiveCoachAI.Windows calls are here.
using System.Diagnostics;

namespace NAudio.Wave;

public class WasapiLoopbackCapture : IDisposable
{
    private const int PacketMs = 50;
    private volatile bool stopRequested;
    private Thread? captureThread;

    public WasapiLoopbackCapture()
    {
        using var reader = OpenSource();
        // Like the shared-mode mix format: extensible 32-bit float.
        WaveFormat = new WaveFormatExtensible(reader.WaveFormat.SampleRate, 32, reader.WaveFormat.Channels);
    }

    public WaveFormat WaveFormat { get; }

    public event EventHandler<WaveInEventArgs>? DataAvailable;

    public event EventHandler<StoppedEventArgs>? RecordingStopped;

    public void StartRecording()
    {
        var reader = OpenSource();
        captureThread = new Thread(() => CaptureThread(reader)) { IsBackground = true, Name = "loopback-stand-in" };
        captureThread.Start();
    }

    public void Dispose()
    {
        stopRequested = true;
        captureThread?.Join();
    }

    private void CaptureThread(WaveFileReader reader)
    {
        Exception? error = null;
        try
        {
            var source = reader.ToSampleProvider();
            var packet = new float[WaveFormat.SampleRate * PacketMs / 1000 * WaveFormat.Channels];
            var bytes = new byte[packet.Length * sizeof(float)];
            var clock = Stopwatch.StartNew();
            for (long sentMs = PacketMs; !stopRequested; sentMs += PacketMs)
            {
                var read = source.Read(packet, 0, packet.Length);
                Array.Clear(packet, read, packet.Length - read);
                Buffer.BlockCopy(packet, 0, bytes, 0, bytes.Length);
                var wait = sentMs - clock.ElapsedMilliseconds;
                if (wait > 0)
                {
                    Thread.Sleep((int)wait);
                }

                DataAvailable?.Invoke(this, new WaveInEventArgs(bytes, bytes.Length));
            }
        }
        catch (Exception ex)
        {
            error = ex;
        }
        finally
        {
            reader.Dispose();
            RecordingStopped?.Invoke(this, new StoppedEventArgs(error));
        }
    }

    private static WaveFileReader OpenSource()
    {
        var path = Environment.GetEnvironmentVariable("LIVECOACH_LOOPBACK_WAV");
        return string.IsNullOrWhiteSpace(path)
            ? throw new InvalidOperationException("No speaker loopback source: LIVECOACH_LOOPBACK_WAV names no WAV file.")
            : new WaveFileReader(path);
    }
}
