/*
 * Turns a WAV file into a short voice signature vector. Extract reads the file's RIFF chunks,
 * decodes the samples to mono doubles, keeps only the first maxSeconds, and splits them into
 * back-to-back frames. Each frame adds log Goertzel power at fixed band frequencies below Nyquist,
 * plus RMS loudness and zero-crossing rate. These per-frame values are averaged, then
 * NormalizeInPlace centers the vector and scales it to unit length. A file that is not RIFF/WAVE,
 * lacks a fmt or data chunk, or is too short returns null.
 */
using System;
using System.IO;
using System.Linq;

namespace LiveCoachAI.Windows;

internal static class VoiceFeatureExtractor
{
    public static VoiceFeatureVector? Extract(string wavPath, int maxSeconds)
    {
        var wav = ReadWav(wavPath);
        if (wav.Samples.Length == 0 || wav.SampleRate <= 0)
        {
            return null;
        }

        // maxSeconds is raised to at least 1. For example, 16000 Hz with maxSeconds 0 keeps at
        // most 16000 samples.
        var limit = Math.Min(wav.Samples.Length, wav.SampleRate * Math.Max(1, maxSeconds));
        // The array is copied only when trimming is needed. Otherwise the decoded array is used as
        // is.
        var samples = wav.Samples.Length == limit ? wav.Samples : wav.Samples.Take(limit).ToArray();
        var shape = BuildSpectralShape(samples, wav.SampleRate);
        if (shape is null)
        {
            return null;
        }

        return new VoiceFeatureVector(shape, wav.SampleRate, samples.Length);
    }

    /// <summary>
    /// Subtracts the mean, then divides by the L2 norm. For example, [1, 3] becomes [-1, 1], and
    /// dividing by √2 gives about [-0.707, 0.707]. The vector is changed in place; Extract and
    /// BuildSpectralShape use it on accum.
    /// </summary>
    public static void NormalizeInPlace(double[] vector)
    {
        if (vector.Length == 0)
        {
            return;
        }

        var average = vector.Average();
        var norm = 0d;
        for (var i = 0; i < vector.Length; i++)
        {
            vector[i] -= average;
            norm += vector[i] * vector[i];
        }

        norm = Math.Sqrt(norm);
        // A constant vector has a norm of about zero after centering. It is left at all zeros
        // rather than divided.
        if (norm <= 0.000000001)
        {
            return;
        }

        for (var i = 0; i < vector.Length; i++)
        {
            vector[i] /= norm;
        }
    }

    private static double[]? BuildSpectralShape(double[] samples, int sampleRate)
    {
        // At 16 kHz, a 1024-sample window is 64 ms. Lower rates use 512 samples, which keeps
        // frames short in time.
        var windowSize = sampleRate >= 16_000 ? 1024 : 512;
        if (samples.Length < windowSize)
        {
            return null;
        }

        // The hop equals the window, so frames do not overlap. Trailing samples that do not fill a
        // whole window are ignored.
        var hop = windowSize;
        // Bands within 120 Hz of Nyquist are dropped. At 8000 Hz the cutoff is 3880 Hz, which
        // keeps 11 bands up to 3400. At 16000 Hz all 13 bands remain.
        var frequencies = new[] { 120d, 180d, 260d, 360d, 500d, 700d, 950d, 1_300d, 1_800d, 2_500d, 3_400d, 4_600d, 6_200d }
            .Where(freq => freq < sampleRate / 2d - 120d)
            .ToArray();
        if (frequencies.Length == 0)
        {
            return null;
        }

        // There is one slot per band. The last two slots hold log RMS and zero-crossing rate, so
        // the vector length depends on the sample rate.
        var accum = new double[frequencies.Length + 2];
        var frames = 0;
        var rmsTotal = 0d;
        var zcrTotal = 0d;
        for (var offset = 0; offset + windowSize <= samples.Length; offset += hop)
        {
            frames++;
            rmsTotal += FrameRms(samples, offset, windowSize);
            zcrTotal += ZeroCrossingRate(samples, offset, windowSize);
            for (var i = 0; i < frequencies.Length; i++)
            {
                var power = GoertzelPower(samples, offset, windowSize, sampleRate, frequencies[i]);
                // The small offset keeps Math.Log finite when a band has zero power, for example
                // in silence.
                accum[i] += Math.Log(power + 0.000000001);
            }
        }

        if (frames == 0)
        {
            return null;
        }

        for (var i = 0; i < frequencies.Length; i++)
        {
            accum[i] /= frames;
        }
        accum[^2] = Math.Log(rmsTotal / frames + 0.000000001);
        accum[^1] = zcrTotal / frames;
        NormalizeInPlace(accum);
        return accum;
    }

    /// <summary>
    /// Computes the squared magnitude at one frequency with the Goertzel recurrence. This avoids a
    /// full FFT over the frame.
    /// </summary>
    private static double GoertzelPower(double[] samples, int offset, int length, int sampleRate, double frequency)
    {
        var omega = 2 * Math.PI * frequency / sampleRate;
        var coeff = 2 * Math.Cos(omega);
        var s0 = 0d;
        var s1 = 0d;
        var s2 = 0d;
        for (var i = 0; i < length; i++)
        {
            // Hamming weights are applied per sample before the recurrence to reduce leakage from
            // neighboring frequencies. The divisor length - 1 assumes a window of at least 2
            // samples, which the 512 and 1024 sizes meet.
            var window = 0.54 - 0.46 * Math.Cos(2 * Math.PI * i / (length - 1));
            s0 = samples[offset + i] * window + coeff * s1 - s2;
            s2 = s1;
            s1 = s0;
        }

        // Standard Goertzel power, taken from the last two filter states.
        return s1 * s1 + s2 * s2 - coeff * s1 * s2;
    }

    private static double FrameRms(double[] samples, int offset, int length)
    {
        var sum = 0d;
        for (var i = 0; i < length; i++)
        {
            var value = samples[offset + i];
            sum += value * value;
        }

        return Math.Sqrt(sum / length);
    }

    private static double ZeroCrossingRate(double[] samples, int offset, int length)
    {
        var crossings = 0;
        var previous = samples[offset];
        for (var i = 1; i < length; i++)
        {
            var current = samples[offset + i];
            // Zero counts as positive, so a sample going from 0 to a negative value is a crossing.
            if ((previous >= 0 && current < 0) || (previous < 0 && current >= 0))
            {
                crossings++;
            }
            previous = current;
        }

        // Returns crossings per sample pair, a value in [0, 1].
        return crossings / (double)Math.Max(1, length - 1);
    }

    private static WavSamples ReadWav(string path)
    {
        using var stream = File.OpenRead(path);
        using var reader = new BinaryReader(stream);
        if (new string(reader.ReadChars(4)) != "RIFF")
        {
            return new WavSamples(Array.Empty<double>(), 0);
        }
        // Skips the RIFF size. The loop below relies on the stream length instead.
        reader.ReadInt32();
        if (new string(reader.ReadChars(4)) != "WAVE")
        {
            return new WavSamples(Array.Empty<double>(), 0);
        }

        short audioFormat = 0, channels = 0, bitsPerSample = 0;
        var sampleRate = 0;
        var data = Array.Empty<byte>();
        while (stream.Position + 8 <= stream.Length)
        {
            var chunkId = new string(reader.ReadChars(4));
            var chunkSize = reader.ReadInt32();
            // RIFF chunks are padded to an even size, so an odd chunk is followed by one pad byte.
            // next is computed before the chunk body is read, so the position can be reset however
            // much was read.
            var next = stream.Position + chunkSize + (chunkSize % 2);
            if (chunkId == "fmt ")
            {
                audioFormat = reader.ReadInt16();
                channels = reader.ReadInt16();
                sampleRate = reader.ReadInt32();
                // Skips the byte rate and block align fields.
                reader.ReadInt32();
                reader.ReadInt16();
                bitsPerSample = reader.ReadInt16();
                // The extensible tag (0xFFFE) carries the real format in the first two bytes of
                // its sub-format GUID, after cbSize, valid bits and the channel mask.
                if (audioFormat == unchecked((short)0xFFFE) && chunkSize >= 26)
                {
                    reader.ReadBytes(8);
                    audioFormat = reader.ReadInt16();
                }
            }
            else if (chunkId == "data")
            {
                // If there are several data chunks, the last one wins.
                data = reader.ReadBytes(chunkSize);
            }
            // Clamping keeps a chunk whose declared size runs past the end of the file from moving
            // the position beyond the stream.
            stream.Position = Math.Min(next, stream.Length);
        }

        if (channels <= 0 || sampleRate <= 0 || data.Length == 0)
        {
            return new WavSamples(Array.Empty<double>(), 0);
        }

        return new WavSamples(DecodeSamples(data, audioFormat, channels, bitsPerSample), sampleRate);
    }

    private static double[] DecodeSamples(byte[] data, short audioFormat, short channels, short bitsPerSample)
    {
        // Channels are averaged into a single mono sample per frame.
        var bytesPerSample = Math.Max(1, bitsPerSample / 8);
        var frameSize = bytesPerSample * channels;
        if (frameSize <= 0)
        {
            return Array.Empty<double>();
        }

        var frames = data.Length / frameSize;
        var output = new double[frames];
        for (var frame = 0; frame < frames; frame++)
        {
            double sum = 0;
            for (var channel = 0; channel < channels; channel++)
            {
                var offset = frame * frameSize + channel * bytesPerSample;
                sum += DecodeSample(data, offset, audioFormat, bitsPerSample);
            }
            output[frame] = sum / channels;
        }

        return output;
    }

    private static double DecodeSample(byte[] data, int offset, short audioFormat, short bitsPerSample)
    {
        // IEEE float data (format 3) is clamped to [-1, 1].
        if (audioFormat == 3 && bitsPerSample == 32 && offset + 4 <= data.Length)
        {
            return Math.Clamp(BitConverter.ToSingle(data, offset), -1f, 1f);
        }

        // Integer samples are scaled by 2^(bits-1), so full scale maps to about ±1. Bit depths
        // other than 16, 24 and 32 yield 0.
        return bitsPerSample switch
        {
            16 when offset + 2 <= data.Length => BitConverter.ToInt16(data, offset) / 32_768d,
            24 when offset + 3 <= data.Length => Decode24Bit(data, offset) / 8_388_608d,
            32 when offset + 4 <= data.Length => BitConverter.ToInt32(data, offset) / 2_147_483_648d,
            _ => 0
        };
    }

    private static int Decode24Bit(byte[] data, int offset)
    {
        var value = data[offset] | (data[offset + 1] << 8) | (data[offset + 2] << 16);
        // Sign-extends the 24-bit value. For example, bytes FF FF FF give 0x00FFFFFF, which
        // becomes -1.
        if ((value & 0x00800000) != 0)
        {
            value |= unchecked((int)0xFF000000);
        }
        return value;
    }

    private sealed record WavSamples(double[] Samples, int SampleRate);
}

/// <summary>
/// Zero-mean, unit-length voice shape: one value per frequency band, then loudness and zero-crossing rate.
/// </summary>
internal sealed record VoiceFeatureVector(double[] Values, int SampleRate, int SampleCount);
