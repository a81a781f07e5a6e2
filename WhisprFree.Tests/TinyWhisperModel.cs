/*
 * Writes a GGML whisper model byte by byte: a header of hyperparameters, a zero filter table, a
 * vocabulary generated from token indices, then every encoder and decoder tensor as a header plus
 * zero-filled data. Only two values are nonzero: the first decoder layer-norm bias and one entry
 * of the chosen token's embedding row. TokenText writes the vocabulary, and tests also call it to
 * predict the decoded text.
 */
using System.Text;

namespace WhisprFree.Tests;

/// <summary>
/// Writes a minimal whisper.cpp GGML model (tiny layout, 64-wide, all weights zero) that
/// Whisper.net loads and runs in well under a second per call. Biasing the decoder towards one
/// token makes greedy decoding emit that token's text, so a test can see what Whisper decoded.
/// </summary>
internal static class TinyWhisperModel
{
    private const int Width = 64;
    private const int Vocabulary = 51865;

    /// <summary>
    /// Token i's text is " w" followed by i, so 1000 becomes " w1000"; token 220 is a single space.
    /// </summary>
    public static string TokenText(int token) => token == 220 ? " " : " w" + token;

    public static string Write(string folder, int sayToken)
    {
        var path = Path.Combine(folder, "ggml-tiny.bin");
        using var w = new BinaryWriter(File.Create(path));
        w.Write(0x67676d6c);
        // Several header values recur in tensor shapes below: 1500 and 448 as the encoder and
        // decoder positional-embedding lengths, and 80 as conv1's input channels.
        foreach (var v in new[] { Vocabulary, 1500, Width, 1, 4, 448, Width, 1, 1, 80, 1 }) w.Write(v);
        w.Write(80);
        w.Write(201);
        // The 80 by 201 table is all zeros, written as 4-byte floats.
        w.Write(new byte[80 * 201 * 4]);
        w.Write(Vocabulary);
        for (var i = 0; i < Vocabulary; i++)
        {
            var bytes = Encoding.UTF8.GetBytes(TokenText(i));
            // Each token is written as a length prefix followed by its UTF-8 bytes.
            w.Write(bytes.Length);
            w.Write(bytes);
        }

        const int s = Width;
        void Tensor(string name, bool f16, params int[] dims)
        {
            // Data size is the product of the dims times 2 bytes for half precision or 4 for
            // float, e.g. 64 by 64 in half is 8,192 bytes.
            var data = new byte[dims.Aggregate(1, (a, d) => a * d) * (f16 ? 2 : 4)];
            // Only the first float of decoder.ln.bias becomes 20; the rest stays zero.
            if (name == "decoder.ln.bias") BitConverter.GetBytes(20f).CopyTo(data, 0);
            // Each token's row is 64 half values, or 128 bytes, so token 1000's first entry starts
            // at byte 128,000; only that entry becomes 1.
            if (name == "decoder.token_embedding.weight") BitConverter.GetBytes((Half)1f).CopyTo(data, sayToken * s * 2);
            var nameBytes = Encoding.UTF8.GetBytes(name);
            // The tensor header is the dim count, name length, type flag (1 for half), each dim,
            // then the name, followed by the data.
            w.Write(dims.Length);
            w.Write(nameBytes.Length);
            w.Write(f16 ? 1 : 0);
            foreach (var d in dims) w.Write(d);
            w.Write(nameBytes);
            w.Write(data);
        }

        void Block(string prefix, bool cross)
        {
            // Decoder blocks add a cross_attn set with the same tensors as attn. Neither set gets
            // a key bias.
            foreach (var part in cross ? new[] { "attn", "cross_attn" } : new[] { "attn" })
            {
                Tensor($"{prefix}{part}_ln.weight", false, s);
                Tensor($"{prefix}{part}_ln.bias", false, s);
                Tensor($"{prefix}{part}.query.weight", true, s, s);
                Tensor($"{prefix}{part}.query.bias", false, s);
                Tensor($"{prefix}{part}.key.weight", true, s, s);
                Tensor($"{prefix}{part}.value.weight", true, s, s);
                Tensor($"{prefix}{part}.value.bias", false, s);
                Tensor($"{prefix}{part}.out.weight", true, s, s);
                Tensor($"{prefix}{part}.out.bias", false, s);
            }
            Tensor(prefix + "mlp_ln.weight", false, s);
            Tensor(prefix + "mlp_ln.bias", false, s);
            // The MLP widens to 4 × 64 = 256 and back to 64.
            Tensor(prefix + "mlp.0.weight", true, s, 4 * s);
            Tensor(prefix + "mlp.0.bias", false, 4 * s);
            Tensor(prefix + "mlp.2.weight", true, 4 * s, s);
            Tensor(prefix + "mlp.2.bias", false, s);
        }

        Tensor("encoder.positional_embedding", false, s, 1500);
        Tensor("encoder.conv1.weight", true, 3, 80, s);
        Tensor("encoder.conv1.bias", false, 1, s);
        Tensor("encoder.conv2.weight", true, 3, s, s);
        Tensor("encoder.conv2.bias", false, 1, s);
        Tensor("encoder.ln_post.weight", false, s);
        Tensor("encoder.ln_post.bias", false, s);
        // The encoder gets four self-attention blocks; the single decoder block below also has
        // cross attention.
        for (var i = 0; i < 4; i++) Block($"encoder.blocks.{i}.", cross: false);
        Tensor("decoder.positional_embedding", false, s, 448);
        Tensor("decoder.token_embedding.weight", true, s, Vocabulary);
        Tensor("decoder.ln.weight", false, s);
        Tensor("decoder.ln.bias", false, s);
        Block("decoder.blocks.0.", cross: true);
        return path;
    }
}
