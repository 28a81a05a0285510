// Device stand-in for NAudio.WinMM's WaveInEvent: the microphone is the WAV file named by LIVETRANSLATOR_MIC_WAV,
// played in real time in the recording's format; after its end, or with no file, it hears silence.
using System.Diagnostics;
using NAudio.Wave.SampleProviders;

namespace NAudio.Wave;

public sealed class WaveInEvent : IWaveIn
{
    // The file is shared by every recording, so a later one goes on where the previous one stopped.
    private static readonly object SourceLock = new();
    private static string? sourcePath;
    private static IWaveProvider? source;

    private Thread? thread;
    private volatile bool recording;

    public int DeviceNumber { get; set; }

    public WaveFormat WaveFormat { get; set; } = new(8000, 16, 1);

    public int BufferMilliseconds { get; set; } = 100;

    public int NumberOfBuffers { get; set; } = 2;

    public event EventHandler<WaveInEventArgs>? DataAvailable;

    public event EventHandler<StoppedEventArgs>? RecordingStopped;

    public void StartRecording()
    {
        recording = true;
        thread = new Thread(Record) { IsBackground = true, Name = "WaveInEvent stand-in" };
        thread.Start();
    }

    public void StopRecording()
    {
        recording = false;
        if (thread is not null && thread != Thread.CurrentThread) thread.Join();
        thread = null;
        RecordingStopped?.Invoke(this, new StoppedEventArgs());
    }

    public void Dispose()
    {
        if (thread is not null) StopRecording();
    }

    private void Record()
    {
        var bytes = WaveFormat.AverageBytesPerSecond * BufferMilliseconds / 1000;
        bytes -= bytes % WaveFormat.BlockAlign;
        var clock = Stopwatch.StartNew();

        for (long sent = 0; recording; sent++)
        {
            var buffer = new byte[bytes];
            lock (SourceLock)
            {
                var read = Source()?.Read(buffer, 0, bytes) ?? 0;
                Array.Clear(buffer, read, bytes - read);
            }

            DataAvailable?.Invoke(this, new WaveInEventArgs(buffer, bytes));

            // Buffers are paced by the clock, as a device delivers them.
            var wait = (sent + 1) * BufferMilliseconds - clock.ElapsedMilliseconds;
            if (wait > 0) Thread.Sleep((int)wait);
        }
    }

    private IWaveProvider? Source()
    {
        var path = Environment.GetEnvironmentVariable("LIVETRANSLATOR_MIC_WAV");
        if (path == sourcePath) return source;

        sourcePath = path;
        source = null;
        if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;

        ISampleProvider samples = new WaveFileReader(path).ToSampleProvider();
        if (samples.WaveFormat.Channels == 2 && WaveFormat.Channels == 1) samples = samples.ToMono();
        if (samples.WaveFormat.SampleRate != WaveFormat.SampleRate)
            samples = new WdlResamplingSampleProvider(samples, WaveFormat.SampleRate);
        return source = WaveFormat.BitsPerSample == 16 ? samples.ToWaveProvider16() : samples.ToWaveProvider();
    }
}
