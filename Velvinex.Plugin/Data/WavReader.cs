/*
 * Reads a RIFF/WAVE file chunk by chunk. The fmt chunk supplies the channel count, sample rate and
 * bit depth, and every other chunk before data is skipped by its size. The data chunk's bytes are
 * then turned into floats between -1 and 1 and loaded into a non-streamed AudioClip.
 */
using System;
using System.IO;
using System.Text;
using UnityEngine;

namespace Velvinex.Plugin.Data;

/// <summary>
/// Reads a PCM WAV file (8, 16, 24 or 32 bits a sample) into an AudioClip named after the file.
/// </summary>
public sealed class WavReader
{
    private const short PcmFormat = 1;

    public AudioClip Read(string path)
    {
        using BinaryReader reader = new BinaryReader(File.OpenRead(path));
        if (Tag(reader) != "RIFF") throw new InvalidDataException($"{path} is not a RIFF file");
        // This is the RIFF size field, which goes unused because the chunks are walked one by one.
        reader.ReadInt32();
        if (Tag(reader) != "WAVE") throw new InvalidDataException($"{path} is not a WAVE file");

        int channels = 0, frequency = 0, bits = 0;
        while (true)
        {
            // A file that ends before its data chunk makes ReadInt32 throw.
            string chunk = Tag(reader);
            int size = reader.ReadInt32();
            if (chunk == "fmt ")
            {
                if (reader.ReadInt16() != PcmFormat) throw new InvalidDataException($"{path} is not PCM");
                channels = reader.ReadInt16();
                frequency = reader.ReadInt32();
                // Skips the 4-byte byte rate and the 2-byte block align to reach bits per sample.
                reader.ReadBytes(6);
                bits = reader.ReadInt16();
                // Plain PCM has a 16-byte fmt chunk, so this skips only extension bytes; a size of
                // 18 skips 2.
                reader.ReadBytes(size - 16);
            }
            else if (chunk == "data")
            {
                return Clip(Path.GetFileNameWithoutExtension(path), reader.ReadBytes(size), channels, frequency, bits);
            }
            else
            {
                reader.ReadBytes(size);
            }

            // Chunks are padded to an even size.
            if ((size & 1) == 1) reader.ReadByte();
        }
    }

    private static string Tag(BinaryReader reader) => Encoding.ASCII.GetString(reader.ReadBytes(4));

    private static AudioClip Clip(string name, byte[] data, int channels, int frequency, int bits)
    {
        // At 16 bits the width is 2, so a 4000-byte data chunk gives 2000 samples.
        int width = bits / 8;
        float[] samples = new float[data.Length / width];
        for (int i = 0; i < samples.Length; i++)
        {
            int at = i * width;
            // For 24 bits, the three bytes fill the top of an int and the arithmetic shift by 8
            // sign-extends them.
            samples[i] = width switch
            {
                // 8-bit samples are unsigned around 128; the wider ones are signed little-endian.
                1 => (data[at] - 128) / 128f,
                2 => BitConverter.ToInt16(data, at) / 32768f,
                3 => ((data[at] << 8 | data[at + 1] << 16 | data[at + 2] << 24) >> 8) / 8388608f,
                _ => BitConverter.ToInt32(data, at) / 2147483648f
            };
        }

        // Samples are interleaved, so the length is in frames: 2000 stereo samples make 1000
        // frames.
        AudioClip clip = AudioClip.Create(name, samples.Length / channels, channels, frequency, false);
        clip.SetData(samples, 0);
        return clip;
    }
}
