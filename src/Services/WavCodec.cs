using System.Buffers.Binary;

namespace Dallenex.Windows.Services;

/// <summary>Lecture des WAV (PCM 8/16/24/32 bits ou flottant 32 bits, tous canaux) ramenés en
/// mono 16 bits à la fréquence voulue ; conversions utilisées par <see cref="SoundService"/>.</summary>
public static class WavCodec
{
    public static short[] ToPcm16(float[] samples)
    {
        var pcm = new short[samples.Length];
        for (int i = 0; i < samples.Length; i++)
            pcm[i] = (short)Math.Round(Math.Clamp(samples[i], -1f, 1f) * short.MaxValue);
        return pcm;
    }

    /// <summary>Rééchantillonnage linéaire ; null si une fréquence est invalide.</summary>
    public static float[]? Resample(float[] samples, int from, int to)
    {
        if (from <= 0 || to <= 0) return null;
        if (from == to || samples.Length == 0) return samples;
        int n = (int)((long)samples.Length * to / from);
        var res = new float[n];
        double pas = (double)from / to;
        for (int i = 0; i < n; i++)
        {
            double pos = i * pas;
            int j = (int)pos;
            float a = samples[Math.Min(j, samples.Length - 1)], b = samples[Math.Min(j + 1, samples.Length - 1)];
            res[i] = (float)(a + (b - a) * (pos - j));
        }
        return res;
    }

    /// <summary>Décode un WAV en mono 16 bits à <paramref name="rate"/> Hz ; null si le fichier
    /// n'est pas un WAV lisible.</summary>
    public static short[]? DecodeWavToCanonical(byte[] data, int rate)
    {
        try
        {
            var d = data.AsSpan();
            if (d.Length < 12 || BinaryPrimitives.ReadUInt32LittleEndian(d) != 0x46464952
                || BinaryPrimitives.ReadUInt32LittleEndian(d[8..]) != 0x45564157) return null;
            int format = 0, canaux = 0, frequence = 0, bits = 0;
            ReadOnlySpan<byte> pcm = default;
            for (int pos = 12; pos + 8 <= d.Length;)
            {
                uint id = BinaryPrimitives.ReadUInt32LittleEndian(d[pos..]);
                int taille = (int)Math.Min(BinaryPrimitives.ReadUInt32LittleEndian(d[(pos + 4)..]), (uint)(d.Length - pos - 8));
                var corps = d.Slice(pos + 8, taille);
                if (id == 0x20746D66 && taille >= 16) // "fmt "
                {
                    format = BinaryPrimitives.ReadUInt16LittleEndian(corps);
                    canaux = BinaryPrimitives.ReadUInt16LittleEndian(corps[2..]);
                    frequence = BinaryPrimitives.ReadInt32LittleEndian(corps[4..]);
                    bits = BinaryPrimitives.ReadUInt16LittleEndian(corps[14..]);
                    if (format == 0xFFFE && taille >= 26) format = BinaryPrimitives.ReadUInt16LittleEndian(corps[24..]);
                }
                else if (id == 0x61746164) pcm = corps; // "data"
                pos += 8 + taille + (taille & 1);
            }
            int octets = bits / 8;
            if (canaux <= 0 || frequence <= 0 || octets <= 0 || pcm.IsEmpty
                || !(format == 1 && octets <= 4 || format == 3 && octets == 4)) return null;
            int trames = pcm.Length / (octets * canaux);
            var mono = new float[trames];
            for (int t = 0; t < trames; t++)
            {
                float somme = 0;
                for (int c = 0; c < canaux; c++)
                {
                    var s = pcm.Slice((t * canaux + c) * octets, octets);
                    somme += format == 3 ? BinaryPrimitives.ReadSingleLittleEndian(s) : octets switch
                    {
                        1 => (s[0] - 128) / 128f,
                        2 => BinaryPrimitives.ReadInt16LittleEndian(s) / 32768f,
                        3 => ((s[2] << 24 | s[1] << 16 | s[0] << 8) >> 8) / 8388608f,
                        _ => BinaryPrimitives.ReadInt32LittleEndian(s) / 2147483648f,
                    };
                }
                mono[t] = somme / canaux;
            }
            return Resample(mono, frequence, rate) is { } r ? ToPcm16(r) : null;
        }
        catch { return null; }
    }
}
