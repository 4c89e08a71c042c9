/*
 * Turns mono 16-bit PCM WAV files on disk into Unity AudioClips. Each loader fixes a clip name and
 * an optional gain and hands off to one parser, which walks the RIFF chunks, keeps the format
 * fields and the sample bytes, rejects anything but mono PCM16, and converts the samples to floats
 * scaled by the gain and clamped to [-1, 1]. Files that fail the format checks throw
 * InvalidDataException rather than returning null, so callers must be ready to catch it.
 */
using System.IO;
using System.Text;
using UnityEngine;

namespace LethalRaptor
{
    internal static class RaptorAudio
    {
        internal static AudioClip LoadWarning(string path) => LoadMonoPcm16(path, "Raptor_Tongue_Warning_Chirp");
        internal static AudioClip LoadPlayerGulp(string path) => LoadMonoPcm16(path, "Raptor_Player_Gulp");
        internal static AudioClip LoadRageRoar(string path) => LoadMonoPcm16(path, "Raptor_Rage_Roar");
        internal static AudioClip LoadRagePursuit(string path) => LoadMonoPcm16(path, "Raptor_Rage_Pursuit", 2f);
        internal static AudioClip LoadItemSwallow(string path) => LoadMonoPcm16(path, "Raptor_Swallow_Item");
        internal static AudioClip LoadBadItemSwallow(string path) => LoadMonoPcm16(path, "Raptor_Swallow_Item_Bad");
        /// <summary>
        /// The index becomes a two-digit suffix (1 gives Raptor_Idle_01), and only index 1 is
        /// played at double gain.
        /// </summary>
        internal static AudioClip LoadIdle(string path, int index) => LoadMonoPcm16(path, string.Format("Raptor_Idle_{0:00}", index), index == 1 ? 2f : 1f);
        internal static AudioClip LoadJetpackIntro(string path) => LoadMonoPcm16(path, "raptor_jetpack_scream_new", 3f);
        internal static AudioClip LoadJetpackLoop(string path) => LoadMonoPcm16(path, "raptor_jetpack_scream_new_repeat", 3f);
        internal static AudioClip LoadJetpackFlameIntro(string path) => LoadMonoPcm16(path, "Raptor_Jetpack_Flame_Intro");
        internal static AudioClip LoadJetpackFlameLoop(string path) => LoadMonoPcm16(path, "Raptor_Jetpack_Flame_Loop");
        internal static AudioClip LoadRegurgitate(string path) => LoadMonoPcm16(path, "Raptor_Regurgitate", 2f);
        internal static AudioClip LoadSwipeRoar(string path) => LoadMonoPcm16(path, "Raptor_Swipe_Roar", 2f);
        internal static AudioClip LoadDeath(string path) => LoadMonoPcm16(path, "Raptor_Death", 2f);
        internal static AudioClip LoadSwipeOne(string path) => LoadMonoPcm16(path, "Raptor_Swipe_1");
        internal static AudioClip LoadSwipeTwo(string path) => LoadMonoPcm16(path, "Raptor_Swipe_2");
        internal static AudioClip LoadTruckStomach(string path) => LoadMonoPcm16(path, "Raptor_Stomach_Truck");
        internal static AudioClip LoadSugarOne(string path) => LoadMonoPcm16(path, "Raptor_Sugar_1");
        internal static AudioClip LoadSugarTwo(string path) => LoadMonoPcm16(path, "Raptor_Sugar_2");
        internal static AudioClip LoadTongueAttack(string path) => LoadMonoPcm16(path, "Raptor_Tongue_Attack");
        internal static AudioClip LoadTzpHeartbeat(string path) => LoadMonoPcm16(path, "Raptor_TZP_Heartbeat", 3f);
        internal static AudioClip LoadStomachSquish(string path) => LoadMonoPcm16(path, "Raptor_Stomach_Squish", 2f);
        internal static AudioClip LoadStomachSounds(string path) => LoadMonoPcm16(path, "Raptor_Stomach_Sounds");

        /// <summary>
        /// Gain multiplies each sample before clamping, so values above 1 boost quiet clips but
        /// flatten peaks: with gain 2 a sample of 20000 gives 1.22, stored as 1.0.
        /// </summary>
        private static AudioClip LoadMonoPcm16(string path, string clipName, float gain = 1f)
        {
            using (var stream = File.OpenRead(path))
            using (var reader = new BinaryReader(stream))
            {
                if (Encoding.ASCII.GetString(reader.ReadBytes(4)) != "RIFF") { throw new InvalidDataException(clipName + " audio is not RIFF."); }
                // The RIFF size field is skipped; the chunk loop below relies on the real stream
                // length instead.
                reader.ReadUInt32();
                if (Encoding.ASCII.GetString(reader.ReadBytes(4)) != "WAVE") { throw new InvalidDataException(clipName + " audio is not WAVE."); }
                ushort format = 0, channels = 0, bits = 0;
                int rate = 0;
                byte[] data = null;
                // Each chunk has an 8-byte header, so the loop stops once fewer than 8 bytes
                // remain; a later chunk with the same id overwrites earlier values.
                while (reader.BaseStream.Position + 8 <= reader.BaseStream.Length)
                {
                    string id = Encoding.ASCII.GetString(reader.ReadBytes(4));
                    int size = checked((int)reader.ReadUInt32());
                    // Chunks are padded to even length, so a 17-byte chunk advances 18 bytes.
                    long next = reader.BaseStream.Position + size + (size & 1);
                    if (size < 0 || next > reader.BaseStream.Length) { throw new InvalidDataException("Truncated WAV chunk."); }
                    // Only the first 16 bytes of fmt are read; byte rate and block align are
                    // skipped, and any extension bytes are passed over by the seek to next.
                    if (id == "fmt " && size >= 16)
                    {
                        format = reader.ReadUInt16();
                        channels = reader.ReadUInt16();
                        rate = reader.ReadInt32();
                        reader.ReadUInt32();
                        reader.ReadUInt16();
                        bits = reader.ReadUInt16();
                    }
                    else if (id == "data")
                    {
                        data = reader.ReadBytes(size);
                    }
                    reader.BaseStream.Position = next;
                }
                // An odd data length would leave half a sample, so it is rejected along with every
                // non-mono, non-16-bit or non-PCM format.
                if (format != 1 || channels != 1 || bits != 16 || rate <= 0 || data == null || data.Length == 0 || (data.Length & 1) != 0) { throw new InvalidDataException(clipName + " audio must be mono PCM16 WAV."); }
                var samples = new float[data.Length / 2];
                for (int i = 0; i < samples.Length; i++)
                {
                    // Little-endian signed 16-bit: bytes 0x00, 0x80 give -32768, which maps to
                    // exactly -1.
                    short sample = (short)(data[i * 2] | (data[i * 2 + 1] << 8));
                    samples[i] = Mathf.Clamp(sample / 32768f * gain, -1f, 1f);
                }
                var clip = AudioClip.Create(clipName, samples.Length, 1, rate, false);
                if (!clip.SetData(samples, 0)) { throw new InvalidDataException("Could not load " + clipName + " audio samples."); }
                return clip;
            }
        }
    }
}
