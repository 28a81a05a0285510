/*
 * Runs a spoken English–Vietnamese translation loop in a Windows Forms window. It records the
 * first microphone at 16 kHz mono and cuts an utterance once the level stays below a threshold
 * long enough. Whisper then picks English or Vietnamese and transcribes the audio, a Piper voice
 * reads the transcript back, and an HTTP translation service produces the other language, which is
 * spoken too. Before this can start, hardware detection on Shown preselects the compute mode, and
 * LOAD ENGINE installs an optional GPU runtime, fetches the model and voices, and enables START.
 * The capture thread and the UI thread share the in-memory WAV buffer under audioLock, while the
 * running and processing flags decide when a new listening round begins.
 */
using System.Drawing;
using System.Management;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using NAudio.Utils;
using NAudio.Wave;
using PiperSharp;
using PiperSharp.Models;
using Whisper.net;
using Whisper.net.Ggml;
using Whisper.net.LibraryLoader;

namespace LiveTranslatorWin;

public sealed partial class MainForm : Form
{
    // UI
    private readonly Label statusLabel = new();
    private readonly Label languageLabel = new();
    private readonly TextBox heardBox = new();
    private readonly TextBox translationBox = new();
    private readonly Button startButton = new();
    private readonly Button stopButton = new();
    private readonly NumericUpDown silenceBox = new();
    private readonly NumericUpDown thresholdBox = new();
    private readonly Label gpuLabel = new();
    private readonly ComboBox runtimeBox = new();
    private readonly Button loadEngineButton = new();

    // Audio/ASR
    private WhisperFactory? whisperFactory;
    private PiperProvider? englishPiper;
    private PiperProvider? vietnamesePiper;
    private WaveInEvent? waveIn;
    private WaveFileWriter? writer;
    /// <summary>
    /// Holds the current utterance as a complete WAV file, header plus 16-bit PCM, written through
    /// writer.
    /// </summary>
    private MemoryStream? audioStream;
    private readonly HttpClient http = new();
    /// <summary>
    /// Guards writer and audioStream, which the capture callback writes while the UI thread
    /// replaces or reads them.
    /// </summary>
    private readonly object audioLock = new();

    /// <summary>
    /// running spans START to STOP or close; while processing is true, capture buffers are dropped
    /// and BeginListening does nothing.
    /// </summary>
    private bool running;
    private bool processing;
    /// <summary>
    /// speechStarted and the two timestamps below are reset by BeginListening and drive the silence
    /// detection in OnAudioData.
    /// </summary>
    private bool speechStarted;
    private bool engineLoaded;
    private bool gpuHardwareDetected;
    private string detectedGpuText = "Unknown";
    private string detectedGpuVendor = "none";
    private DateTime lastLoudTime;
    private DateTime speechStartTime;

    /// <summary>
    /// Used both for the capture and WAV format and for the minimum-length check in
    /// FinishUtteranceAsync.
    /// </summary>
    private const int SampleRate = 16000;
    /// <summary>
    /// A relative path, so the model is looked up and saved in the current working directory rather
    /// than beside the executable.
    /// </summary>
    private const string ModelFile = "ggml-large-v3-turbo.bin";

    public MainForm()
    {
        Text = "English ↔ Vietnamese Live Translator";
        Width = 860;
        Height = 745;
        StartPosition = FormStartPosition.CenterScreen;
        Font = new Font("Segoe UI", 11);

        BuildUi();

        // Detection waits until the form is shown so the controls it updates already exist on
        // screen.
        Shown += (_, _) => DetectHardwareAndPrepareUi();

        FormClosing += (_, _) => Cleanup();
    }

    private void BuildUi()
    {
        var title = new Label
        {
            Text = "English ↔ Vietnamese Live Translator",
            Font = new Font("Segoe UI", 20, FontStyle.Bold),
            AutoSize = true,
            Left = 22,
            Top = 18
        };

        statusLabel.SetBounds(25, 70, 800, 30);
        statusLabel.Text = "Starting…";

        languageLabel.SetBounds(25, 105, 800, 30);
        languageLabel.Text = "Detected language: —";

        var heardLabel = new Label
        {
            Text = "What I heard",
            Left = 25,
            Top = 145,
            AutoSize = true,
            Font = new Font("Segoe UI", 11, FontStyle.Bold)
        };

        heardBox.SetBounds(25, 175, 790, 115);
        heardBox.Multiline = true;
        heardBox.ReadOnly = true;
        heardBox.ScrollBars = ScrollBars.Vertical;
        heardBox.Font = new Font("Segoe UI", 15);

        var translationLabel = new Label
        {
            Text = "Translation",
            Left = 25,
            Top = 305,
            AutoSize = true,
            Font = new Font("Segoe UI", 11, FontStyle.Bold)
        };

        translationBox.SetBounds(25, 335, 790, 115);
        translationBox.Multiline = true;
        translationBox.ReadOnly = true;
        translationBox.ScrollBars = ScrollBars.Vertical;
        translationBox.Font = new Font("Segoe UI", 15);

        startButton.Text = "START CONVERSATION";
        startButton.SetBounds(25, 560, 245, 55);
        // START stays disabled until InitializeAppAsync has loaded both Whisper and the Piper
        // voices.
        startButton.Enabled = false;
        startButton.Click += (_, _) => StartConversation();

        stopButton.Text = "STOP";
        stopButton.SetBounds(285, 560, 140, 55);
        stopButton.Enabled = false;
        stopButton.Click += (_, _) => StopConversation();

        var silenceLabel = new Label
        {
            Text = "End after silence (ms):",
            Left = 450,
            Top = 560,
            AutoSize = true
        };
        silenceBox.SetBounds(650, 555, 120, 35);
        silenceBox.Minimum = 400;
        silenceBox.Maximum = 2500;
        silenceBox.Increment = 100;
        silenceBox.Value = 850;

        var thresholdLabel = new Label
        {
            Text = "Mic threshold:",
            Left = 450,
            Top = 603,
            AutoSize = true
        };
        thresholdBox.SetBounds(650, 598, 120, 35);
        // Compared against the RMS of raw signed 16-bit sample values, whose scale runs up to
        // 32767, not against a normalized level.
        thresholdBox.Minimum = 100;
        thresholdBox.Maximum = 5000;
        thresholdBox.Increment = 100;
        thresholdBox.Value = 700;

        var help = new Label
        {
            Text = "Speak normally. After you pause, the app repeats what it heard, translates it, speaks the translation, then listens again.",
            Left = 25,
            Top = 648,
            Width = 790,
            Height = 50
        };

        var gpuModeLabel = new Label
        {
            Text = "Whisper compute:",
            Left = 25,
            Top = 470,
            AutoSize = true,
            Font = new Font("Segoe UI", 11, FontStyle.Bold)
        };

        gpuLabel.SetBounds(25, 500, 420, 28);
        gpuLabel.Text = "GPU: detecting…";

        runtimeBox.SetBounds(455, 474, 205, 35);
        runtimeBox.DropDownStyle = ComboBoxStyle.DropDownList;
        runtimeBox.Items.Add("GPU / Auto (recommended)");
        runtimeBox.Items.Add("CPU only");
        // Index 0 means GPU preference; DetectHardwareAndPrepareUi switches to index 1 when no
        // known vendor is found.
        runtimeBox.SelectedIndex = 0;

        loadEngineButton.Text = "LOAD ENGINE";
        loadEngineButton.SetBounds(675, 470, 140, 42);
        loadEngineButton.Click += async (_, _) => await LoadEngineFromSelectionAsync();

        Controls.AddRange(new Control[]
        {
            title,
            statusLabel,
            languageLabel,
            heardLabel,
            heardBox,
            translationLabel,
            translationBox,
            gpuModeLabel,
            gpuLabel,
            runtimeBox,
            loadEngineButton,
            startButton,
            stopButton,
            silenceLabel,
            silenceBox,
            thresholdLabel,
            thresholdBox,
            help
        });
    }

    private void DetectHardwareAndPrepareUi()
    {
        var names = new List<string>();

        try
        {
            // Lists every video adapter; a machine with several adapters contributes several
            // names.
            using var searcher = new ManagementObjectSearcher("SELECT Name FROM Win32_VideoController");
            foreach (var device in searcher.Get())
            {
                if (device["Name"] is string name && !string.IsNullOrWhiteSpace(name))
                    names.Add(name.Trim());
            }
        }
        catch
        {
            // Where WMI is missing or the query fails, the defaults stay: GPU unknown, vendor none.
        }

        if (names.Count > 0)
        {
            detectedGpuText = string.Join(", ", names);
            var all = detectedGpuText.ToLowerInvariant();
            // Nvidia is tested first, so a list such as "NVIDIA GeForce, Intel UHD Graphics"
            // yields nvidia even though an Intel adapter is also present.
            detectedGpuVendor = all.Contains("nvidia") ? "nvidia"
                : all.Contains("amd") || all.Contains("radeon") ? "amd"
                : all.Contains("intel") ? "intel"
                : "none";
            gpuHardwareDetected = detectedGpuVendor != "none";
        }

        gpuLabel.Text = $"GPU: {detectedGpuText}";

        // Without a recognized vendor the dropdown defaults to CPU only, though the user may still
        // choose GPU.
        if (!gpuHardwareDetected)
            runtimeBox.SelectedIndex = 1;

        SetStatus("Choose the Whisper compute mode, then click LOAD ENGINE.");
    }

    private async Task LoadEngineFromSelectionAsync()
    {
        // After one successful load, further clicks do nothing, so changing mode needs a restart.
        if (engineLoaded) return;

        loadEngineButton.Enabled = false;
        runtimeBox.Enabled = false;

        // Read before the awaits below, while the dropdown is disabled, so later changes cannot
        // affect this load.
        var preferGpu = runtimeBox.SelectedIndex == 0;

        try
        {
            if (preferGpu)
            {
                // Install failures are reported inside that method and not rethrown, so loading
                // continues with the CPU entry of the order list below.
                await EnsureOptionalGpuRuntimeAsync();

                // Lists the native libraries for Whisper to try in order, with CPU last as the
                // fallback; an unknown vendor gets CPU alone even in GPU mode.
                RuntimeOptions.RuntimeLibraryOrder = detectedGpuVendor switch
                {
                    "nvidia" => new List<RuntimeLibrary>
                    {
                        RuntimeLibrary.Cuda,
                        RuntimeLibrary.Cpu
                    },
                    "amd" or "intel" => new List<RuntimeLibrary>
                    {
                        RuntimeLibrary.Vulkan,
                        RuntimeLibrary.Cpu
                    },
                    _ => new List<RuntimeLibrary> { RuntimeLibrary.Cpu }
                };

                SetStatus("Loading Whisper — downloaded GPU runtime preferred, CPU fallback enabled…");
            }
            else
            {
                RuntimeOptions.RuntimeLibraryOrder = new List<RuntimeLibrary>
                {
                    RuntimeLibrary.Cpu
                };

                SetStatus("Loading Whisper — CPU only…");
            }

            // Swallows its own errors and nulls whisperFactory on failure, which is why success is
            // judged by the factory afterwards.
            await InitializeAppAsync();

            engineLoaded = whisperFactory is not null;

            if (engineLoaded)
            {
                gpuLabel.Text = $"GPU: {detectedGpuText}" +
                                (preferGpu
                                    ? "   | Whisper mode: optional GPU runtime / CPU fallback"
                                    : "   | Whisper mode: CPU only");
                loadEngineButton.Text = "ENGINE LOADED";
            }
            else
            {
                // A failed load reenables the controls so another mode can be tried.
                runtimeBox.Enabled = true;
                loadEngineButton.Enabled = true;
            }
        }
        catch (Exception ex)
        {
            runtimeBox.Enabled = true;
            loadEngineButton.Enabled = true;
            SetStatus("Engine load failed.");
            MessageBox.Show(
                ex + "\n\nIf GPU mode failed, choose CPU only and try again. " +
                "For NVIDIA CUDA acceleration, the matching CUDA toolkit/driver must be installed.",
                "Whisper runtime error");
        }
    }

    /// <summary>
    /// Puts the vendor's Whisper native DLLs under the app folder by downloading the package and
    /// unpacking its Windows x64 DLLs, reporting progress through SetStatus and turning any failure
    /// into a message instead of an exception.
    /// </summary>
    private async Task EnsureOptionalGpuRuntimeAsync()
    {
        string? packageId = null;
        string? runtimeFolder = null;
        string friendlyName;

        if (detectedGpuVendor == "nvidia")
        {
            packageId = "Whisper.net.Runtime.Cuda12.Windows";
            runtimeFolder = "cuda12";
            friendlyName = "NVIDIA CUDA 12";
        }
        else if (detectedGpuVendor is "amd" or "intel")
        {
            packageId = "Whisper.net.Runtime.Vulkan";
            runtimeFolder = "vulkan";
            friendlyName = "Vulkan";
        }
        else
        {
            SetStatus("No supported GPU accelerator detected; CPU fallback will be used.");
            return;
        }

        var destination = Path.Combine(
            AppContext.BaseDirectory,
            "runtimes",
            runtimeFolder,
            "win-x64");

        // Any single DLL in the folder counts as an installed runtime, so the download happens
        // only while the folder holds none.
        if (Directory.Exists(destination) &&
            Directory.EnumerateFiles(destination, "*.dll").Any())
        {
            SetStatus(friendlyName + " runtime already installed.");
            return;
        }

        Directory.CreateDirectory(destination);

        // The package feed's flat-container URLs use lowercase package ids.
        var id = packageId.ToLowerInvariant();
        const string version = "1.9.1";
        var downloadUrl =
            $"https://api.nuget.org/v3-flatcontainer/{id}/{version}/{id}.{version}.nupkg";

        // A fresh GUID in the name keeps leftover or concurrent temp files from colliding.
        var tempPackage = Path.Combine(
            Path.GetTempPath(),
            $"{id}.{version}.{Guid.NewGuid():N}.nupkg");

        try
        {
            SetStatus("Downloading optional " + friendlyName + " Whisper runtime…");

            // ResponseHeadersRead lets the body stream to disk instead of first being buffered in
            // memory.
            using (var response = await http.GetAsync(
                       downloadUrl,
                       HttpCompletionOption.ResponseHeadersRead))
            {
                response.EnsureSuccessStatusCode();

                using var input = await response.Content.ReadAsStreamAsync();
                using var output = File.Create(tempPackage);
                await input.CopyToAsync(output);
            }

            SetStatus("Installing " + friendlyName + " Whisper runtime…");

            // A package file is a zip archive, so ZipFile can read its entries directly.
            using var archive = System.IO.Compression.ZipFile.OpenRead(tempPackage);

            var copied = 0;

            foreach (var entry in archive.Entries)
            {
                // Directory entries in a zip have an empty Name and are skipped.
                if (string.IsNullOrEmpty(entry.Name)) continue;

                var normalized = entry.FullName.Replace('\\', '/');

                // Keeps DLLs whose path mentions win-x64 or Windows and flattens them into
                // destination by file name, so a later entry with the same name overwrites an
                // earlier one.
                if ((normalized.Contains("win-x64", StringComparison.OrdinalIgnoreCase) ||
                     normalized.Contains("Windows", StringComparison.OrdinalIgnoreCase)) &&
                    entry.Name.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))
                {
                    var outputPath = Path.Combine(destination, entry.Name);

                    using var input = entry.Open();
                    using var output = File.Create(outputPath);
                    await input.CopyToAsync(output);

                    copied++;
                }
            }

            // Turns an empty match into the same failure path as a download error.
            if (copied == 0)
            {
                throw new Exception(
                    "The downloaded runtime package contained no Windows x64 DLLs.");
            }

            SetStatus(friendlyName + " runtime installed (" + copied + " native files).");
        }
        catch (Exception ex)
        {
            // No rethrow here, so the caller goes on to load Whisper with whatever runtime order
            // it sets.
            SetStatus(friendlyName + " install failed — continuing with CPU.");

            MessageBox.Show(
                friendlyName + " acceleration could not be installed.\n\n" +
                ex.Message +
                "\n\nThe translator will continue using CPU. You can restart later and try GPU / Auto again.",
                "Optional GPU support");
        }
        finally
        {
            // Runs on success and failure alike, so the package file is removed from the temp
            // folder either way.
            try
            {
                if (File.Exists(tempPackage))
                    File.Delete(tempPackage);
            }
            catch
            {
                // Ignore temporary cleanup failures.
            }
        }
    }

    private async Task InitializeAppAsync()
    {
        try
        {
            // Only the final file name is checked, so a leftover partial file is simply
            // overwritten by the next download.
            if (!File.Exists(ModelFile))
            {
                SetStatus("Downloading Whisper large-v3-turbo model (first run only — large download)…");
                using var modelStream = await WhisperGgmlDownloader.Default.GetGgmlModelAsync(GgmlType.LargeV3Turbo);
                // The download is renamed to the model file only once complete, so an interrupted
                // one is not taken for a model by later runs.
                using (var file = File.Create(ModelFile + ".part"))
                    await modelStream.CopyToAsync(file);
                File.Move(ModelFile + ".part", ModelFile);
            }

            SetStatus("Loading Whisper model…");
            whisperFactory = WhisperFactory.FromPath(ModelFile);
            // FromPath does not report a model that fails to load; building a processor does.
            whisperFactory.CreateBuilder().Build().Dispose();

            // A Piper failure also lands in the catch below and discards the already loaded
            // Whisper factory, so the engine then counts as not loaded.
            await InitializePiperAsync();

            startButton.Enabled = true;
            SetStatus("Ready. Click START CONVERSATION.");
        }
        catch (Exception ex)
        {
            // A factory made before the failure would otherwise count as a loaded engine.
            whisperFactory?.Dispose();
            whisperFactory = null;
            SetStatus("Initialization failed.");
            MessageBox.Show(ex.ToString(), "Initialization error");
        }
    }

    private async Task InitializePiperAsync()
    {
        SetStatus("Preparing offline Piper speech engine…");

        // Piper itself is downloaded and unpacked only when its executable is missing from the
        // library's default location.
        if (!File.Exists(PiperDownloader.DefaultPiperExecutableLocation))
        {
            SetStatus("Downloading Piper for Windows (first run only)…");
            var zip = PiperDownloader.DownloadPiper(
                "latest",
                "https://github.com/rhasspy/piper");

            await PiperDownloader.ExtractPiper(
                zip,
                PiperDownloader.DefaultLocation);
        }

        SetStatus("Preparing English offline voice…");
        VoiceModel englishModel;
        // An existing voice folder is loaded locally; otherwise the voice is downloaded, which
        // needs network access on the first run.
        if (Directory.Exists(Path.Combine(PiperDownloader.DefaultModelLocation, "en_US-lessac-medium")))
            englishModel = await VoiceModel.LoadModelByKey("en_US-lessac-medium");
        else
            englishModel = await PiperDownloader.DownloadModelByKey("en_US-lessac-medium");

        SetStatus("Preparing Vietnamese offline voice…");
        VoiceModel vietnameseModel;
        if (Directory.Exists(Path.Combine(PiperDownloader.DefaultModelLocation, "vi_VN-vais1000-medium")))
            vietnameseModel = await VoiceModel.LoadModelByKey("vi_VN-vais1000-medium");
        else
            vietnameseModel = await PiperDownloader.DownloadModelByKey("vi_VN-vais1000-medium");

        // Both voices run with UseCuda off whatever Whisper mode was chosen.
        englishPiper = new PiperProvider(new PiperConfiguration
        {
            Model = englishModel,
            UseCuda = false
        });

        vietnamesePiper = new PiperProvider(new PiperConfiguration
        {
            Model = vietnameseModel,
            UseCuda = false
        });
    }

    private void StartConversation()
    {
        // Guards against clicks before a successful load and against a second start while already
        // running.
        if (!engineLoaded || whisperFactory is null || running)
            return;

        running = true;
        startButton.Enabled = false;
        stopButton.Enabled = true;
        BeginListening();
    }

    private void StopConversation()
    {
        running = false;
        StopMicrophone();
        // START is reenabled only if a factory exists.
        startButton.Enabled = whisperFactory is not null;
        stopButton.Enabled = false;
        SetStatus("Stopped.");
    }

    private void BeginListening()
    {
        // Skipped while an utterance is being handled; FinishUtteranceAsync calls this again once
        // it is done.
        if (!running || processing) return;

        // Closes any earlier capture device first so only one device feeds OnAudioData.
        StopMicrophone();

        lock (audioLock)
        {
            // The writer goes first: disposing it writes the WAV header into the stream.
            writer?.Dispose();
            audioStream?.Dispose();
            audioStream = new MemoryStream();
            // IgnoreDisposeStream lets disposing the writer finish the WAV header without closing
            // audioStream, which FinishUtteranceAsync reads afterwards.
            writer = new WaveFileWriter(new IgnoreDisposeStream(audioStream), new WaveFormat(SampleRate, 16, 1));
        }

        speechStarted = false;
        lastLoudTime = DateTime.UtcNow;

        // Device 0 is the first input device; each 50 ms buffer holds 800 samples, which is 1600
        // bytes.
        waveIn = new WaveInEvent
        {
            DeviceNumber = 0,
            WaveFormat = new WaveFormat(SampleRate, 16, 1),
            BufferMilliseconds = 50,
            NumberOfBuffers = 3
        };

        waveIn.DataAvailable += OnAudioData;
        waveIn.RecordingStopped += (_, _) =>
        {
            // Keep simple. Whole-utterance processing is controlled by silence detection.
        };

        waveIn.StartRecording();
        SetStatus("🎤 Listening…");
    }

    private void OnAudioData(object? sender, WaveInEventArgs e)
    {
        // Runs on the capture thread, which is why UI updates below go through BeginInvoke.
        if (!running || processing) return;

        lock (audioLock)
        {
            writer?.Write(e.Buffer, 0, e.BytesRecorded);
            writer?.Flush();
        }

        // The loudness test uses only this buffer, so one loud 50 ms buffer is enough to start or
        // extend speech.
        var rms = CalculateRms16Bit(e.Buffer, e.BytesRecorded);
        var threshold = (double)thresholdBox.Value;
        var now = DateTime.UtcNow;

        if (rms >= threshold)
        {
            if (!speechStarted)
            {
                speechStarted = true;
                speechStartTime = now;
                BeginInvoke(() => SetStatus("🎤 Hearing speech…"));
            }

            lastLoudTime = now;
        }

        // Until speech starts the round never ends, and leading silence keeps accumulating in the
        // buffer.
        if (!speechStarted)
        {
            return;
        }

        // Both spans count from buffer timestamps. With loud audio from 0 to 400 ms and the
        // default 850 ms setting, the round ends at the first buffer at or after 1250 ms, when
        // speechMs is about 1250.
        var silenceMs = (now - lastLoudTime).TotalMilliseconds;
        var speechMs = (now - speechStartTime).TotalMilliseconds;

        // The 350 ms floor keeps a short loud burst followed by silence from ending a round too
        // early.
        if (silenceMs >= (double)silenceBox.Value && speechMs >= 350)
        {
            // Setting processing here makes the following capture buffers return early before
            // FinishUtteranceAsync gets to run on the UI thread.
            processing = true;
            BeginInvoke(async () => await FinishUtteranceAsync());
        }
        else if (speechMs > 15000)
        {
            processing = true;
            BeginInvoke(async () => await FinishUtteranceAsync());
        }
    }

    private async Task FinishUtteranceAsync()
    {
        try
        {
            // Capture stops before the buffer is read, so no further writes race the disposal
            // below.
            StopMicrophone();

            byte[] recorded;

            lock (audioLock)
            {
                // Disposing the writer fills in the WAV header sizes, so the bytes read next form
                // a complete WAV file.
                writer?.Dispose();
                writer = null;
                recorded = audioStream?.ToArray() ?? [];
            }

            // At 16 kHz and 16-bit mono a second is 32000 bytes, so anything under 8000 bytes,
            // about 0.25 s including the header, is dropped without transcription.
            if (recorded.Length < SampleRate / 2)
            {
                processing = false;
                return;
            }

            SetStatus("🧠 Detecting English or Vietnamese…");
            var detect = DetectLanguage(recorded);
            var language = detect.Language;

            // Any other detected code is treated as English.
            if (language != "vi" && language != "en")
                language = "en";

            // P0 prints the probability as a whole percentage, for example 0.87 as "87 %".
            languageLabel.Text = $"Detected language: {(language == "vi" ? "Vietnamese" : "English")}  ({detect.Probability:P0})";

            SetStatus("📝 Transcribing…");
            var text = await TranscribeAsync(recorded, language);
            text = text.Trim();

            if (string.IsNullOrWhiteSpace(text))
            {
                heardBox.Text = "(No speech recognized)";
                processing = false;
                return;
            }

            heardBox.Text = text;

            SetStatus("🔊 Repeating what I heard…");
            // The transcript is spoken back in the source language before the translation is
            // requested.
            await SpeakAsync(text, language);

            // Picks the opposite language, so English goes to Vietnamese and Vietnamese to
            // English.
            var targetLanguage = language == "vi" ? "en" : "vi";
            SetStatus($"🌐 Translating to {(targetLanguage == "vi" ? "Vietnamese" : "English")}…");

            string translated;
            try
            {
                translated = await TranslateWithMyMemoryAsync(text, language, targetLanguage);
            }
            catch (Exception ex)
            {
                // Translation errors become visible text instead of aborting the round; the prefix
                // is checked below to skip speaking them.
                translated = "[Translation error] " + ex.Message;
            }

            translationBox.Text = translated;

            if (!translated.StartsWith("[Translation error]"))
            {
                SetStatus("🔊 Speaking translation…");
                await SpeakAsync(translated, targetLanguage);
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.ToString(), "Processing error");
        }
        finally
        {
            // The early returns above also pass through here, so every finished round waits 250 ms
            // and then listens again unless STOP was pressed.
            processing = false;

            if (running)
            {
                await Task.Delay(250);
                BeginListening();
            }
        }
    }

    /// <summary>
    /// Returns the more likely of English and Vietnamese with its probability, or English with 0
    /// when there is no factory.
    /// </summary>
    private (string Language, float Probability) DetectLanguage(byte[] wavBytes)
    {
        if (whisperFactory is null)
            return ("en", 0);

        using var processor = whisperFactory
            .CreateBuilder()
            .WithLanguage("auto")
            .Build();

        var samples = GetMonoSamples(wavBytes);

        // Detection is restricted to the two candidate codes, so no other language can win.
        var detected = processor.DetectLanguageWithProbability(
            samples,
            ["en", "vi"]);

        // A null language falls back to English, keeping whatever probability came back.
        return (detected.language ?? "en", detected.probability);
    }

    private async Task<string> TranscribeAsync(byte[] wavBytes, string language)
    {
        if (whisperFactory is null) return "";

        using var processor = whisperFactory
            .CreateBuilder()
            .WithLanguage(language)
            .Build();

        using var stream = new MemoryStream(wavBytes);

        var sb = new StringBuilder();

        // Segment texts are appended as returned, with no separator added between them.
        await foreach (var segment in processor.ProcessAsync(stream))
        {
            sb.Append(segment.Text);
        }

        return sb.ToString();
    }

    /// <summary>
    /// Decodes the WAV bytes without their header and returns every sample as a float, for 16-bit
    /// input in the range -1 to just under 1, as the language detector needs.
    /// </summary>
    private static float[] GetMonoSamples(byte[] wavBytes)
    {
        using var memory = new MemoryStream(wavBytes);
        using var reader = new WaveFileReader(memory);

        var provider = reader.ToSampleProvider();
        var list = new List<float>();
        var buffer = new float[4096];
        int read;

        while ((read = provider.Read(buffer, 0, buffer.Length)) > 0)
        {
            for (var i = 0; i < read; i++)
                list.Add(buffer[i]);
        }

        return list.ToArray();
    }

    private async Task<string> TranslateWithMyMemoryAsync(string text, string source, string target)
    {
        var q = System.Net.WebUtility.UrlEncode(text);
        var pair = System.Net.WebUtility.UrlEncode($"{source}|{target}");
        // The MYMEMORY_URL environment variable, when set, replaces the base address of the
        // translation service.
        var url = $"{Environment.GetEnvironmentVariable("MYMEMORY_URL") ?? "https://api.mymemory.translated.net"}/get?q={q}&langpair={pair}&mt=1";

        using var response = await http.GetAsync(url);
        response.EnsureSuccessStatusCode();

        var json = await response.Content.ReadAsStringAsync();
        using var doc = JsonDocument.Parse(json);

        // A reply without responseData.translatedText is treated as an error and reaches the
        // caller's catch.
        if (!doc.RootElement.TryGetProperty("responseData", out var data) ||
            !data.TryGetProperty("translatedText", out var translated))
        {
            throw new Exception("Translator returned an unexpected response.");
        }

        // The service returns HTML-encoded text, so an entity such as &#39; becomes an apostrophe
        // here.
        return System.Net.WebUtility.HtmlDecode(translated.GetString() ?? "");
    }

    private async Task SpeakAsync(string text, string language)
    {
        // Any language other than "vi" uses the English voice.
        var piper = language == "vi"
            ? vietnamesePiper
            : englishPiper;

        if (piper is null)
            throw new InvalidOperationException("Offline Piper voice is not initialized.");

        var wavBytes = await piper.InferAsync(
            text,
            AudioOutputType.Wav);

        using var memory = new MemoryStream(wavBytes);
        using var reader = new WaveFileReader(memory);
        using var output = new WaveOutEvent();

        // RunContinuationsAsynchronously keeps the code after the await from running inline on the
        // playback thread that raises PlaybackStopped.
        var finished = new TaskCompletionSource<bool>(
            TaskCreationOptions.RunContinuationsAsynchronously);

        // Attached before Play so the stop event cannot be missed; a playback error fails the
        // awaited task and reaches the caller.
        output.PlaybackStopped += (_, e) =>
        {
            if (e.Exception is not null)
                finished.TrySetException(e.Exception);
            else
                finished.TrySetResult(true);
        };

        output.Init(reader);
        output.Play();
        // Completes only when playback stops, so the next step waits until the speech has finished
        // playing.
        await finished.Task;
    }

    /// <summary>
    /// Treats the buffer as little-endian signed 16-bit samples. The samples 1000 and -1000 give a
    /// sum of 2,000,000 over 2 samples and an RMS of 1000, which is above the default threshold of
    /// 700.
    /// </summary>
    private static double CalculateRms16Bit(byte[] buffer, int length)
    {
        if (length < 2) return 0;

        double sum = 0;
        var count = 0;

        // An odd trailing byte is ignored, and a buffer under 2 bytes returns 0.
        for (var i = 0; i + 1 < length; i += 2)
        {
            var sample = (short)(buffer[i] | (buffer[i + 1] << 8));
            sum += sample * (double)sample;
            count++;
        }

        return count == 0 ? 0 : Math.Sqrt(sum / count);
    }

    private void StopMicrophone()
    {
        if (waveIn is null) return;

        try
        {
            // Unsubscribing first keeps late buffers from reaching OnAudioData while the device
            // shuts down.
            waveIn.DataAvailable -= OnAudioData;
            waveIn.StopRecording();
            waveIn.Dispose();
        }
        catch
        {
            // Ignore shutdown races.
        }
        finally
        {
            // Cleared even when shutdown throws, so the next call does not touch the disposed
            // device.
            waveIn = null;
        }
    }

    private void SetStatus(string text)
    {
        // Called from the capture thread and after awaits, so calls off the UI thread are queued
        // to the UI thread instead of touching the label directly.
        if (InvokeRequired)
        {
            BeginInvoke(() => SetStatus(text));
            return;
        }

        statusLabel.Text = text;
    }

    /// <summary>
    /// Runs on FormClosing, first clearing running so a pending FinishUtteranceAsync does not start
    /// another listening round.
    /// </summary>
    private void Cleanup()
    {
        running = false;
        StopMicrophone();

        lock (audioLock)
        {
            writer?.Dispose();
            audioStream?.Dispose();
        }

        whisperFactory?.Dispose();
        http.Dispose();
    }
}
