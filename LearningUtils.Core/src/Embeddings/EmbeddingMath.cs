namespace LearningUtils.Core.Embeddings;

/// <summary>
/// Vector helpers shared by the embedding pipeline and semantic search.
/// Vectors are stored as a packed float32 BLOB in sqlite-vec's
/// native format, so they round-trip straight into vec0 with no conversion.
/// </summary>
public static class EmbeddingMath
{
    // float32[] -> packed BLOB in the machine's native byte order.
    public static byte[] Pack(float[] v)
    {
        if (v.Length == 0) return Array.Empty<byte>();
        var b = new byte[v.Length * sizeof(float)];
        // BlockCopy copies raw bytes, so a BLOB written on a machine with one byte order will not
        // read back correctly on one with the other.
        Buffer.BlockCopy(v, 0, b, 0, b.Length);
        return b;
    }

    // BLOB -> float32[]. Null/empty BLOB means the chunk has no embedding yet.
    public static float[] Unpack(byte[]? b)
    {
        if (b == null || b.Length == 0) return Array.Empty<float>();
        // Trailing bytes beyond a multiple of 4 are not read; for example, a 10-byte BLOB gives 2
        // floats.
        var v = new float[b.Length / sizeof(float)];
        Buffer.BlockCopy(b, 0, v, 0, b.Length);
        return v;
    }

    // Cosine similarity of two equal-length vectors. Zero vectors return 0.
    public static double Cosine(float[] a, float[] b)
    {
        // Mismatched lengths, for example after a model change, score 0 rather than throwing.
        if (a.Length == 0 || b.Length == 0 || a.Length != b.Length) return 0;
        double dot = 0, na = 0, nb = 0;
        for (var i = 0; i < a.Length; i++)
        {
            dot += (double)a[i] * b[i];
            na += (double)a[i] * a[i];
            nb += (double)b[i] * b[i];
        }
        if (na == 0 || nb == 0) return 0;
        return dot / (Math.Sqrt(na) * Math.Sqrt(nb));
    }
}
