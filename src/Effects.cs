/*
 * Builds the skill visuals from code, with no imported assets. SoftGlow creates one quad, two
 * radial alpha textures and the disk, halo and mist materials on first use; every glow shares them
 * until Dispose destroys them. Per-object tint and fade go through a property block set each
 * LateUpdate. The swarm, trace and impact components build their line geometry in Start, redraw it
 * each frame from their age, and destroy their own object when progress reaches 1. The entrance
 * mist positions and fades twelve mist glows from its pose's entrance age.
 */
using RoR2;
using UnityEngine;
using UnityEngine.Rendering;
namespace DoctrineMod
{
    public sealed class SoftGlow : MonoBehaviour
    {
        /// <summary>
        /// Size is in world units, and opacity multiplies the tint's alpha on every LateUpdate.
        /// </summary>
        public Color color; public Vector2 size; public float opacity = 1f;
        /// <summary>
        /// These assets are shared by every glow, built together by EnsureAssets, and released only
        /// by Dispose.
        /// </summary>
        private static Mesh quad; private static Material disk, halo, smoke;
        private static Texture2D diskTexture, haloTexture;
        private MeshRenderer meshRenderer; private MaterialPropertyBlock block;
        public static SoftGlow Create(Transform parent, Color tint, Vector2 dimensions, bool ring)
        {
            EnsureAssets(); var obj = new GameObject(ring ? "DoctrineSoftHalo" : "DoctrineSoftGlow");
            // SetParent with false keeps the glow at its parent's origin.
            obj.transform.SetParent(parent, false); obj.AddComponent<MeshFilter>().sharedMesh = quad;
            var renderer = obj.AddComponent<MeshRenderer>(); renderer.sharedMaterial = ring ? halo : disk;
            renderer.shadowCastingMode = ShadowCastingMode.Off; renderer.receiveShadows = false;
            // Each glow gets its own property block, so its tint never changes the shared
            // material.
            var component = obj.AddComponent<SoftGlow>(); component.meshRenderer = renderer; component.block = new MaterialPropertyBlock();
            component.color = tint; component.size = dimensions; return component;
        }
        internal static SoftGlow Mist(Transform parent)
        {
            var mist = Create(parent, new Color(0.24f, 0.055f, 0.34f, 0.85f), new Vector2(1.2f, 1.5f), false);
            if (!smoke)
            {
                // The mist material is cloned from the disk once and then reused, differing only
                // in destination blend, so the mist dims what lies behind it by its alpha.
                smoke = new Material(disk) { name = "DoctrinePurpleMist" };
                smoke.SetFloat("_DstBlend", (float)BlendMode.OneMinusSrcAlpha);
            }
            mist.meshRenderer.sharedMaterial = smoke;
            return mist;
        }
        private static void EnsureAssets()
        {
            // All assets are created together, so checking the quad is enough.
            if (quad) return;
            quad = new Mesh { name = "DoctrineGlowQuad" };
            quad.vertices = new[] { new Vector3(-.5f,-.5f,0), new Vector3(.5f,-.5f,0), new Vector3(.5f,.5f,0), new Vector3(-.5f,.5f,0) };
            quad.uv = new[] { Vector2.zero, Vector2.right, Vector2.one, Vector2.up };
            // Both triangles are wound clockwise as seen from -Z, which is the side facing a
            // camera whose rotation the quad copies.
            quad.triangles = new[] { 0,2,1, 0,3,2 };
            // White vertex colours leave the tint entirely to the property block.
            quad.colors = new Color[4] { Color.white,Color.white,Color.white,Color.white }; quad.RecalculateBounds();
            diskTexture = Texture(false); haloTexture = Texture(true);
            disk = new Material(DoctrineVFX.Material(Color.white)) { name = "DoctrineRadialGlow" };
            disk.mainTexture = diskTexture;
            // The halo is a copy of the disk that differs only in texture.
            halo = new Material(disk) { name = "DoctrineRadialHalo" }; halo.mainTexture = haloTexture;
        }
        private static Texture2D Texture(bool ring)
        {
            var texture = new Texture2D(64,64,TextureFormat.RGBA32,false) { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
            for(int y=0;y<64;y++) for(int x=0;x<64;x++) {
                // The radius is 0 at the texture centre (31.5, 31.5) and 1 at the middle of each
                // edge; the corners reach about 1.41.
                float radius = new Vector2((x-31.5f)/31.5f,(y-31.5f)/31.5f).magnitude;
                // The ring is a Gaussian band peaking at radius 0.64, cut to zero between 0.875
                // and 1. The disk falls off as (1 − r)^2.3, so r = 0.5 gives about 0.2 alpha.
                float alpha = ring ? Mathf.Exp(-Mathf.Pow((radius-.64f)/.18f,2)) * Mathf.Clamp01((1-radius)*8f)
                    : Mathf.Pow(Mathf.Clamp01(1-radius),2.3f);
                texture.SetPixel(x,y,new Color(1,1,1,alpha));
            }
            // Apply uploads the texture without mipmaps and marks it no longer readable.
            texture.Apply(false,true); return texture;
        }
        private void LateUpdate()
        {
            transform.localScale = new Vector3(size.x, size.y, 1f);
            // The alpha is tint × opacity × VFXScale clamped to 0 to 2; for example, 0.85 × 0.5 ×
            // 2 gives 0.85.
            var shaded = color; shaded.a *= opacity * Mathf.Clamp(Plugin.VFXScale.Value, 0f, 2f);
            // Both colour names are set so that either one the shader reads gets the tint.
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
        /// <summary>
        /// The creator sets origin and direction before Start runs.
        /// </summary>
        public Vector3 origin; public Vector3 direction; private Transform[] drones; private LineRenderer[] trails; private float age;
        private Vector3 destination; private Quaternion facing;
        private void Start()
        {
            // A near-zero direction falls back to forward; the direction is then renormalised
            // through the facing.
            facing = Quaternion.LookRotation(direction.sqrMagnitude > .001f ? direction : Vector3.forward);
            direction = facing * Vector3.forward;
            // The range is 3 + 0.65 × SwarmSpeed with negative speeds treated as 0; a speed of 10
            // gives 9.5 units.
            float range = 3f + Mathf.Max(0f, Plugin.SwarmSpeed.Value) * .65f;
            // A 0.65-radius sweep against world geometry stops the swarm 0.1 short of a hit, but
            // never closer than 0.25.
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
            // Twelve slots 30° apart form an ellipse, squashed to 0.75 in height, in the plane
            // facing the launch direction.
            float angle = i * Mathf.PI * 2f / 12f; var ring = facing * new Vector3(Mathf.Cos(angle),Mathf.Sin(angle)*.75f,0);
            var source = origin + ring * .7f;
            // Each drone starts 0.7 out on the ring and bows outward by sin(tπ), peaking at t =
            // 0.5 with an extra 1.2, 1.55 or 1.9 depending on i % 3.
            return Vector3.Lerp(source, destination, t) + ring * Mathf.Sin(t*Mathf.PI) * (1.2f + i%3*.35f);
        }
        private void Update()
        {
            // The flight completes 0.65 s after the first frame.
            if(drones == null) return; age += Time.deltaTime; float t = Mathf.Clamp01(age/.65f);
            for(int i=0;i<12;i++)
            {
                // A sample 0.02 later in t gives each drone its heading.
                var p = Point(t,i); var ahead = Point(Mathf.Min(1,t+.02f),i) - p;
                drones[i].position = p; if(ahead.sqrMagnitude > .001f) drones[i].rotation = Quaternion.LookRotation(ahead);
                drones[i].localScale = Vector3.one * Mathf.Lerp(1,.45f,t);
                // Each trail's ten points trail back 0.026 in t apart, clamped at the start, and
                // are given in this object's local space.
                for(int s=0;s<10;s++) trails[i].SetPosition(s,transform.InverseTransformPoint(Point(Mathf.Max(0,t-s*.026f),i)));
            }
            // A pink burst marks the destination before the launch object removes itself.
            if(t>=1) { DoctrineVFX.Burst(destination,1.4f,DoctrineVFX.Pink); Destroy(gameObject); }
        }
    }
    public sealed class InfusedPiercingTrace : MonoBehaviour
    {
        public Vector3 from; public Vector3 to; private float age; private float distance;
        private LineRenderer[] ribbons; private int points; private Vector3[] positions;
        private void Start()
        {
            // Length is capped at 2000 units.
            var direction = (to-from).normalized; distance = Mathf.Min(Vector3.Distance(from,to),2000f);
            transform.position=from; transform.rotation=Quaternion.LookRotation(direction.sqrMagnitude>.001f?direction:Vector3.forward);
            // There is one point per 2 units, clamped to 16–96; 50 units gives 25 points and 300
            // gives 96.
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
                    // Four ribbons a quarter turn apart make six full turns over the length. The
                    // radius widens from 0.4 to 0.4 + InfusedRadius with progress, and ramps up
                    // along a sine over the first 3 units so the spiral starts at the origin
                    // point.
                    float t=i/(float)(points-1),z=t*distance,a=t*Mathf.PI*12+r*Mathf.PI*.5f,radius=(.4f+progress*Plugin.InfusedRadius.Value)*Mathf.Sin(Mathf.Min(1,t*distance/3)*Mathf.PI*.5f);
                    positions[i]=new Vector3(Mathf.Cos(a)*radius,Mathf.Sin(a)*radius,z);
                }
                ribbons[r].SetPositions(positions);
                // Alpha fades from 0.8 to 0 over the 0.24 s life.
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
                // Two arcs half a turn apart each span 2.5 radians from a 0.2 offset. Their radius
                // grows from 0.55 to 1.1 as alpha fades over 0.3 s.
                for(int i=0;i<20;i++) { float a=r*Mathf.PI+.2f+i*2.5f/19f,b=.55f+p*.55f;arcs[r].SetPosition(i,new Vector3(Mathf.Cos(a)*b,Mathf.Sin(a)*b,0)); }
                var c=color;c.a=1-p;arcs[r].startColor=arcs[r].endColor=c;
            }
        }
        private void Update() { if(arcs == null) return; age += Time.deltaTime; var p=Mathf.Clamp01(age/.3f);Draw(p);if(p>=1)Destroy(gameObject); }
    }
    // A broad purple haze around the arrival pose.
    public sealed class EntranceMist : MonoBehaviour
    {
        /// <summary>
        /// The pose is assigned by whoever adds this component; without it the mist stays still.
        /// </summary>
        internal DoctrinePose pose; private SoftGlow[] puffs;
        private void Start()
        { puffs = new SoftGlow[12]; for(int i=0;i<puffs.Length;i++) { puffs[i] = SoftGlow.Mist(transform); puffs[i].gameObject.name = "DoctrineEntranceMist"; } }
        private void LateUpdate()
        {
            if(puffs == null || !pose) return;
            float age = pose.EntranceAge;
            // Full strength lasts to an entrance age of 0.5 s, then eases to 0 by 1.9 s.
            float strength = 1 - Mathf.SmoothStep(0, 1, Mathf.Clamp01((age - .5f) / 1.4f));
            for(int i=0;i<puffs.Length;i++)
            {
                // Once faded, the puffs are hidden and skipped.
                var puff = puffs[i]; puff.gameObject.SetActive(strength > .001f);
                if(strength <= .001f) continue;
                float angle = i * Mathf.PI * 2f / puffs.Length + age * .7f;
                // The puffs circle at radius 0.33 and turn 0.7 rad/s, stacked at heights 0.35,
                // 0.77, 1.19 and 1.61 by i % 4 with a slight bob.
                puff.transform.localPosition = new Vector3(Mathf.Cos(angle)*.33f, .35f + i%4*.42f + Mathf.Sin(angle)*.07f, Mathf.Sin(angle)*.33f);
                puff.opacity = strength; puff.size = new Vector2(.95f+age*.14f,1.25f+age*.1f);
            }
        }
    }
}
