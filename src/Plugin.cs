using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using HarmonyLib;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Rendering;
namespace DoctrineMod
{
    public sealed class SoftGlow : MonoBehaviour
    {
        public Color color; public Vector2 size; public float opacity = 1f;
        private static Mesh quad; private static Material disk, halo, smoke;
        private static Texture2D diskTexture, haloTexture;
        private MeshRenderer meshRenderer; private MaterialPropertyBlock block;
        public static SoftGlow Create(Transform parent, Color tint, Vector2 dimensions, bool ring)
        {
            EnsureAssets(); var obj = new GameObject(ring ? "DoctrineSoftHalo" : "DoctrineSoftGlow");
            obj.transform.SetParent(parent, false); obj.AddComponent<MeshFilter>().sharedMesh = quad;
            var renderer = obj.AddComponent<MeshRenderer>(); renderer.sharedMaterial = ring ? halo : disk;
            renderer.shadowCastingMode = ShadowCastingMode.Off; renderer.receiveShadows = false;
            var component = obj.AddComponent<SoftGlow>(); component.meshRenderer = renderer; component.block = new MaterialPropertyBlock();
            component.color = tint; component.size = dimensions; return component;
        }
        internal static SoftGlow Mist(Transform parent)
        {
            var mist = Create(parent, new Color(0.24f, 0.055f, 0.34f, 0.85f), new Vector2(1.2f, 1.5f), false);
            if (!smoke)
            {
                smoke = new Material(disk) { name = "DoctrinePurpleMist" };
                // The mist copies the glow material but blends with one minus source alpha, so it
                // darkens behind it like haze instead of brightening.
                smoke.SetFloat("_DstBlend", (float)BlendMode.OneMinusSrcAlpha);
            }
            mist.meshRenderer.sharedMaterial = smoke;
            return mist;
        }
        private static void EnsureAssets()
        {
            if (quad) return;
            quad = new Mesh { name = "DoctrineGlowQuad" };
            quad.vertices = new[] { new Vector3(-.5f,-.5f,0), new Vector3(.5f,-.5f,0), new Vector3(.5f,.5f,0), new Vector3(-.5f,.5f,0) };
            quad.uv = new[] { Vector2.zero, Vector2.right, Vector2.one, Vector2.up };
            quad.triangles = new[] { 0,2,1, 0,3,2 };
            quad.colors = new Color[4] { Color.white,Color.white,Color.white,Color.white }; quad.RecalculateBounds();
            diskTexture = Texture(false); haloTexture = Texture(true);
            disk = new Material(DoctrineVFX.Material(Color.white)) { name = "DoctrineRadialGlow" };
            disk.mainTexture = diskTexture;
            halo = new Material(disk) { name = "DoctrineRadialHalo" }; halo.mainTexture = haloTexture;
        }
        private static Texture2D Texture(bool ring)
        {
            var texture = new Texture2D(64,64,TextureFormat.RGBA32,false) { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
            for(int y=0;y<64;y++) for(int x=0;x<64;x++) {
                // The radius is normalized so the texel centres at the edge sit at 1. Centre 31.5
                // is halfway between the middle texels of the 64-wide texture.
                float radius = new Vector2((x-31.5f)/31.5f,(y-31.5f)/31.5f).magnitude;
                // The ring peaks at radius 0.64 with a Gaussian width of 0.18, and is forced to
                // zero over the last 1/8 before the edge. The disk falls off as (1 − r)^2.3.
                float alpha = ring ? Mathf.Exp(-Mathf.Pow((radius-.64f)/.18f,2)) * Mathf.Clamp01((1-radius)*8f)
                    : Mathf.Pow(Mathf.Clamp01(1-radius),2.3f);
                texture.SetPixel(x,y,new Color(1,1,1,alpha));
            }
            texture.Apply(false,true); return texture;
        }
        private void LateUpdate()
        {
            transform.localScale = new Vector3(size.x, size.y, 1f);
            // Global VFX scale is clamped to 0–2 and only changes alpha, not size.
            var shaded = color; shaded.a *= opacity * Mathf.Clamp(Plugin.VFXScale.Value, 0f, 2f);
            block.SetColor("_TintColor", shaded); block.SetColor("_Color", shaded);
            meshRenderer.SetPropertyBlock(block);
        }
        private void OnWillRenderObject()
        { if (Camera.current) transform.rotation = Camera.current.transform.rotation; }
        internal static void Dispose()
        {
            if(quad) Destroy(quad); if(disk) Destroy(disk); if(halo) Destroy(halo); if(smoke) Destroy(smoke);
            if(diskTexture) Destroy(diskTexture); if(haloTexture) Destroy(haloTexture);
        }
    }

    public sealed class SwarmLaunch : MonoBehaviour
    {
        public Vector3 origin; public Vector3 direction; private Transform[] drones; private LineRenderer[] trails; private float age;
        private Vector3 destination; private Quaternion facing;
        private void Start()
        {
            facing = Quaternion.LookRotation(direction.sqrMagnitude > .001f ? direction : Vector3.forward);
            direction = facing * Vector3.forward;
            // Flight length is 3 m plus 0.65 m per unit of swarm speed, and it is shortened to
            // stop 0.1 m before world geometry, with a minimum of 0.25 m.
            float range = 3f + Mathf.Max(0f, Plugin.SwarmSpeed.Value) * .65f;
            if(Physics.SphereCast(origin,.65f,direction,out var blocked,range,LayerIndex.world.mask,QueryTriggerInteraction.Ignore))
                range = Mathf.Max(.25f,blocked.distance - .1f);
            destination = origin + direction * range;
            drones = new Transform[12]; trails = new LineRenderer[12];
            for(int i=0;i<12;i++)
            {
                drones[i] = Art.MakeDrone().transform; drones[i].SetParent(transform,false);
                trails[i] = DoctrineVFX.Line(transform,i%2==0 ? DoctrineVFX.Gold : DoctrineVFX.Pink,.035f,10,false);
            }
        }
        private Vector3 Point(float t,int i)
        {
            float angle = i * Mathf.PI * 2f / 12f; var ring = facing * new Vector3(Mathf.Cos(angle),Mathf.Sin(angle)*.75f,0);
            var source = origin + ring * .7f;
            // Each drone bulges out from the straight path by sin(πt), so it is widest mid-flight.
            // Drones spread over three bulge sizes of 1.2, 1.55 and 1.9.
            return Vector3.Lerp(source, destination, t) + ring * Mathf.Sin(t*Mathf.PI) * (1.2f + i%3*.35f);
        }
        private void Update()
        {
            if(drones == null) return; age += Time.deltaTime; float t = Mathf.Clamp01(age/.65f);
            for(int i=0;i<12;i++)
            {
                var p = Point(t,i); var ahead = Point(Mathf.Min(1,t+.02f),i) - p;
                drones[i].position = p; if(ahead.sqrMagnitude > .001f) drones[i].rotation = Quaternion.LookRotation(ahead);
                drones[i].localScale = Vector3.one * Mathf.Lerp(1,.45f,t);
                // Trail points lag 0.026 of the flight per segment, so ten segments span about
                // 0.23 of the 0.65 s flight.
                for(int s=0;s<10;s++) trails[i].SetPosition(s,transform.InverseTransformPoint(Point(Mathf.Max(0,t-s*.026f),i)));
            }
            if(t>=1) { DoctrineVFX.Burst(destination,1.4f,DoctrineVFX.Pink); Destroy(gameObject); }
        }
    }
    public sealed class InfusedPiercingTrace : MonoBehaviour
    {
        public Vector3 from; public Vector3 to; private float age; private float distance;
        private LineRenderer[] ribbons; private int points; private Vector3[] positions;
        private void Start()
        {
            var direction = (to-from).normalized; distance = Mathf.Min(Vector3.Distance(from,to),2000f);
            transform.position=from; transform.rotation=Quaternion.LookRotation(direction.sqrMagnitude>.001f?direction:Vector3.forward);
            // The trace uses roughly one point per 2 m, clamped to 16–96. The distance itself is
            // capped at 2000 m.
            points = Mathf.Clamp(Mathf.CeilToInt(distance / 2f), 16, 96);
            positions = new Vector3[points];
            ribbons = new LineRenderer[4];
            for(int r=0;r<4;r++) ribbons[r]=DoctrineVFX.Line(transform,DoctrineVFX.Pink,.045f,points,false);
            Draw(0);
        }
        private void Draw(float progress)
        {
            for(int r=0;r<ribbons.Length;r++)
            {
                for(int i=0;i<points;i++)
                {
                    // The radius eases from zero over the first 3 m, so ribbons start at the
                    // muzzle. Each of the 4 ribbons is a quarter turn apart, and each makes 6
                    // turns along the trace.
                    float t=i/(float)(points-1),z=t*distance,a=t*Mathf.PI*12+r*Mathf.PI*.5f,radius=(.4f+progress*Plugin.InfusedRadius.Value)*Mathf.Sin(Mathf.Min(1,t*distance/3)*Mathf.PI*.5f);
                    positions[i]=new Vector3(Mathf.Cos(a)*radius,Mathf.Sin(a)*radius,z);
                }
                ribbons[r].SetPositions(positions);
                var c=DoctrineVFX.Pink;c.a=(1-progress)*.8f;ribbons[r].startColor=ribbons[r].endColor=c;
            }
        }
        private void Update() { if(ribbons == null) return; age += Time.deltaTime; var p=Mathf.Clamp01(age/.24f); Draw(p); if(p>=1)Destroy(gameObject); }
    }
    public sealed class PiercingImpact : MonoBehaviour
    {
        public Color color; private LineRenderer[] arcs; private float age;
        private void Start()
        { arcs = new LineRenderer[2]; for(int r=0;r<2;r++) arcs[r]=DoctrineVFX.Line(transform,color,.06f,20,false); Draw(0); }
        private void Draw(float p)
        {
            for(int r=0;r<2;r++) {
                for(int i=0;i<20;i++) { float a=r*Mathf.PI+.2f+i*2.5f/19f,b=.55f+p*.55f;arcs[r].SetPosition(i,new Vector3(Mathf.Cos(a)*b,Mathf.Sin(a)*b,0)); }
                var c=color;c.a=1-p;arcs[r].startColor=arcs[r].endColor=c;
            }
        }
        private void Update() { if(arcs == null) return; age += Time.deltaTime; var p=Mathf.Clamp01(age/.3f);Draw(p);if(p>=1)Destroy(gameObject); }
    }
    // A broad purple haze around the arrival pose.
    public sealed class EntranceMist : MonoBehaviour
    {
        internal DoctrinePose pose; private SoftGlow[] puffs;
        private void Start()
        { puffs = new SoftGlow[12]; for(int i=0;i<puffs.Length;i++) { puffs[i] = SoftGlow.Mist(transform); puffs[i].gameObject.name = "DoctrineEntranceMist"; } }
        private void LateUpdate()
        {
            if(puffs == null || !pose) return;
            float age = pose.EntranceAge;
            // The mist stays full for 0.5 s after arrival, then smoothly fades out over 1.4 s.
            float strength = 1 - Mathf.SmoothStep(0, 1, Mathf.Clamp01((age - .5f) / 1.4f));
            for(int i=0;i<puffs.Length;i++)
            {
                var puff = puffs[i]; puff.gameObject.SetActive(strength > .001f);
                if(strength <= .001f) continue;
                float angle = i * Mathf.PI * 2f / puffs.Length + age * .7f;
                puff.transform.localPosition = new Vector3(Mathf.Cos(angle)*.33f, .35f + i%4*.42f + Mathf.Sin(angle)*.07f, Mathf.Sin(angle)*.33f);
                puff.opacity = strength; puff.size = new Vector2(.95f+age*.14f,1.25f+age*.1f);
            }
        }
    }
    internal static class DroneEquipmentActions
    {
        internal static bool IsDoctrine(CharacterBody body) =>
            body && body.baseNameToken == "DOCTRINE_NAME";
        internal static bool Locked(Inventory inventory)
        {
            var master = inventory.GetComponent<CharacterMaster>();
            // This also matches by body prefab, so the inventory stays locked while the master has
            // no live body, such as between death and respawn.
            return master && (IsDoctrine(master.GetBody())
                            || master.bodyPrefab == Plugin.BodyPrefab);
        }
        internal static CharacterBody NormalTarget(CharacterBody owner, Ray aim)
            => Combat.Aimed(owner, aim, 55f, 3f, true, false, -1f).FirstOrDefault();

        internal static float Deploy(CharacterBody owner, Ray aim, bool infused)
        {
            float recharge = 10f;
            DoctrineVFX.Send(3,owner.corePosition,owner.corePosition+aim.direction,
                infused,false,owner);
            if(infused)
            {
                // An infused deploy reaches every living allied player plus the owner, but not
                // allied non-player units.
                foreach(var unit in CharacterBody.readOnlyInstancesList)
                    if(unit && unit.healthComponent && unit.healthComponent.alive &&
                       Combat.Allied(owner, unit) && (unit.isPlayerControlled || unit == owner))
                        Combat.Deploy(owner, unit, true);
            }
            else
            {
                var target = NormalTarget(owner, aim);
                Combat.Deploy(owner, target ? target : owner, false);
                // A normal deploy on another target recharges in 8 s. Falling back to the owner
                // takes 12 s. The infused deploy uses 10 s.
                recharge = target && target != owner ? 8f : 12f;
            }
            Plugin.Trace("Drone equipment deployed; infused=" + infused);
            return recharge;
        }
    }

    [HarmonyPatch(typeof(EquipmentSlot), "PerformEquipmentAction")]
    internal static class DroneEquipmentPatch
    {
        private static readonly MethodInfo CooldownScale = AccessTools.Method(typeof(Inventory),
            "CalculateEquipmentCooldownScale");
        private static bool Prefix(EquipmentSlot __instance, EquipmentDef equipmentDef, ref bool __result)
        {
            if(equipmentDef != Plugin.DroneEquipment) return true;
            var owner = __instance.characterBody;
            // Equipment effects run only on the server. A dead or missing owner reports failure
            // without running the original action.
            if(!NetworkServer.active || !owner || !owner.healthComponent.alive)
            { __result = false; return false; }
            var ready = Infusion.Ready(owner);
            // Infusion is consumed before deploying, so the infused path runs at most once per
            // charge.
            if(ready) Infusion.Consume(owner);
            float recharge = DroneEquipmentActions.Deploy(owner, owner.inputBank.GetAimRay(), ready);
            __instance.SetFireEquipmentResult(new EquipmentSlot.FireEquipmentResult
            { cooldownOverride = recharge * (float)CooldownScale.Invoke(owner.inventory, null) });
            __result = true; return false;
        }
    }

    [HarmonyPatch]
    internal static class DroneLockPatch
    {
        private static MethodBase TargetMethod() => AccessTools.Method(typeof(Inventory),
            "SetEquipment", new[] { typeof(EquipmentState).MakeByRefType(),
                typeof(EquipmentLocation).MakeByRefType() });
        /// <summary>
        /// This blocks any change to slot 0 of a locked inventory unless the drone equipment is
        /// being set. Other slots and other characters pass through.
        /// </summary>
        private static bool Prefix(Inventory __instance, ref EquipmentState equipmentState,
            ref EquipmentLocation location)
            => location.slot != 0 || !DroneEquipmentActions.Locked(__instance)
               || equipmentState.equipmentIndex == Plugin.DroneEquipment.equipmentIndex;
    }
    [HarmonyPatch(typeof(EquipmentDef), "AttemptGrant")]
    internal static class DronePickupPatch
    {
        private static bool Prefix(ref PickupDef.GrantContext context)
        {
            if(!DroneEquipmentActions.IsDoctrine(context.body) || !context.body.inventory) return true;
            var query = Inventory.EquipmentLocationQueryArgs.defaultPickup;
            // Letting the method return true keeps the normal grant when the best slot is not slot
            // 0. Otherwise the pickup stays in the world without a notification instead of
            // replacing the locked drone equipment.
            if(context.body.inventory.FindBestEquipmentLocationOrCurrent(ref query).slot != 0) return true;
            context.shouldDestroy = false; context.shouldNotify = false;
            if(context.controller) context.controller.StartWaitTime(); return false;
        }
    }

    public sealed class LocalVoice : MonoBehaviour
    {
        internal static int Starts, Completions;
        private nint device, header, data; private bool prepared; private float age;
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
                object cvar = typeof(AudioManager).GetField(field,BindingFlags.Public|BindingFlags.Static|BindingFlags.FlattenHierarchy).GetValue(null);
                // The cvar is read through its string value on a 0–100 scale, parsed with the
                // invariant culture and mapped to 0–1. Any reflection or parse failure counts as
                // silent.
                return float.TryParse((string)cvar.GetType().GetMethod("GetString").Invoke(cvar,null),
                    System.Globalization.NumberStyles.Float,System.Globalization.CultureInfo.InvariantCulture,out float value)
                    ? Mathf.Clamp01(value / 100f) : 0;
            }
            catch { return 0; }
        }
        internal static float Gain()
        {
            if(!Plugin.EnableAudio.Value || !Plugin.EnableUltimateVoice.Value) return 0;
            return Plugin.UltimateVoiceVolume.Value * Volume("cvVolumeMaster")
                * Volume("cvVolumeSfx");
        }
        internal static bool Play(Vector3 position)
        {
            // Playback goes through the Windows waveOut API, so it only runs in a Windows player
            // that is not in batch mode, during a run.
            if(Application.platform != RuntimePlatform.WindowsPlayer || Application.isBatchMode ||
               !Run.instance) return false;
            // A replay cancels, not adds to, the prior voice.
            float gain = Gain();
            float distance = float.PositiveInfinity;
            foreach(var listener in DoctrineAudio.Listeners())
                if(listener && listener.isActiveAndEnabled)
                    distance = Mathf.Min(distance, Vector3.Distance(position, listener.transform.position));
            // Gain is full within 10 m of the nearest active listener and fades linearly to
            // nothing at 55 m. For example, 32.5 m gives (55 − 32.5) / 45 = 0.5. With no listener
            // the distance stays infinite and the line is skipped.
            gain *= Mathf.Clamp01((55f - distance) / 45f);
            if(gain <= .001f) return false;
            // Only one voice exists at a time, so a new ultimate stops and frees the previous
            // device before opening another one.
            if(current) { current.Stop(); Destroy(current.gameObject); current = null; }
            var obj = new GameObject("DoctrineLocalUltimateVoice");
            var voice = obj.AddComponent<LocalVoice>(); current = voice;
            try
            {
                // The file is parsed once per process. A failed parse leaves pcm null, so the next
                // play retries the load.
                if(pcm == null)
                {
                    string path = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location),
                        "audio", "UltimateVoice.local.wav");
                    if(!File.Exists(path)) path = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location),
                        "audio", "UltimateVoice.wav");
                    using(var p = new BinaryReader(File.OpenRead(path)))
                    {
                        // Walk RIFF chunks instead of assuming a canonical
                        // header; reject unrelated or malformed PCM and bound
                        // the worst-case buffer.
                        if(new string(p.ReadChars(4)) != "RIFF") throw new InvalidDataException("RIFF required");
                        p.ReadInt32();
                        if(new string(p.ReadChars(4)) != "WAVE") throw new InvalidDataException("WAVE required");
                        bool format = false;
                        while(p.BaseStream.Position + 8 <= p.BaseStream.Length)
                        {
                            string chunk = new string(p.ReadChars(4)); int length = p.ReadInt32();
                            long next = p.BaseStream.Position + length;
                            // A negative or overrunning length would seek outside the file, so it
                            // aborts the load instead.
                            if(length < 0 || next > p.BaseStream.Length) throw new InvalidDataException("WAV chunk bounds");
                            if(chunk == "fmt ")
                            {
                                // This requires format tag 1 (integer PCM), one channel and 48000
                                // Hz. The byte rate and block align read on the next line are
                                // skipped unchecked.
                                format = p.ReadUInt16() == 1 && p.ReadUInt16() == 1 && p.ReadUInt32() == 48000;
                                p.ReadUInt32(); p.ReadUInt16();
                                format = format && p.ReadUInt16() == 16;
                            }
                            else if(chunk == "data")
                            {
                                // The cap of 48000 × 2 × 10 = 960000 bytes is 10 s of 16-bit mono
                                // at 48 kHz. An odd length would split a sample. A data chunk
                                // found before or without a valid fmt chunk is rejected.
                                if(!format || length % 2 != 0 || length > 48000*2*10)
                                    throw new InvalidDataException("PCM16 mono 48kHz <=10s required");
                                pcm = p.ReadBytes(length); break;
                            }
                            // RIFF chunks are padded to an even length, so an odd-length chunk
                            // skips one extra byte. For example, a length of 5 advances 6 bytes.
                            p.BaseStream.Position = next + (length & 1);
                        }
                        if(pcm == null) throw new InvalidDataException("No PCM data");
                    }
                }
                // The cached PCM stays at full scale, and each play scales its own copy, so volume
                // changes apply on the next play without reloading the file.
                var samples=(byte[])pcm.Clone();
                for(int i=0;i<samples.Length;i+=2)
                {
                    // Samples are 16-bit little-endian, low byte first.
                    short sample=(short)(samples[i]|samples[i+1]<<8);
                    // The result is clamped to ±32767, so a gain above 1 saturates instead of
                    // wrapping. For example, sample 20000 at gain 1.5 gives 30000, but 25000 at
                    // gain 1.5 clamps to 32767.
                    short scaled=(short)Mathf.Clamp(sample*gain,-32767,32767);
                    samples[i]=(byte)(scaled&255);samples[i+1]=(byte)((scaled>>8)&255);
                }
                // The byte rate and alignment follow from mono 16-bit at 48 kHz: 48000 × 2 = 96000
                // bytes per second, 2 bytes per frame.
                var wave = new Format { tag = 1, channels = 1, rate = 48000, bytesPerSecond = 96000, align = 2, bits = 16 };
                // uint.MaxValue selects the default wave output device. Flags 0 means no callback,
                // which is why completion is polled in Update.
                uint r = waveOutOpen(out voice.device, uint.MaxValue, ref wave, IntPtr.Zero, IntPtr.Zero, 0);
                if(r != 0) throw new IOException("waveOutOpen=" + r);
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
                Plugin.Log("Original voice unavailable: " + exception.Message); voice.Stop();
                Destroy(obj); return false;
            }
        }
        private void Update()
        {
            age += Time.unscaledDeltaTime;
            // Stopping when gain drops to zero makes muting the master or effects volume, or
            // disabling the voice, cut the line off mid-play, because the samples were scaled once
            // when playback started.
            if(!Run.instance || Gain() <= .001f || age > 10f)
            { Stop(); Destroy(gameObject); return; }
            // Bit 1 of the header flags is the done flag the driver sets when the buffer has been
            // played, so this poll is the only completion signal, because no callback is
            // registered with waveOutOpen.
            if(header != IntPtr.Zero && (((Header)Marshal.PtrToStructure(header,typeof(Header))).flags & 1) != 0)
            { Completions++; Plugin.Log("Original ultimate voice: PCM playback completed"); Stop(); Destroy(gameObject); }
        }
        private void Stop()
        {
            // Unprepare must succeed before the device is closed and the buffers freed; if it
            // fails, the method returns early and leaves device, header and data allocated rather
            // than freeing memory the driver may still use.
            if(device != IntPtr.Zero) { waveOutReset(device); if(prepared && waveOutUnprepareHeader(device,header,HeaderSize)!=0) return; prepared=false; waveOutClose(device); device=IntPtr.Zero; }
            if(header != IntPtr.Zero) { Marshal.FreeHGlobal(header); header=IntPtr.Zero; }
            if(data != IntPtr.Zero) { Marshal.FreeHGlobal(data); data=IntPtr.Zero; }
        }
        private void OnDestroy() { Stop(); if(current == this) current = null; }
        /// <summary>
        /// Pack 2 keeps the native wave format layout, putting the rate at offset 4.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 2)]
        private struct Format { public ushort tag, channels; public uint rate, bytesPerSecond; public ushort align, bits, extra; }
        private struct Header { public nint data; public uint length, recorded; public nuint user; public uint flags,loops; public nint next; public nuint reserved; }
    }
}
