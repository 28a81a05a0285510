// Stand-in for PiperSharp: espeak-ng stands for piper's executable and speaks with the voice of the model key's
// language. Only the members that MainForm calls are here.
using System.Diagnostics;
using PiperSharp.Models;

namespace PiperSharp
{
    public static class PiperDownloader
    {
        // Voices are kept in the working folder, where the program's Whisper model is kept too.
        public static string DefaultLocation => Path.Combine(Directory.GetCurrentDirectory(), "piper");

        public static string DefaultModelLocation => Path.Combine(DefaultLocation, "models");

        public static string DefaultPiperExecutableLocation =>
            (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator)
            .Select(folder => Path.Combine(folder, "espeak-ng"))
            .FirstOrDefault(File.Exists) ?? Path.Combine(DefaultLocation, "espeak-ng");

        public static Task<Stream> DownloadPiper(string version, string repositoryUrl) =>
            Task.FromException<Stream>(new FileNotFoundException(
                $"Piper {version} can't be downloaded from {repositoryUrl} here; install the Debian package espeak-ng, which stands in for it."));

        // The download always fails here, so awaiting it reports why.
        public static async Task ExtractPiper(Task<Stream> download, string folder) => (await download).Dispose();

        // Installing a voice checks that espeak-ng speaks the key's language and records the voice to use.
        public static async Task<VoiceModel> DownloadModelByKey(string key)
        {
            var voice = key.Split('_', '-')[0].ToLowerInvariant();
            var listing = await Espeak.RunAsync($"--voices={voice}");
            if (listing.Split('\n').Count(line => line.Trim().Length > 0) < 2)
                throw new InvalidOperationException($"espeak-ng has no voice for the language of {key}.");

            var folder = Path.Combine(DefaultModelLocation, key);
            Directory.CreateDirectory(folder);
            File.WriteAllLines(Path.Combine(folder, "voice.txt"), new[] { key, voice });
            return await VoiceModel.LoadModelByKey(key);
        }
    }

    public sealed class PiperProvider
    {
        private readonly PiperConfiguration configuration;

        public PiperProvider(PiperConfiguration configuration) => this.configuration = configuration;

        public async Task<byte[]> InferAsync(string text, AudioOutputType outputType)
        {
            // Text goes through a file so that nothing in it is read as an option; espeak-ng's --stdout WAV has no
            // lengths in its header, so it writes a file too.
            var input = Path.GetTempFileName();
            var output = input + ".wav";
            try
            {
                File.WriteAllText(input, text, new System.Text.UTF8Encoding(false));
                await Espeak.RunAsync($"-v {configuration.Model!.Voice} -w \"{output}\" -f \"{input}\"");
                return File.ReadAllBytes(output);
            }
            finally
            {
                File.Delete(input);
                File.Delete(output);
            }
        }
    }

    internal static class Espeak
    {
        public static Task<string> RunAsync(string arguments) => Task.Run(() =>
        {
            var start = new ProcessStartInfo(PiperDownloader.DefaultPiperExecutableLocation, arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            using var process = Process.Start(start)!;
            var output = process.StandardOutput.ReadToEndAsync();
            var error = process.StandardError.ReadToEnd();
            process.WaitForExit();
            if (process.ExitCode != 0)
                throw new InvalidOperationException($"espeak-ng {arguments} failed: {error}");
            return output.Result;
        });
    }
}

namespace PiperSharp.Models
{
    public enum AudioOutputType
    {
        Wav
    }

    public sealed class VoiceModel
    {
        public string Voice { get; private set; } = "";

        public static Task<VoiceModel> LoadModelByKey(string key)
        {
            var lines = File.ReadAllLines(Path.Combine(PiperDownloader.DefaultModelLocation, key, "voice.txt"));
            return Task.FromResult(new VoiceModel { Voice = lines[1] });
        }
    }

    public sealed class PiperConfiguration
    {
        public VoiceModel? Model { get; set; }

        // Accepted for the caller's sake; espeak-ng has no GPU path.
        public bool UseCuda { get; set; }
    }
}
