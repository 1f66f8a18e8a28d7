/*
 * Plays the ultimate's voice line through the Windows waveOut API rather than the game's sound
 * engine, and a new play stops the previous one. Play derives a gain from the plug-in's settings,
 * the game's master and effects volumes, and the distance to the nearest active listener. It loads
 * and checks a 48 kHz mono 16-bit WAV beside the assembly once into a static cache. A scaled copy
 * of that cache is handed to a newly opened device. Each playback's component owns its device and
 * two unmanaged buffers. Update ends playback on completion, when the run ends, on mute or after
 * 10 s; Stop releases everything in order, and OnDestroy calls it too.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using RoR2;
using UnityEngine;
namespace DoctrineMod
{
    public sealed class LocalVoice : MonoBehaviour
    {
        internal static int Starts, Completions;
        /// <summary>
        /// The device handle and the two unmanaged blocks belong to one playback; prepared records
        /// whether the header must be unprepared before the device can close.
        /// </summary>
        private nint device, header, data; private bool prepared; private float age;
        /// <summary>
        /// The raw samples are cached for the process's lifetime; current is the playback a new
        /// Play replaces.
        /// </summary>
        private static LocalVoice current; private static byte[] pcm;
        [DllImport("winmm.dll")] private static extern uint waveOutOpen(out nint handle, uint device,
            ref Format format, nint callback, nint instance, uint flags);
        [DllImport("winmm.dll")] private static extern uint waveOutPrepareHeader(nint handle, nint header, uint size);
        [DllImport("winmm.dll")] private static extern uint waveOutWrite(nint handle, nint header, uint size);
        [DllImport("winmm.dll")] private static extern uint waveOutReset(nint handle);
        [DllImport("winmm.dll")] private static extern uint waveOutUnprepareHeader(nint handle, nint header, uint size);
        [DllImport("winmm.dll")] private static extern uint waveOutClose(nint handle);
        private uint HeaderSize => (uint)Marshal.SizeOf(typeof(Header));

        internal static float Volume(string field)
        {
            try
            {
                // A static volume field is read by name through reflection and parsed as an
                // invariant percentage, so "80" gives 0.8. Any failure gives 0, which mutes the
                // voice.
                object cvar = typeof(AudioManager).GetField(field,BindingFlags.Public|BindingFlags.Static|BindingFlags.FlattenHierarchy).GetValue(null);
                return float.TryParse((string)cvar.GetType().GetMethod("GetString").Invoke(cvar,null),
                    System.Globalization.NumberStyles.Float,System.Globalization.CultureInfo.InvariantCulture,out float value)
                    ? Mathf.Clamp01(value / 100f) : 0;
            }
            catch { return 0; }
        }
        internal static float Gain()
        {
            if(!Plugin.EnableAudio.Value || !Plugin.EnableUltimateVoice.Value) return 0;
            // For example, a voice volume of 1 with master 80 and effects 50 gives a gain of 0.4.
            return Plugin.UltimateVoiceVolume.Value * Volume("cvVolumeMaster")
                * Volume("cvVolumeSfx");
        }
        internal static bool Play(Vector3 position)
        {
            if(Application.platform != RuntimePlatform.WindowsPlayer || Application.isBatchMode ||
               !Run.instance) return false;
            // A replay cancels, not adds to, the prior voice.
            float gain = Gain();
            // With no active listener the distance stays infinite, the falloff gives 0, and
            // nothing plays.
            float distance = float.PositiveInfinity;
            foreach(var listener in DoctrineAudio.Listeners())
                if(listener && listener.isActiveAndEnabled)
                    distance = Mathf.Min(distance, Vector3.Distance(position, listener.transform.position));
            // The voice is full volume within 10 units and falls off linearly to silence at 55; at
            // 32.5 units it is (55 − 32.5) / 45 = 0.5.
            gain *= Mathf.Clamp01((55f - distance) / 45f);
            if(gain <= .001f) return false;
            // The previous playback is stopped right away, so its device is released before a new
            // one opens.
            if(current) { current.Stop(); Destroy(current.gameObject); current = null; }
            var obj = new GameObject("DoctrineLocalUltimateVoice");
            var voice = obj.AddComponent<LocalVoice>(); current = voice;
            try
            {
                if(pcm == null)
                {
                    // A local file is preferred, falling back to the bundled one.
                    string path = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location),
                        "audio", "UltimateVoice.local.wav");
                    if(!File.Exists(path)) path = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location),
                        "audio", "UltimateVoice.wav");
                    using(var reader = new BinaryReader(File.OpenRead(path)))
                    {
                        // Walk RIFF chunks instead of assuming a canonical
                        // header; reject unrelated or malformed PCM and bound
                        // the worst-case buffer.
                        if(new string(reader.ReadChars(4)) != "RIFF") throw new InvalidDataException("RIFF required");
                        // The RIFF size is skipped; chunk bounds are checked against the real
                        // stream length instead.
                        reader.ReadInt32();
                        if(new string(reader.ReadChars(4)) != "WAVE") throw new InvalidDataException("WAVE required");
                        bool format = false;
                        while(reader.BaseStream.Position + 8 <= reader.BaseStream.Length)
                        {
                            string chunk = new string(reader.ReadChars(4)); int length = reader.ReadInt32();
                            long next = reader.BaseStream.Position + length;
                            // Negative lengths, or lengths that run past the end, are rejected.
                            if(length < 0 || next > reader.BaseStream.Length) throw new InvalidDataException("WAV chunk bounds");
                            if(chunk == "fmt ")
                            {
                                // The fields checked are format 1 (PCM), one channel and 48000 Hz;
                                // a mismatch short-circuits the remaining reads, which is harmless
                                // because the seek after each chunk repositions the stream.
                                format = reader.ReadUInt16() == 1 && reader.ReadUInt16() == 1 && reader.ReadUInt32() == 48000;
                                reader.ReadUInt32(); reader.ReadUInt16();
                                format = format && reader.ReadUInt16() == 16;
                            }
                            else if(chunk == "data")
                            {
                                // The cap of 48000 × 2 × 10 = 960000 bytes is ten seconds; odd
                                // lengths cannot hold whole 16-bit samples.
                                if(!format || length % 2 != 0 || length > 48000*2*10)
                                    throw new InvalidDataException("PCM16 mono 48kHz <=10s required");
                                pcm = reader.ReadBytes(length); break;
                            }
                            // Chunks are padded to an even size, so an odd length skips one extra
                            // byte.
                            reader.BaseStream.Position = next + (length & 1);
                        }
                        if(pcm == null) throw new InvalidDataException("No PCM data");
                    }
                }
                // Scaling works on a copy, so the cache stays at full level for later gains.
                var samples=(byte[])pcm.Clone();
                for(int i=0;i<samples.Length;i+=2)
                {
                    // Samples are little-endian; at a gain of 0.4, a sample of 20000 becomes 8000.
                    short sample=(short)(samples[i]|samples[i+1]<<8);
                    short scaled=(short)Mathf.Clamp(sample*gain,-32767,32767);
                    samples[i]=(byte)(scaled&255);samples[i+1]=(byte)((scaled>>8)&255);
                }
                // The format matches the checked data: 48000 × 2 bytes gives 96000 bytes per
                // second and a block align of 2.
                var wave = new Format { tag = 1, channels = 1, rate = 48000, bytesPerSecond = 96000, align = 2, bits = 16 };
                // uint.MaxValue is WAVE_MAPPER, so the system picks the output device; no callback
                // is used.
                uint r = waveOutOpen(out voice.device, uint.MaxValue, ref wave, IntPtr.Zero, IntPtr.Zero, 0);
                if(r != 0) throw new IOException("waveOutOpen=" + r);
                // The samples go to unmanaged memory because the device reads them after the call
                // returns; they must live until Stop frees them.
                voice.data = Marshal.AllocHGlobal(samples.Length);
                Marshal.Copy(samples, 0, voice.data, samples.Length);
                voice.header = Marshal.AllocHGlobal((int)voice.HeaderSize);
                Marshal.StructureToPtr(new Header { data = voice.data, length = (uint)samples.Length }, voice.header, false);
                r = waveOutPrepareHeader(voice.device, voice.header, voice.HeaderSize);
                if(r != 0) throw new IOException("prepare=" + r);
                voice.prepared = true;
                r = waveOutWrite(voice.device, voice.header, voice.HeaderSize);
                if(r != 0) throw new IOException("write=" + r);
                Starts++; Plugin.Log("Original ultimate voice: PCM playback started");
                return true;
            }
            catch(Exception exception)
            {
                // Stop releases whatever was created before the failure, and the object's
                // destruction clears current.
                Plugin.Log("Original voice unavailable: " + exception.Message); voice.Stop();
                Destroy(obj); return false;
            }
        }
        private void Update()
        {
            // Unscaled time keeps pauses and time scale from stretching the 10 s cap.
            age += Time.unscaledDeltaTime;
            if(!Run.instance || Gain() <= .001f || age > 10f)
            { Stop(); Destroy(gameObject); return; }
            // The header is read back from unmanaged memory, where bit 1 of its flags (WHDR_DONE)
            // is set when the device finishes the buffer.
            if(header != IntPtr.Zero && (((Header)Marshal.PtrToStructure(header,typeof(Header))).flags & 1) != 0)
            { Completions++; Plugin.Log("Original ultimate voice: PCM playback completed"); Stop(); Destroy(gameObject); }
        }
        private void Stop()
        {
            // The device must be reset before the header can be unprepared, and unprepared before
            // it is closed; if unprepare fails, the method returns and leaves the device and
            // buffers as they are.
            if(device != IntPtr.Zero) { waveOutReset(device); if(prepared && waveOutUnprepareHeader(device,header,HeaderSize)!=0) return; prepared=false; waveOutClose(device); device=IntPtr.Zero; }
            if(header != IntPtr.Zero) { Marshal.FreeHGlobal(header); header=IntPtr.Zero; }
            if(data != IntPtr.Zero) { Marshal.FreeHGlobal(data); data=IntPtr.Zero; }
        }
        /// <summary>
        /// The shared slot is cleared only if it still points at this playback.
        /// </summary>
        private void OnDestroy() { Stop(); if(current == this) current = null; }
        [StructLayout(LayoutKind.Sequential, Pack = 2)]
        private struct Format { public ushort tag, channels; public uint rate, bytesPerSecond; public ushort align, bits, extra; }
        /// <summary>
        /// The fields follow WAVEHDR, with pointer-sized nint and nuint where that structure holds
        /// pointers.
        /// </summary>
        private struct Header { public nint data; public uint length, recorded; public nuint user; public uint flags,loops; public nint next; public nuint reserved; }
    }
}
