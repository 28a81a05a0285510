/*
 * Runs end-to-end tests of MainForm by reading and driving its private controls through
 * reflection, with every access marshalled onto one shared UI thread. Once per run, the static
 * constructor records a spoken WAV, starts a translation server on a free port and creates the
 * host control. Each test instance then gets its own working folder with a generated Whisper
 * model, its own copy of the speech and environment variables for the microphone, the speaker and
 * the translator URL. Tests open the form, click buttons and poll its status label, and they count
 * WAV files in the speaker folder as spoken clips.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text.Json;
using Xunit;

namespace LiveTranslatorWin.Tests;

// Drives the real MainForm through its controls, on a UI thread of its own under Xvfb, with the stand-ins of stubs/:
// a fresh working folder with the stand-in model, espeak-ng speech as the microphone and a folder as the speaker.
public sealed class MainFormTests : IDisposable
{
    /// <summary>
    /// Parent of the speech file and of every test's working folder. Dispose moves the current
    /// directory back here so that the test's own folder can be deleted.
    /// </summary>
    private static readonly string Root = Path.Combine(Path.GetTempPath(), "live-translator-tests");
    private static readonly string Speech = Path.Combine(Root, "speech.wav");
    /// <summary>
    /// Base URL of the in-process translation server. MainForm gets it through MYMEMORY_URL, and
    /// Translate uses it to compute the expected text.
    /// </summary>
    private static readonly string TranslatorUrl;

    // Every form runs on this one UI thread: Mono posts awaited continuations to the first thread that ran a
    // message loop.
    private static readonly Control Host;

    /// <summary>
    /// xUnit creates one instance per test, so each test gets a fresh folder.
    /// </summary>
    private readonly string work = Path.Combine(Root, Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Every text the status label takes, in order. The UI thread appends and the test thread
    /// reads, hence the locks.
    /// </summary>
    private readonly List<string> statuses = new();
    private MainForm? form;

    static MainFormTests()
    {
        Directory.CreateDirectory(Root);
        // Quiet enough for a Mic threshold of 5000 to miss it, loud enough for the default 700 to hear it.
        using (var espeak = Process.Start("espeak-ng", $"-a 50 -m -w \"{Speech}\" \"Hello, how are you today? " +
                   "<break time='1500ms'/> I love coffee. <break time='3000ms'/>\""))
            espeak.WaitForExit();

        // Port 0 makes the OS choose a free port, which is released again so the server thread can
        // listen on it.
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        var port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        // The server loops forever, so it runs on a background thread that ends with the process.
        new Thread(() => MyMemory.Program.Main([port.ToString()])) { IsBackground = true }.Start();
        TranslatorUrl = $"http://127.0.0.1:{port}";

        Control? host = null;
        var created = new ManualResetEventSlim();
        // The host's handle is created on this STA thread before its loop starts, and the
        // constructor waits for that so Host is usable before any Invoke.
        var ui = new Thread(() =>
        {
            host = new Control();
            host.CreateControl();
            created.Set();
            // With no form, the loop runs for the whole test run, and Host.Invoke posts work into
            // it.
            Application.Run();
        }) { IsBackground = true };
        ui.SetApartmentState(ApartmentState.STA);
        ui.Start();
        created.Wait();
        Host = host!;
    }

    public MainFormTests()
    {
        Directory.CreateDirectory(work);
        // The generated model and the downloaded voices are written relative to the current
        // directory, so each test uses its own folder.
        Directory.SetCurrentDirectory(work);
        WhisperModel.Program.Main([]);
        // A copy of its own makes the microphone start at the beginning of the speech.
        File.Copy(Speech, Path.Combine(work, "mic.wav"));
        // These variables are process-wide; the microphone reads its variable on every buffer, and
        // the speaker reads its variable on each Play.
        Environment.SetEnvironmentVariable("LIVETRANSLATOR_MIC_WAV", Path.Combine(work, "mic.wav"));
        Environment.SetEnvironmentVariable("LIVETRANSLATOR_SPEAKER_DIR", Path.Combine(work, "speaker"));
        Environment.SetEnvironmentVariable("MYMEMORY_URL", TranslatorUrl);
    }

    [Fact]
    public void Start_ShowsTheGpuAndAsksToLoadTheEngine()
    {
        Open();

        // Until an engine is loaded, the label shows no known GPU and CPU only is preselected.
        Assert.Equal("GPU: Unknown", Ui(() => Get<Label>("gpuLabel").Text));
        Assert.Equal("Choose the Whisper compute mode, then click LOAD ENGINE.", Status);
        Assert.Equal("CPU only", Ui(() => Get<ComboBox>("runtimeBox").Text));
    }

    [Fact]
    public void LoadEngine_CpuOnly_PreparesTheVoicesAndGetsReady()
    {
        LoadEngine();

        Assert.Contains("Whisper mode: CPU only", Ui(() => Get<Label>("gpuLabel").Text));
        // Loading installs both the English and the Vietnamese voice, each in its own folder under
        // piper/models.
        Assert.True(Directory.Exists(Path.Combine(work, "piper", "models", "en_US-lessac-medium")));
        Assert.True(Directory.Exists(Path.Combine(work, "piper", "models", "vi_VN-vais1000-medium")));
    }

    [Fact]
    public void LoadEngine_GpuAuto_WithNoGpuFallsBackToCpu()
    {
        // Index 0 is the GPU mode. Loading still succeeds, and the fallback message is only a
        // passing status, so the test looks for it in the recorded list.
        LoadEngine(gpu: true);

        lock (statuses) Assert.Contains("No supported GPU accelerator detected; CPU fallback will be used.", statuses);
        Assert.Contains("optional GPU runtime / CPU fallback", Ui(() => Get<Label>("gpuLabel").Text));
    }

    [Fact]
    public void LoadEngine_WithABrokenModel_FailsAndCanBeTriedAgain()
    {
        // Plain text in place of the generated model makes loading fail.
        File.WriteAllText("ggml-large-v3-turbo.bin", "not a model");
        Open();
        // Mono's modal loop runs no Invoke, but it runs timers: this one closes the error dialog.
        var dialogs = 0;
        Ui(() =>
        {
            var closer = new System.Windows.Forms.Timer { Interval = 200 };
            closer.Tick += (_, _) =>
            {
                // Any open form other than the main one counts as the error dialog, and the timer
                // stops after closing it, so a single error box leaves dialogs at 1.
                foreach (var open in Application.OpenForms.Cast<Form>().Where(open => open != form).ToList())
                {
                    dialogs++;
                    open.Close();
                    closer.Dispose();
                }
            };
            closer.Start();
        });
        Click("loadEngineButton");

        // A re-enabled LOAD ENGINE marks the end of the failed attempt; START stays disabled
        // because no engine was loaded.
        WaitFor(() => Get<Button>("loadEngineButton").Enabled, "LOAD ENGINE usable again");
        Assert.Equal(1, dialogs);
        Assert.Equal("Initialization failed.", Status);
        Assert.False(Ui(() => Get<Button>("startButton").Enabled));
    }

    [Fact]
    public void Converse_RepeatsWhatItHeardAndSpeaksTheTranslation()
    {
        // With 2500 ms the pause of 1.5 s between the two sentences does not end the utterance.
        LoadEngine();
        Ui(() => Get<NumericUpDown>("silenceBox").Value = 2500);
        Click("startButton");

        // Both conditions together mean that the whole utterance has been processed and listening
        // has resumed.
        WaitFor(() => Get<TextBox>("translationBox").Text.Length > 0 && Status == "🎤 Listening…", "a processed utterance");
        // Either language is accepted because the model's weights are random.
        Assert.Matches(@"^Detected language: (English|Vietnamese)  \(\d+\s?%\)$", Ui(() => Get<Label>("languageLabel").Text));
        var heard = Ui(() => Get<TextBox>("heardBox").Text);
        Assert.NotEmpty(heard);
        // The expected text comes from the same server in the detected direction, so the test
        // holds whatever words the model produced.
        var pair = Ui(() => Get<Label>("languageLabel").Text).Contains("Vietnamese") ? "vi|en" : "en|vi";
        Assert.Equal(Translate(heard, pair), Ui(() => Get<TextBox>("translationBox").Text));
        // The second sentence, which a shorter silence setting would process on its own, was part of this one.
        Thread.Sleep(4000);
        // One clip repeats what was heard and one speaks the translation.
        Assert.Equal(2, Clips());
        // The hearing status is only transient, so the test checks the recorded history instead of
        // the current status.
        lock (statuses) Assert.Contains("🎤 Hearing speech…", statuses);
    }

    [Fact]
    public void StopAndClose_EndListening()
    {
        LoadEngine();
        Click("startButton");
        WaitFor(() => Status == "🎤 Listening…", "listening");
        Click("stopButton");

        // The pause gives late processing time to show up; no clip may appear after STOP.
        Thread.Sleep(4000);
        Assert.Equal("Stopped.", Status);
        Assert.True(Ui(() => Get<Button>("startButton").Enabled));
        Assert.Equal(0, Clips());

        Click("startButton");
        WaitFor(() => Status == "🎤 Listening…", "listening again");
        // Closing while listening must dispose the form and clear its waveIn field.
        Ui(() => form!.Close());
        Assert.True(form!.IsDisposed);
        Assert.Null(Get<object?>("waveIn"));
    }

    [Fact]
    public void Converse_WithTheMicThresholdAboveTheInput_HearsNothing()
    {
        LoadEngine();
        // Above the speech's level, no utterance starts, so nothing is spoken.
        Ui(() => Get<NumericUpDown>("thresholdBox").Value = 5000);
        Click("startButton");

        Thread.Sleep(7000);
        lock (statuses) Assert.DoesNotContain("🎤 Hearing speech…", statuses);
        Assert.Equal(0, Clips());
    }

    [Fact]
    public void Converse_WithTheTranslatorDown_ShowsTheErrorAndSpeaksOnlyTheRepeat()
    {
        // Aimed at port 9, the translation request fails, so only the repeat is spoken.
        Environment.SetEnvironmentVariable("MYMEMORY_URL", "http://127.0.0.1:9");
        LoadEngine();
        Ui(() => Get<NumericUpDown>("silenceBox").Value = 2500);
        Click("startButton");

        WaitFor(() => Get<TextBox>("translationBox").Text.Length > 0 && Status == "🎤 Listening…", "a processed utterance");
        Assert.StartsWith("[Translation error] ", Ui(() => Get<TextBox>("translationBox").Text));
        Assert.Equal(1, Clips());
    }

    public void Dispose()
    {
        // A form that a test left open is closed on the UI thread before its folder is removed.
        if (form is { IsDisposed: false }) Ui(() => form.Close());
        form = null;
        Directory.SetCurrentDirectory(Root);
        Directory.Delete(work, true);
    }

    private void LoadEngine(bool gpu = false)
    {
        Open();
        // Index 0 selects the GPU mode and index 1 selects CPU only.
        Ui(() => Get<ComboBox>("runtimeBox").SelectedIndex = gpu ? 0 : 1);
        Click("loadEngineButton");
        WaitFor(() => Get<Button>("loadEngineButton").Text == "ENGINE LOADED", "ENGINE LOADED");
        Assert.Equal("Ready. Click START CONVERSATION.", Status);
        Assert.True(Ui(() => Get<Button>("startButton").Enabled));
    }

    private void Open()
    {
        statuses.Clear();
        var shown = new ManualResetEventSlim();
        // The form is built on the host's thread so that its handle and its continuations belong
        // to that thread. The status handler is hooked before Show so that the first status is
        // recorded.
        Host.Invoke(() =>
        {
            form = new MainForm();
            var label = Get<Label>("statusLabel");
            label.TextChanged += (_, _) => { lock (statuses) statuses.Add(label.Text); };
            form.Shown += (_, _) => shown.Set();
            form.Show();
        });
        Assert.True(shown.Wait(30000), "the window was not shown");
    }

    private string Status => Ui(() => Get<Label>("statusLabel").Text);

    private int Clips() => Directory.Exists(Path.Combine(work, "speaker")) ? Directory.GetFiles(Path.Combine(work, "speaker")).Length : 0;

    /// <summary>
    /// This reads a private instance field of MainForm by name; an unknown name makes the
    /// dereference throw.
    /// </summary>
    private T Get<T>(string field) => (T)typeof(MainForm).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(form)!;

    /// <summary>
    /// Blocks the test thread until the function has run on the UI thread; Invoke returns object,
    /// hence the cast.
    /// </summary>
    private static T Ui<T>(Func<T> action) => (T)Host.Invoke(action);

    private static void Ui(Action action) => Host.Invoke(action);

    private void Click(string button) => Ui(() => Get<Button>(button).PerformClick());

    /// <summary>
    /// Checks the condition on the UI thread every 100 ms and fails with the recorded statuses once
    /// the time runs out.
    /// </summary>
    private void WaitFor(Func<bool> condition, string what, int seconds = 60)
    {
        var clock = Stopwatch.StartNew();
        while (!Ui(condition))
        {
            Assert.True(clock.Elapsed.TotalSeconds < seconds, $"waited {seconds} s for {what}; statuses: {string.Join(" | ", statuses)}");
            Thread.Sleep(100);
        }
    }

    /// <summary>
    /// Undoes the server's HTML encoding, giving the text that translationBox is expected to show.
    /// </summary>
    private static string Translate(string text, string pair)
    {
        using var client = new WebClient { Encoding = System.Text.Encoding.UTF8 };
        var json = client.DownloadString($"{TranslatorUrl}/get?q={WebUtility.UrlEncode(text)}&langpair={WebUtility.UrlEncode(pair)}");
        return WebUtility.HtmlDecode(JsonDocument.Parse(json).RootElement.GetProperty("responseData").GetProperty("translatedText").GetString());
    }
}
