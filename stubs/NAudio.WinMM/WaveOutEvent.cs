// Device stand-in for NAudio.WinMM's WaveOutEvent: the speaker writes each clip as a numbered WAV file into the
// folder named by LIVETRANSLATOR_SPEAKER_DIR (with none, the clip is read and dropped).
namespace NAudio.Wave;

public sealed class WaveOutEvent : IDisposable
{
    private static readonly object FolderLock = new();
    private IWaveProvider? provider;

    public event EventHandler<StoppedEventArgs>? PlaybackStopped;

    public void Init(IWaveProvider waveProvider) => provider = waveProvider;

    // The clip is written at once rather than in its own time; PlaybackStopped comes from another thread, as from
    // a device.
    public void Play() => Task.Run(() =>
    {
        Exception? error = null;
        try
        {
            var folder = Environment.GetEnvironmentVariable("LIVETRANSLATOR_SPEAKER_DIR");
            lock (FolderLock)
            {
                WaveFileWriter? writer = null;
                if (!string.IsNullOrEmpty(folder))
                {
                    Directory.CreateDirectory(folder);
                    var number = Directory.GetFiles(folder, "clip-*.wav").Length + 1;
                    writer = new WaveFileWriter(Path.Combine(folder, $"clip-{number:D3}.wav"), provider!.WaveFormat);
                }

                using (writer)
                {
                    var buffer = new byte[provider!.WaveFormat.AverageBytesPerSecond];
                    int read;
                    while ((read = provider.Read(buffer, 0, buffer.Length)) > 0)
                        writer?.Write(buffer, 0, read);
                }
            }
        }
        catch (Exception ex)
        {
            error = ex;
        }

        PlaybackStopped?.Invoke(this, new StoppedEventArgs(error));
    });

    public void Dispose() => provider = null;
}
