/*
 * Plays weapon and preview sounds through a separate Windows waveOut device. Initialize decodes 48
 * kHz stereo 16-bit WAV clips, opens the device and starts a thread that keeps four buffers
 * queued. The static Play methods assign clips and gains to a pool of twelve voices under a shared
 * lock. Mix sums those voices into each free buffer, and Update sets the volume or silences
 * everything.
 */
using System; using System.IO; using System.Reflection; using System.Runtime.InteropServices; using System.Text.RegularExpressions; using System.Threading;
using BepInEx; using BepInEx.Bootstrap; using RoR2; using UnityEngine; using UnityEngine.SceneManagement; using R2API;
namespace DoctrineMod {public sealed class WeaponAudio:MonoBehaviour{[StructLayout(LayoutKind.Sequential,Pack=2)]private struct Format{public ushort tag,channels;public uint rate,bytesPerSecond;public ushort align,bits,extra;}
/// <summary>
/// Mirrors the native wave buffer header; the device sets bit 1 of flags when it has finished
/// playing the buffer.
/// </summary>
private struct Header{public IntPtr data;public uint length,recorded;public UIntPtr user;public uint flags,loops;public IntPtr next;public UIntPtr reserved;}
/// <summary>
/// sync guards every voice field, which both the game thread and the mixer thread write.
/// </summary>
private static WeaponAudio instance;private static DoctrinePose previewOwner;private readonly object sync=new object();private readonly Voice[]voices=new Voice[12];private readonly float[][]clips=new float[4][];private readonly IntPtr[]headers=new IntPtr[4],data=new IntPtr[4];private readonly bool[]prepared=new bool[4];private float[]entrance;private float[]staffStrike;private IntPtr device;private Thread worker;private volatile bool stopping,ready;private volatile float volume;private float poll;private int next;private uint size=(uint)Marshal.SizeOf(typeof(Header));internal static int Starts,PeakVoices;internal string failure;private sealed class Voice{internal float[]samples;internal int position;internal float gain;}
[DllImport("winmm.dll")]private static extern uint waveOutOpen(out IntPtr h,uint d,ref Format f,IntPtr cb,IntPtr i,uint flags);
[DllImport("winmm.dll")]private static extern uint waveOutPrepareHeader(IntPtr h,IntPtr p,uint n);
[DllImport("winmm.dll")]private static extern uint waveOutWrite(IntPtr h,IntPtr p,uint n);
[DllImport("winmm.dll")]private static extern uint waveOutReset(IntPtr h);
[DllImport("winmm.dll")]private static extern uint waveOutUnprepareHeader(IntPtr h,IntPtr p,uint n);
[DllImport("winmm.dll")]private static extern uint waveOutClose(IntPtr h);
private void Awake(){instance=this;RoR2.RoR2Application.onLoad+=Initialize;}
/// <summary>
/// The four weapon clips are required, while the entrance and staff strike clips may fail to load
/// and stay null.
/// </summary>
private void Initialize(){if(Application.platform!=RuntimePlatform.WindowsPlayer||Application.isBatchMode||ready)return;try{string dir=Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location),"audio");string[] names={"PrimaryEnemy.wav","PrimaryHeal.wav","InfusedEnemy.wav","InfusedHeal.wav"};for(int i=0;i<4;i++)clips[i]=Read(Path.Combine(dir,names[i]));try{entrance=Read(Path.Combine(dir,"Entrance.wav"));staffStrike=Read(Path.Combine(dir,"StaffStrike.wav"));}catch(Exception e){Plugin.Log("Entrance audio unavailable: "+e.Message);}
for(int i=0;i<voices.Length;i++)voices[i]=new Voice();
// 192000 bytes per second is 48000 frames of four bytes each; uint.MaxValue selects the default
// device, and flags 0 means no callback, so Mix polls instead.
Format format=new Format{tag=1,channels=2,rate=48000,bytesPerSecond=192000,align=4,bits=16};Check(waveOutOpen(out device,uint.MaxValue,ref format,IntPtr.Zero,IntPtr.Zero,0));
// 2048 bytes is 512 stereo frames, about 10.7 ms, so four buffers queue about 43 ms of sound.
for(int i=0;i<4;i++){data[i]=Marshal.AllocHGlobal(2048);headers[i]=Marshal.AllocHGlobal((int)size);Marshal.StructureToPtr(new Header{data=data[i],length=2048},headers[i],false);Check(waveOutPrepareHeader(device,headers[i],size));prepared[i]=true;}
// Close releases whatever was opened before a failure, and ready stays false, so the Play methods
// return false.
ready=true;worker=new Thread(Mix){IsBackground=true,Name="Doctrine weapon audio"};worker.Start();Plugin.Log("Weapon PCM mixer ready: four original event mixes, 12 voices");}catch(Exception e){failure=e.Message;Plugin.Log("Weapon audio fallback: "+failure);Close();}}
private static void Check(uint result){if(result!=0)throw new IOException("waveOut error "+result);}
internal static float[]Read(string path){using(BinaryReader r=new BinaryReader(File.OpenRead(path))){if(new string(r.ReadChars(4))!="RIFF")throw new InvalidDataException("RIFF");r.ReadUInt32();if(new string(r.ReadChars(4))!="WAVE")throw new InvalidDataException("WAVE");bool format=false;while(r.BaseStream.Position+8<=r.BaseStream.Length){string id=new string(r.ReadChars(4));int size=r.ReadInt32();long next=r.BaseStream.Position+size;if(size<0||next>r.BaseStream.Length)throw new InvalidDataException("chunk");
if(id=="fmt "){format=r.ReadUInt16()==1&&r.ReadUInt16()==2&&r.ReadUInt32()==48000;r.ReadUInt32();r.ReadUInt16();format=format&&r.ReadUInt16()==16;}
else if(id=="data"){if(!format||size%4!=0||size>1920000)throw new InvalidDataException("48k stereo PCM16 <=10s required");float[]sound=new float[size/2];for(int i=0;i<sound.Length;i++)sound[i]=r.ReadInt16()/32768f;return sound;}
// Skipping to the chunk end plus its odd-size pad byte also covers fmt reads cut short by a failed
// check.
r.BaseStream.Position=next+(size&1);}
throw new InvalidDataException("No samples");}}
/// <summary>
/// Gain is full within 10 units of the nearest active listener and zero at 65, so 37.5 units gives
/// half of strength; with no listener nothing plays, yet true is returned.
/// </summary>
internal static bool Play(bool infused,bool healing,Vector3 position,float strength){if(!instance||!instance.ready||!Run.instance||!Plugin.EnableAudio.Value)return false;float nearest=float.PositiveInfinity;foreach(AkAudioListener listener in DoctrineAudio.Listeners())if(listener&&listener.isActiveAndEnabled)nearest=Mathf.Min(nearest,Vector3.Distance(position,listener.transform.position));
// Round-robin reuse lets a thirteenth sound replace the oldest one; an infused heal picks clip
// 2+1=3.
lock(instance.sync){float gain=Mathf.Clamp01((65-nearest)/55)*strength;if(gain<=0)return true;Voice voice=instance.voices[instance.next++%instance.voices.Length];voice.samples=instance.clips[(infused?2:0)+(healing?1:0)];voice.position=0;voice.gain=gain;int active=0;foreach(Voice one in instance.voices)if(one.samples!=null)active++;PeakVoices=Math.Max(PeakVoices,active);Starts++;}return true;}
/// <summary>
/// Works only outside a run: it clears all voices, plays the entrance on voice 0 and remembers
/// owner for the staff strike and stop.
/// </summary>
internal static bool PlayEntrance(DoctrinePose owner){if(!instance||!instance.ready||instance.entrance==null||Run.instance||!Plugin.EnableAudio.Value)return false;previewOwner=owner;lock(instance.sync){foreach(Voice v in instance.voices)v.samples=null;Voice voice=instance.voices[0];voice.samples=instance.entrance;voice.position=0;voice.gain=.8f;Starts++;}return true;}
/// <summary>
/// Voice 1 leaves the entrance on voice 0 playing.
/// </summary>
internal static bool PlayStaffStrike(DoctrinePose owner){if(!instance||!instance.ready||instance.staffStrike==null||Run.instance||previewOwner!=owner||!Plugin.EnableAudio.Value)return false;lock(instance.sync){Voice voice=instance.voices[1];voice.samples=instance.staffStrike;voice.position=0;voice.gain=.9f;Starts++;}return true;}
internal static void StopEntrance(DoctrinePose owner){if(previewOwner!=owner)return;previewOwner=null;if(instance&&!Run.instance)lock(instance.sync)foreach(Voice v in instance.voices)if(v!=null)v.samples=null;}
/// <summary>
/// Polled every 0.05 s; volume is the mod setting times 1.5 times the master and effects levels,
/// and voices are cleared when paused, muted, or with neither a run nor an active preview.
/// </summary>
private void Update(){poll-=Time.unscaledDeltaTime;if(poll>0)return;poll=.05f;bool active=(Run.instance||previewOwner&&previewOwner.isActiveAndEnabled)&&!PauseManager.PauseScreenIsOpen()&&!PauseManager.isPaused;volume=active&&Plugin.EnableAudio.Value?Plugin.AudioVolume.Value*1.5f*LocalVoice.Volume("cvVolumeMaster")*LocalVoice.Volume("cvVolumeSfx"):0;if(!active||volume<=0)lock(sync)foreach(Voice v in voices)if(v!=null)v.samples=null;}
/// <summary>
/// A buffer is refilled when it was never queued or is marked done; voices advance by 512 frames
/// and are freed at their end.
/// </summary>
private void Mix(){float[]mix=new float[1024];byte[]bytes=new byte[2048];bool[]queued=new bool[4];try{while(!stopping){bool filled=false;for(int b=0;b<4;b++){if(queued[b]&&(((Header)Marshal.PtrToStructure(headers[b],typeof(Header))).flags&1)==0)continue;Array.Clear(mix,0,mix.Length);lock(sync)foreach(Voice v in voices)if(v.samples!=null){int count=Math.Min(mix.Length,v.samples.Length-v.position);for(int i=0;i<count;i++)mix[i]+=v.samples[v.position+i]*v.gain;v.position+=count;if(v.position>=v.samples.Length)v.samples=null;}
// value/(1+0.35|value|) softens peaks, so 1.0 becomes about 0.74 and 2.0 about 1.18 before the
// clamp; samples are then stored little-endian.
float level=volume;for(int i=0;i<mix.Length;i++){float value=mix[i]*level;value/=1+Math.Abs(value)*.35f;short sample=(short)(Math.Max(-1,Math.Min(1,value))*32767);bytes[i*2]=(byte)sample;bytes[i*2+1]=(byte)(sample>>8);}
Marshal.Copy(bytes,0,data[b],bytes.Length);Check(waveOutWrite(device,headers[b],size));queued[b]=true;filled=true;}
Thread.Sleep(filled?2:4);}}catch(Exception e){failure=e.Message;ready=false;}}
/// <summary>
/// Joining the worker first keeps it from writing a buffer that is being unprepared or freed; reset
/// hands queued buffers back before they are unprepared.
/// </summary>
private void Close(){ready=false;stopping=true;if(worker!=null)worker.Join();if(device!=IntPtr.Zero){waveOutReset(device);for(int i=0;i<4;i++)if(prepared[i]){waveOutUnprepareHeader(device,headers[i],size);prepared[i]=false;}
waveOutClose(device);device=IntPtr.Zero;}
for(int i=0;i<4;i++){if(headers[i]!=IntPtr.Zero){Marshal.FreeHGlobal(headers[i]);headers[i]=IntPtr.Zero;}
if(data[i]!=IntPtr.Zero){Marshal.FreeHGlobal(data[i]);data[i]=IntPtr.Zero;}}}
private void OnDestroy(){RoR2.RoR2Application.onLoad-=Initialize;Close();if(instance==this)instance=null;}}}
