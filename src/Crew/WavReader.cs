/*
 * Turns the bytes of a RIFF WAV file into an AudioClip by walking its chunks for "fmt " and "data"
 * and scaling each 16-bit sample by 1/32768. It returns null for files that are not 16-bit or are
 * malformed.
 */
using System;
using System.Text;
using UnityEngine;

namespace Enterprise.Crew
{
    /// 16-bit PCM WAV to an AudioClip.
    public static class WavReader
    {
        public static AudioClip ToClip(byte[] wav, string name)
        {
            // 44 bytes is the smallest usual WAV header.
            if (wav == null || wav.Length < 44) return null;
            if (Encoding.ASCII.GetString(wav, 0, 4) != "RIFF") return null;

            // Chunks start after the 12-byte RIFF header.
            int pos = 12;
            int channels = 1, rate = 22050, bits = 16, dataOffset = -1, dataLen = 0;
            while (pos + 8 <= wav.Length)
            {
                var id = Encoding.ASCII.GetString(wav, pos, 4);
                int size = BitConverter.ToInt32(wav, pos + 4);
                if (id == "fmt ")
                {
                    // Offsets fall within the fmt body at pos+8: channels at +2, rate at +4, bits
                    // at +14.
                    channels = BitConverter.ToInt16(wav, pos + 10);
                    rate = BitConverter.ToInt32(wav, pos + 12);
                    bits = BitConverter.ToInt16(wav, pos + 22);
                }
                else if (id == "data")
                {
                    dataOffset = pos + 8;
                    int avail = wav.Length - dataOffset;
                    // A zero, negative or oversized size falls back to the bytes actually present.
                    dataLen = size <= 0 || size > avail ? avail : size;
                    break;
                }
                if (size < 0) break;
                // Odd-sized chunks carry one pad byte.
                pos += 8 + size + (size & 1);
            }

            if (dataOffset < 0 || bits != 16 || channels < 1 || dataLen < 2) return null;

            int samples = dataLen / 2;
            var data = new float[samples];
            for (int i = 0; i < samples; i++)
                data[i] = BitConverter.ToInt16(wav, dataOffset + i * 2) / 32768f;

            // Length is in frames, so samples/channels; the interleaved data is passed as is.
            var clip = AudioClip.Create(name, samples / channels, channels, rate, false);
            clip.SetData(data, 0);
            return clip;
        }
    }
}
