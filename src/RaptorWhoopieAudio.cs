/*
 * Builds and caches the Whoopie Cushion AudioClips from embedded WAV resources. GetClips loads one
 * clip per RaptorWhoopieRules.Sounds on the first call and returns the same array afterwards. Load
 * walks the RIFF container chunk by chunk, requires mono 16-bit PCM, converts the samples to
 * floats and creates the clip. A missing resource or a bad header throws InvalidDataException.
 */
using System.IO;
using System.Text;
using UnityEngine;

namespace LethalRaptor
{
    internal static class RaptorWhoopieAudio
    {
        private static AudioClip[] _clips;

        internal static AudioClip[] GetClips()
        {
            // Cached after the first complete load; if a load throws, _clips stays null and the
            // next call starts again.
            if (_clips != null) return _clips;
            AudioClip[] loaded = new AudioClip[RaptorWhoopieRules.Sounds];
            for (int i = 0; i < loaded.Length; i++)
                loaded[i] = Load("LethalRaptor.Whoopie.fart" + (i + 1) + ".wav", i + 1);
            _clips = loaded;
            return loaded;
        }

        private static AudioClip Load(string resourceName, int number)
        {
            using (Stream stream = typeof(RaptorWhoopieAudio).Assembly.GetManifestResourceStream(resourceName) ??
                throw new InvalidDataException("Missing Whoopie Cushion clip: " + resourceName))
            using (BinaryReader reader = new BinaryReader(stream, Encoding.ASCII, false))
            {
                if (Encoding.ASCII.GetString(reader.ReadBytes(4)) != "RIFF")
                    throw new InvalidDataException("Invalid Whoopie Cushion RIFF: " + number);
                // The RIFF size field is skipped; chunk walking relies on the real stream length
                // instead.
                reader.ReadUInt32();
                if (Encoding.ASCII.GetString(reader.ReadBytes(4)) != "WAVE")
                    throw new InvalidDataException("Invalid Whoopie Cushion WAVE: " + number);
                ushort format = 0, channels = 0, bits = 0;
                int sampleRate = 0;
                byte[] pcm = null;
                while (reader.BaseStream.Position + 8 <= reader.BaseStream.Length)
                {
                    string chunk = Encoding.ASCII.GetString(reader.ReadBytes(4));
                    int size = checked((int)reader.ReadUInt32());
                    // Chunks are padded to an even length, so a 7-byte chunk advances 8 bytes. A
                    // size whose next offset passes the end of the stream is treated as truncated.
                    long next = reader.BaseStream.Position + size + (size & 1);
                    if (next > reader.BaseStream.Length || size < 0)
                        throw new InvalidDataException("Truncated Whoopie Cushion clip: " + number);
                    if (chunk == "fmt " && size >= 16)
                    {
                        format = reader.ReadUInt16(); channels = reader.ReadUInt16(); sampleRate = reader.ReadInt32();
                        // Skips byte rate and block align; any fmt bytes beyond 16 are skipped by
                        // the jump to next.
                        reader.ReadUInt32(); reader.ReadUInt16(); bits = reader.ReadUInt16();
                    }
                    else if (chunk == "data") pcm = reader.ReadBytes(size);
                    reader.BaseStream.Position = next;
                }
                // Accepts only PCM format 1, one channel, 16 bits, a rate of 8 to 96 kHz, and a
                // non-empty data chunk of even length.
                if (format != 1 || channels != 1 || bits != 16 || sampleRate < 8000 || sampleRate > 96000 ||
                    pcm == null || pcm.Length == 0 || (pcm.Length & 1) != 0)
                    throw new InvalidDataException("Whoopie Cushion sound is not mono PCM16: " + number);
                float[] samples = new float[pcm.Length / 2];
                for (int i = 0; i < samples.Length; i++)
                    samples[i] = unchecked((short)(pcm[i * 2] | (pcm[i * 2 + 1] << 8))) / 32768f;
                AudioClip clip = AudioClip.Create("Raptor_Whoopie_Fart_" + number, samples.Length, 1, sampleRate, false);
                if (!clip.SetData(samples, 0))
                    throw new InvalidDataException("AudioClip.SetData failed for fart" + number);
                return clip;
            }
        }
    }
}
