// Stand-in for the Whisper model download, which can't be reached here: writes a small ggml Whisper model with
// seeded random weights (by default ggml-large-v3-turbo.bin in the working folder). whisper.cpp loads and runs it;
// the words it gives are arbitrary.
using System.Text;

namespace WhisperModel;

public static class Program
{
    private const int Vocabulary = 51865, AudioContext = 1500, TextContext = 448, State = 16, Layers = 4, Mels = 80;

    public static void Main(string[] args)
    {
        var path = args.Length > 0 ? args[0] : "ggml-large-v3-turbo.bin";
        var random = new Random(1);
        using var output = new BinaryWriter(File.Create(path));

        output.Write(0x67676d6c);
        foreach (var value in new[] { Vocabulary, AudioContext, State, 2, Layers, TextContext, State, 2, Layers, Mels, 1 })
            output.Write(value);

        // Triangular filters spaced evenly on the mel scale over the 201 bins of a 400-point FFT at 16 kHz.
        output.Write(Mels);
        output.Write(201);
        static double Mel(double hertz) => 2595 * Math.Log10(1 + hertz / 700);
        for (var m = 0; m < Mels; m++)
        for (var bin = 0; bin < 201; bin++)
        {
            var position = Mel(bin * 40.0) / Mel(8000) * (Mels + 1) - m;
            output.Write((float)Math.Max(0, 1 - Math.Abs(position - 1)));
        }

        // A plain space must be a token: whisper.cpp looks it up while decoding.
        output.Write(50257);
        for (var token = 0; token < 50257; token++)
        {
            var word = new StringBuilder(token % 2 == 0 ? " " : "");
            for (var n = token; n > 0; n /= 75)
                word.Append("bcdghklmnprstvx"[n % 15]).Append("aeiou"[n / 15 % 5]);
            var bytes = Encoding.UTF8.GetBytes(word.ToString());
            output.Write(bytes.Length);
            output.Write(bytes);
        }

        Tensor(output, random, "encoder.positional_embedding", State, AudioContext);
        Tensor(output, random, "encoder.conv1.weight", 3, Mels, State);
        Tensor(output, random, "encoder.conv1.bias", 1, State);
        Tensor(output, random, "encoder.conv2.weight", 3, State, State);
        Tensor(output, random, "encoder.conv2.bias", 1, State);
        Tensor(output, random, "encoder.ln_post.weight", State);
        Tensor(output, random, "encoder.ln_post.bias", State);
        for (var layer = 0; layer < Layers; layer++)
            Block(output, random, $"encoder.blocks.{layer}.", "attn");

        Tensor(output, random, "decoder.positional_embedding", State, TextContext);
        Tensor(output, random, "decoder.token_embedding.weight", State, Vocabulary);
        Tensor(output, random, "decoder.ln.weight", State);
        Tensor(output, random, "decoder.ln.bias", State);
        for (var layer = 0; layer < Layers; layer++)
            Block(output, random, $"decoder.blocks.{layer}.", "attn", "cross_attn");
    }

    private static void Block(BinaryWriter output, Random random, string prefix, params string[] attentions)
    {
        Tensor(output, random, prefix + "mlp_ln.weight", State);
        Tensor(output, random, prefix + "mlp_ln.bias", State);
        Tensor(output, random, prefix + "mlp.0.weight", State, 4 * State);
        Tensor(output, random, prefix + "mlp.0.bias", 4 * State);
        Tensor(output, random, prefix + "mlp.2.weight", 4 * State, State);
        Tensor(output, random, prefix + "mlp.2.bias", State);
        foreach (var attention in attentions)
        {
            Tensor(output, random, prefix + attention + "_ln.weight", State);
            Tensor(output, random, prefix + attention + "_ln.bias", State);
            foreach (var part in new[] { "query", "key", "value", "out" })
            {
                Tensor(output, random, $"{prefix}{attention}.{part}.weight", State, State);
                if (part != "key") Tensor(output, random, $"{prefix}{attention}.{part}.bias", State);
            }
        }
    }

    // Sizes are in ggml order, innermost first. Weights with two or three sizes are f16; biases, layer norms and the
    // positional embeddings are f32. Values are Gaussian around 0 with a spread of 0.5.
    private static void Tensor(BinaryWriter output, Random random, string name, params int[] sizes)
    {
        var half = sizes.Length > 1 && !name.EndsWith(".bias") && !name.Contains("positional");
        var bytes = Encoding.UTF8.GetBytes(name);
        output.Write(sizes.Length);
        output.Write(bytes.Length);
        output.Write(half ? 1 : 0);
        foreach (var size in sizes) output.Write(size);
        output.Write(bytes);

        for (var count = sizes.Aggregate(1L, (all, size) => all * size); count > 0; count--)
        {
            var value = (float)(0.5 * Math.Sqrt(-2 * Math.Log(1 - random.NextDouble())) *
                                Math.Cos(2 * Math.PI * random.NextDouble()));
            if (half) output.Write(Half(value));
            else output.Write(value);
        }
    }

    // IEEE 754 half precision, truncated; values too small for a normal half become zero.
    private static ushort Half(float value)
    {
        var bits = BitConverter.ToInt32(BitConverter.GetBytes(value), 0);
        var sign = (bits >> 16) & 0x8000;
        var exponent = ((bits >> 23) & 0xff) - 127 + 15;
        if (exponent <= 0) return (ushort)sign;
        if (exponent >= 31) return (ushort)(sign | 0x7bff);
        return (ushort)(sign | (exponent << 10) | ((bits >> 13) & 0x3ff));
    }
}
