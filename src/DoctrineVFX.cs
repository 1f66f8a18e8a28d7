/*
 * Builds the visuals for scepter shots, impacts, infusion and drone deployment. Server-side
 * helpers pack each event into EffectData, with a kind code in genericUInt, and spawn one
 * networked effect prefab. On each client, DoctrineCombatEffect reads that code and attaches the
 * matching component, which animates and then destroys itself. Line and Circle build every
 * LineRenderer from a per-color material cache. Impacts are capped per physics tick, EnergyBurst
 * objects are pooled, and Dispose calls SoftGlow.Dispose and destroys the cached materials.
 */
using System;
using System.Collections.Generic;
using RoR2;
using UnityEngine;
namespace DoctrineMod
{
    internal static class DoctrineVFX
    {
        /// <summary>
        /// Send uses Pink for damaging effects and Gold for healing ones; White is the bright core
        /// of trails, flares and rings.
        /// </summary>
        internal static readonly Color Pink = new Color(1f, 0.035f, 0.42f);
        internal static readonly Color Gold = new Color(1f, 0.70f, 0.13f);
        internal static readonly Color White = new Color(1f, 0.88f, 0.97f);
        /// <summary>
        /// Keyed by Color, but every entry gets the same setup; the visible tint comes from vertex
        /// colors set in Line.
        /// </summary>
        private static readonly Dictionary<Color, Material> materials = new Dictionary<Color, Material>();
        /// <summary>
        /// Together with impactTick, counts Impact calls within one Time.fixedTime value; the -1
        /// start makes the first call always reset the count.
        /// </summary>
        private static int impactCount;
        private static float impactTick = -1f;
        /// <summary>
        /// Returns the scepter tip transform, or null when the body, its model, or a tip child is
        /// missing. A cache component is added to the body on first use, so the hierarchy search
        /// runs once per model rather than once per shot.
        /// </summary>
        internal static Transform Muzzle(CharacterBody body)
        {
            if (!body || !body.modelLocator || !body.modelLocator.modelTransform) return null;
            var cache = body.GetComponent<DoctrineMuzzleCache>();
            if (!cache) cache = body.gameObject.AddComponent<DoctrineMuzzleCache>();
            return cache.Resolve(body.modelLocator.modelTransform);
        }
        /// <summary>
        /// Runs only on the server. genericUInt carries the kind, which DoctrineCombatEffect reads
        /// as 0 trail, 1 impact, 2 drone deployment or 3 deploy gesture. start carries the end
        /// point, and the networked reference lets clients resolve the body. The rotation falls
        /// back to forward when the points are within about 0.03 units (sqrMagnitude .001).
        /// </summary>
        internal static void Send(uint kind, Vector3 from, Vector3 to, bool infused, bool healing, CharacterBody target)
        {
            if (!UnityEngine.Networking.NetworkServer.active || !Plugin.CombatEffect) return;
            var data = new EffectData { origin = from, start = to, genericUInt = kind, genericBool = infused,
                color = healing ? Gold : Pink,
                rotation = Quaternion.LookRotation((to - from).sqrMagnitude > .001f ? (to - from).normalized : Vector3.forward) };
            if (target) data.SetNetworkedObjectReference(target.gameObject);
            EffectManager.SpawnEffect(Plugin.CombatEffect, data, true);
        }
        /// <summary>
        /// body must be non-null, because the fallback reads its corePosition. genericFloat stays
        /// 0, so clients play no weapon hit sound and set no hit marker.
        /// </summary>
        internal static void Shot(CharacterBody body, Vector3 end, bool infused)
        {
            var muzzle = Muzzle(body);
            Send(0, muzzle ? muzzle.position : body.corePosition, end, infused, false, body);
        }

        /// <summary>
        /// Like Shot, but mask travels in genericFloat. Bit 1 requests the damage hit sound and bit
        /// 2 the healing one, so a mask of 3 plays both at reduced volume. body must be non-null.
        /// </summary>
        internal static void ShotResult(CharacterBody body, Vector3 end, bool infused, int mask)
        {
            if (!UnityEngine.Networking.NetworkServer.active || !Plugin.CombatEffect) return;
            var muzzle = Muzzle(body);
            var data = new EffectData { origin = muzzle ? muzzle.position : body.corePosition, start = end, genericUInt = 0,
                genericBool = infused, genericFloat = mask };
            data.SetNetworkedObjectReference(body.gameObject);
            EffectManager.SpawnEffect(Plugin.CombatEffect, data, true);
        }
        /// <summary>
        /// The count resets whenever fixedTime changes. If 20 impacts land in one tick, only the
        /// first 12 are sent and the rest are dropped. direction only sets the effect's
        /// orientation.
        /// </summary>
        internal static void Impact(Vector3 point, Vector3 direction, bool infused, bool healing)
        {
            if (impactTick != Time.fixedTime) { impactTick = Time.fixedTime; impactCount = 0; }
            if (impactCount++ < 12) Send(1, point, point + direction, infused, healing, null);
        }
        /// <summary>
        /// Always gold, because healing is passed as true. The target is referenced so clients can
        /// follow it while it moves.
        /// </summary>
        internal static void Deploy(CharacterBody owner, CharacterBody target, bool infused)
        {
            Send(2, owner.corePosition, target.corePosition, infused, true, target);
        }
        /// <summary>
        /// Skipped on headless instances. The component check keeps a body to a single InfuseGlow.
        /// </summary>
        internal static void BeginInfuse(CharacterBody body)
        {
            if (Application.isBatchMode) return;
            if (!body.GetComponent<InfuseGlow>()) body.gameObject.AddComponent<InfuseGlow>();
        }

        /// <summary>
        /// The body with authority checks Infusion.Ready locally, and other clients rely on the
        /// replicated Infused buff. A null body gives false.
        /// </summary>
        internal static bool InfuseVisible(CharacterBody body)
        {
            return body && (RoR2.Util.HasEffectiveAuthority(body.gameObject)
                ? Infusion.Ready(body) : body.HasBuff(Plugin.Infused));
        }

        /// <summary>
        /// Copies the tracer material with a white texture, additive blending (SrcAlpha, One), no
        /// culling and no depth write. LineRenderer vertex colors and alpha then define the look.
        /// The cache lookup also rejects entries whose material has been destroyed.
        /// </summary>
        internal static Material Material(Color color)
        {
            if (materials.TryGetValue(color, out Material material) && material) return material;
            // Blocks on the asset load, but only when a color misses the cache.
            var source = UnityEngine.AddressableAssets.Addressables.LoadAssetAsync<Material>(
                "RoR2/Base/Common/VFX/matTracer.mat").WaitForCompletion();
            material = new Material(source) { name = "DoctrineSoftEnergy" };
            material.SetTexture("_MainTex", Texture2D.whiteTexture);
            if (material.HasProperty("_SrcBlend")) material.SetFloat("_SrcBlend", (float)UnityEngine.Rendering.BlendMode.SrcAlpha);
            if (material.HasProperty("_DstBlend")) material.SetFloat("_DstBlend", (float)UnityEngine.Rendering.BlendMode.One);
            if (material.HasProperty("_Cull")) material.SetFloat("_Cull", (float)UnityEngine.Rendering.CullMode.Off);
            if (material.HasProperty("_ZWrite")) material.SetFloat("_ZWrite", 0f);
            if (material.HasProperty("_VertexColorOn")) material.SetFloat("_VertexColorOn", 1f);
            material.EnableKeyword("VERTEXCOLOR");
            material.EnableKeyword("DISABLEREMAP");
            material.DisableKeyword("CALCTEXTUREALPHA");
            material.DisableKeyword("VERTEXALPHA");
            material.DisableKeyword("USE_CLOUDS");
            material.DisableKeyword("FADECLOSE");
            material.DisableKeyword("_ALPHATEST_ON");
            if (material.HasProperty("_DisableRemapOn")) material.SetFloat("_DisableRemapOn", 1f);
            if (material.HasProperty("_Boost")) material.SetFloat("_Boost", 1f);
            if (material.HasProperty("_AlphaBoost")) material.SetFloat("_AlphaBoost", 1f);
            if (material.HasProperty("_AlphaBias")) material.SetFloat("_AlphaBias", 0f);
            if (material.HasProperty("_TintColor")) material.SetColor("_TintColor", Color.white);
            if (material.HasProperty("_Color")) material.SetColor("_Color", Color.white);
            materials[color] = material;
            return material;
        }
        /// <summary>
        /// Uses local space, so the points move with the parent. Width is scaled by the VFXScale
        /// setting. Callers fill in all count positions themselves.
        /// </summary>
        internal static LineRenderer Line(Transform parent, Color color, float width, int count, bool loop)
        {
            var go = new GameObject("DoctrineEnergyLine");
            go.transform.SetParent(parent, false);
            var line = go.AddComponent<LineRenderer>();
            line.useWorldSpace = false;
            line.sharedMaterial = Material(color);
            line.positionCount = count;
            line.loop = loop;
            line.startWidth = line.endWidth = width * Plugin.VFXScale.Value;
            line.startColor = line.endColor = color;
            line.numCapVertices = 3;
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            line.receiveShadows = false;
            return line;
        }
        /// <summary>
        /// Spaces the points evenly around a circle: plane 0 is XY, 1 is XZ and any other value is
        /// YZ. With 32 points each step is 11.25°, and rotation shifts the starting angle. A looped
        /// line closes the last point back to the first.
        /// </summary>
        internal static void Circle(LineRenderer line, float radius, int plane, float rotation)
        {
            for (int i = 0; i < line.positionCount; i++)
            {
                float angle = i * Mathf.PI * 2f / line.positionCount + rotation;
                float a = Mathf.Cos(angle) * radius;
                float b = Mathf.Sin(angle) * radius;
                line.SetPosition(i, plane == 1 ? new Vector3(a, 0f, b) :
                    plane == 0 ? new Vector3(a, b, 0f) : new Vector3(0f, a, b));
            }
        }
        internal static GameObject Burst(Vector3 point, float radius, Color color)
        {
            return EnergyBurst.Rent(point, radius, color);
        }
        /// <summary>
        /// Clearing the cache makes the next Material call rebuild from the asset.
        /// </summary>
        internal static void Dispose()
        {
            SoftGlow.Dispose();
            foreach (var material in materials.Values) if (material) UnityEngine.Object.Destroy(material);
            materials.Clear();
        }
    }

    /// <summary>
    /// Rescans when the model transform changes or the cached tip has been destroyed. If no tip
    /// exists, tip stays null, so every call scans again.
    /// </summary>
    public sealed class DoctrineMuzzleCache : MonoBehaviour
    {
        private Transform model, tip;
        internal Transform Resolve(Transform current)
        {
            if (model != current || !tip)
            {
                model = current;
                tip = null;
                foreach (var transform in current.GetComponentsInChildren<Transform>())
                    if (transform.name == "DoctrineScepterTip") { tip = transform; break; }
            }
            return tip;
        }
    }

    /// <summary>
    /// Runs on each client when the networked effect spawns. Kinds 0 and 2 keep this object alive
    /// until their component destroys it. Kinds 1 and 3 destroy it at once, as does any unknown
    /// kind or missing data.
    /// </summary>
    public sealed class DoctrineCombatEffect : MonoBehaviour
    {
        private void Start()
        {
            if (Application.isBatchMode) { Destroy(gameObject); return; }
            var data = GetComponent<EffectComponent>().effectData;
            if (data == null) { Destroy(gameObject); return; }
            var reference = data.ResolveNetworkedObjectReference();
            var body = reference ? reference.GetComponent<CharacterBody>() : null;
            if (data.genericUInt == 0)
            {
                // Resolves the muzzle again from the client's own model, falling back to the
                // server's origin.
                var muzzle = DoctrineVFX.Muzzle(body);
                var from = muzzle ? muzzle.position : data.origin;
                var trail = gameObject.AddComponent<ScepterTrail>();
                trail.from = from; trail.to = data.start; trail.infused = data.genericBool;
                // The rounded mask from ShotResult, or 0 when Shot sent the effect.
                int code = Mathf.RoundToInt(data.genericFloat);
                DoctrineAudio.Play(data.genericBool ? DoctrineSound.InfusedShot : DoctrineSound.Primary, from);
                // When both bits are set, each sound plays at .46 instead of .65.
                float volume = code == 3 ? .46f : .65f;
                if ((code & 1) != 0) WeaponAudio.Play(data.genericBool, false, from, volume);
                if ((code & 2) != 0) WeaponAudio.Play(data.genericBool, true, from, volume);
                // The hit marker applies only to the locally controlled player. HitHealing is true
                // only for code 2, a healing hit with no damage hit.
                if (code != 0 && body && body.isPlayerControlled && RoR2.Util.HasEffectiveAuthority(body.gameObject))
                {
                    var controller = body.GetComponent<DoctrineController>();
                    if (controller) { controller.HitUntil = Time.unscaledTime + .18f;
                        controller.HitHealing = code == 2; }
                }
                // Rent resets duration and intensity to their defaults, so these overrides must
                // follow it, giving a short .08 s muzzle flash.
                var flash = DoctrineVFX.Burst(from, data.genericBool ? .22f : .12f, DoctrineVFX.Pink)
                    .GetComponent<EnergyBurst>();
                flash.duration = .08f; flash.intensity = .38f;
            }
            else if (data.genericUInt == 1)
            {
                // data.color is gold for healing and pink for damage. The piercing impact object
                // outlives this effect and manages itself.
                DoctrineVFX.Burst(data.origin, data.genericBool ? .85f : .8f, data.color);
                if (data.genericBool)
                    new GameObject("DoctrinePiercingImpact") { transform = { position = data.origin, rotation = data.rotation } }
                        .AddComponent<PiercingImpact>().color = data.color;
                Destroy(gameObject);
            }
            else if (data.genericUInt == 2)
            {
                var deployment = gameObject.AddComponent<DroneDeployment>();
                deployment.target = body; deployment.from = data.origin; deployment.infused = data.genericBool;
            }
            else if (data.genericUInt == 3)
            {
                DoctrineAudio.Play(DoctrineSound.Drones, data.origin);
                // Faces the gesture from origin toward start.
                if (body) DoctrinePose.Play(body, DoctrineGesture.Deploy, .70f, (data.start - data.origin).normalized);
                Destroy(gameObject);
            }
            else Destroy(gameObject);
        }
    }

    /// <summary>
    /// Draws an outer colored line and a white inner core along local forward from from to to, then
    /// fades both over .19 s, or .26 s when infused.
    /// </summary>
    public sealed class ScepterTrail : MonoBehaviour
    {
        public Vector3 from, to;
        public bool infused;
        private LineRenderer outer, inner;
        private float age, lifetime;
        private void Start()
        {
            // Start runs after DoctrineCombatEffect has assigned from, to and infused, because
            // Unity defers Start until after the adding method returns.
            lifetime = infused ? .26f : .19f;
            transform.position = from;
            Vector3 direction = to - from;
            transform.rotation = Quaternion.LookRotation(direction.sqrMagnitude > .001f ? direction : Vector3.forward);
            // Caps the trail at 2000 units. Point 0 stays at the local origin, which is from.
            float length = Mathf.Min(direction.magnitude, 2000f);
            outer = DoctrineVFX.Line(transform, infused ? DoctrineVFX.Pink : DoctrineVFX.Gold, infused ? 1.25f : .22f, 2, false);
            inner = DoctrineVFX.Line(transform, DoctrineVFX.White, infused ? .18f : .075f, 2, false);
            outer.SetPosition(1, Vector3.forward * length); inner.SetPosition(1, Vector3.forward * length);
            // The piercing trace is a separate, unparented object, so it is not removed when this
            // trail is.
            if (infused)
            {
                var pierce = new GameObject("DoctrineInstantPiercingTrace");
                var visual = pierce.AddComponent<InfusedPiercingTrace>();
                visual.from = from;
                visual.to = to;
            }
        }
        private void Update()
        {
            if (!outer) return;
            age += Time.deltaTime;
            // t falls from 1 to 0. For example, at age .095 of a .19 lifetime t is .5.
            float t = Mathf.Clamp01(1f - age / lifetime);
            Fade(outer, infused ? DoctrineVFX.Pink : DoctrineVFX.Gold, t);
            Fade(inner, DoctrineVFX.White, t);
            if (age >= lifetime) Destroy(gameObject);
        }
        private static void Fade(LineRenderer line, Color color, float alpha)
        {
            color.a = alpha; line.startColor = line.endColor = color;
            // The width floor of .08 keeps the line visible until the object is destroyed.
            line.widthMultiplier = Mathf.Max(.08f, alpha);
        }
    }

    /// <summary>
    /// Pooled radial flash with a soft glow, a white horizontal flare and four kinked shards. Start
    /// builds these children once per object; Update animates them and returns the object to the
    /// pool when done.
    /// </summary>
    public sealed class EnergyBurst : MonoBehaviour
    {
        public float radius;
        public Color color;
        public float duration = .36f;
        public float intensity = 1f;
        private float age;
        private LineRenderer[] shards;
        private SoftGlow glow, flare;
        private Vector3[] directions;
        private static readonly Queue<EnergyBurst> pool = new Queue<EnergyBurst>();
        internal static GameObject Rent(Vector3 point, float radius, Color color)
        {
            EnergyBurst burst = null;
            while (pool.Count > 0 && !burst) burst = pool.Dequeue();
            if (!burst) burst = new GameObject("DoctrineRadialFlash").AddComponent<EnergyBurst>();
            burst.age = 0f; burst.duration = .36f; burst.intensity = 1f;
            burst.radius = radius; burst.color = color; burst.transform.position = point;
            // A freshly created burst has no glow yet, and its Start builds one from the values
            // set here. A reused burst is resized instead, and its opacities are zeroed until the
            // next Update.
            if (burst.glow)
            {
                burst.glow.color = color;
                burst.glow.size = new Vector2(radius * 3, radius * 3);
                burst.flare.size = new Vector2(radius * 4, radius * .22f);
                burst.glow.opacity = burst.flare.opacity = 0;
            }
            burst.gameObject.SetActive(true);
            return burst.gameObject;
        }
        private void Start()
        {
            glow = SoftGlow.Create(transform, color, new Vector2(radius * 3, radius * 3), false);
            flare = SoftGlow.Create(transform, DoctrineVFX.White, new Vector2(radius * 4, radius * .22f), false);
            shards = new LineRenderer[4]; directions = new Vector3[shards.Length];
            for (int i = 0; i < shards.Length; i++)
            {
                // Steps by about 2.4 radians so the four shard directions do not line up. Shards 0
                // and 3 use the burst color, while 1 and 2 are violet.
                float a = i * 2.399963f;
                directions[i] = new Vector3(Mathf.Cos(a), Mathf.Sin(a), Mathf.Sin(a * 2.3f)).normalized;
                shards[i] = DoctrineVFX.Line(transform, i % 3 == 0 ? color : new Color(.56f, .04f, 1f), .075f, 3, false);
            }
        }

        private void Update()
        {
            if (shards == null) return;
            age += Time.deltaTime;
            float progress = Mathf.Clamp01(age / duration);
            // fade goes from intensity down to 0. The flare uses fade squared, so it dies faster
            // than the glow.
            float fade = (1f - progress) * intensity;
            glow.opacity = fade * .65f; flare.opacity = fade * fade;
            for (int i = 0; i < shards.Length; i++)
            {
                Vector3 direction = directions[i];
                Vector3 side = Vector3.Cross(direction, Vector3.up).normalized;
                // Shards travel outward from .25 to 1.5 of the radius; at radius .8 that is .2 to
                // 1.2 units.
                float distance = radius * (.25f + progress * 1.25f);
                shards[i].SetPosition(0, direction * distance);
                // The middle point is pushed sideways to kink the shard, and the tip extension
                // shrinks with fade.
                shards[i].SetPosition(1, direction * (distance + radius * .3f * fade) +
                    side * radius * .15f * fade);
                shards[i].SetPosition(2, direction * (distance + radius * .42f * fade));
                var color = i % 3 == 0 ? this.color : new Color(.56f, .04f, 1f); color.a = fade;
                shards[i].startColor = shards[i].endColor = color; shards[i].widthMultiplier = fade;
            }
            if (progress >= 1f)
            {
                // At most 64 bursts wait in the pool, and any beyond that are destroyed.
                if (pool.Count < 64) { gameObject.SetActive(false); pool.Enqueue(this); }
                else UnityEngine.Object.Destroy(gameObject);
            }
        }
    }

    /// <summary>
    /// Shows three spinning rings and a glow at the muzzle, a body-sized aura, and a fresnel
    /// overlay on the character model. It removes itself once infusion is no longer visible or the
    /// body dies, and OnDestroy tears down what Start created.
    /// </summary>
    public sealed class InfuseGlow : MonoBehaviour
    {
        private CharacterBody body;
        private GameObject glow, aura;
        private LineRenderer[] rings;
        private SoftGlow energy, bodyEnergy;
        private float age;
        private TemporaryOverlayInstance bodyOverlay;
        private Material bodyMaterial;
        private void Start()
        {
            body = GetComponent<CharacterBody>();
            DoctrineAudio.Play(DoctrineSound.Infuse, body.corePosition);
            glow = new GameObject("DoctrineHeldInfusion");
            rings = new LineRenderer[3];
            for (int i = 0; i < 3; i++)
                rings[i] = DoctrineVFX.Line(glow.transform, i == 2 ? DoctrineVFX.Gold : DoctrineVFX.Pink, .014f, 32, true);
            energy = SoftGlow.Create(glow.transform, new Color(1, .02f, .45f, .45f), Vector2.one * .45f, false);
            aura = new GameObject("DoctrineInfusedBodyAura");
            bodyEnergy = SoftGlow.Create(aura.transform, new Color(.85f, .025f, 1f, .35f), new Vector2(2.1f, 2.8f), false);
            var model = body.modelLocator && body.modelLocator.modelTransform
                ? body.modelLocator.modelTransform.GetComponent<CharacterModel>() : null;
            if (model)
            {
                // Works on a private copy so the overlay settings do not alter the cached material
                // shared by lines. OnDestroy destroys the copy.
                bodyMaterial = new Material(DoctrineVFX.Material(Color.white))
                { name = "DoctrineInfusedBodyOverlay" };
                bodyMaterial.DisableKeyword("VERTEXCOLOR");
                if (bodyMaterial.HasProperty("_VertexColorOn")) bodyMaterial.SetFloat("_VertexColorOn", 0f);
                if (bodyMaterial.HasProperty("_ZTest")) bodyMaterial.SetFloat(
                    "_ZTest", (float)UnityEngine.Rendering.CompareFunction.LessEqual);
                bodyMaterial.SetColor("_TintColor", new Color(1f, .035f, .5f, .24f));
                bodyMaterial.EnableKeyword("FRESNEL");
                if (bodyMaterial.HasProperty("_FresnelPower")) bodyMaterial.SetFloat("_FresnelPower", 2f);
                bodyOverlay = TemporaryOverlayManager.AddOverlay(gameObject);
                bodyOverlay.originalMaterial = bodyMaterial;
                // The overlay never ends on its own; only OnDestroy removes it.
                bodyOverlay.duration = float.PositiveInfinity;
                bodyOverlay.animateShaderAlpha = false;
                bodyOverlay.destroyComponentOnEnd = false;
                bodyOverlay.AddToCharacterModel(model);
            }
        }
        private void LateUpdate()
        {
            // Destroying only this component triggers OnDestroy, which cleans up the separate glow
            // and aura objects.
            if (!body || !body.healthComponent.alive || !DoctrineVFX.InfuseVisible(body)) { Destroy(this); return; }
            age += Time.deltaTime;
            var muzzle = DoctrineVFX.Muzzle(body);
            glow.transform.position = muzzle ? muzzle.position : body.corePosition + body.inputBank.aimDirection * .8f;
            var controller = body.GetComponent<DoctrineController>();
            // Charge drops to 0 on a shot and climbs back to 1 over .22 s. Without a controller it
            // stays full.
            float charge = controller ? Mathf.Clamp01((Time.time - controller.LastShotTime) / .22f) : 1f;
            for (int i = 0; i < 3; i++)
            {
                // At full charge ring 1 has radius .11 ±.008, and at zero charge about .0715. The
                // rings spin at 1.2, 1.6 and 2.0 radians per second.
                DoctrineVFX.Circle(rings[i], (.085f + i * .025f + Mathf.Sin(age * 7f) * .008f) * (.65f + .35f * charge),
                    i, age * (1.2f + i * .4f));
                var color = i == 2 ? DoctrineVFX.Gold : DoctrineVFX.Pink; color.a = .4f * charge;
                rings[i].startColor = rings[i].endColor = color;
            }
            energy.opacity = (.35f + Mathf.Sin(age * 7f) * .06f) * charge;
            aura.transform.position = body.corePosition;
            bodyEnergy.opacity = .28f + Mathf.Sin(age * 5f) * .04f;
        }
        private void OnDestroy()
        {
            if (bodyOverlay != null) bodyOverlay.Destroy();
            if (bodyMaterial) Destroy(bodyMaterial);
            if (glow) Destroy(glow);
            if (aura) Destroy(aura);
        }
    }

    /// <summary>
    /// Flies two drones, or three when infused, from the owner to the target along arcs. Each drone
    /// drags an eight-point trail. A gold burst fires on arrival, and everything is removed if the
    /// target dies first.
    /// </summary>
    public sealed class DroneDeployment : MonoBehaviour
    {
        public CharacterBody target;
        public Vector3 from;
        public bool infused;
        private Transform[] drones;
        private LineRenderer[] trails;
        private Vector3 origin;
        private float age, duration;
        private void Start()
        {
            origin = from;
            // Flight time is distance/60 clamped to .35–.75 s: 30 units gives .5 s, 10 units .35 s
            // and 100 units .75 s.
            duration = Mathf.Clamp(Vector3.Distance(from, target ? target.corePosition : from) / 60f, .35f, .75f);
            drones = new Transform[infused ? 3 : 2];
            trails = new LineRenderer[drones.Length];
            for (int i = 0; i < drones.Length; i++)
            {
                drones[i] = Art.MakeDrone().transform;
                drones[i].SetParent(transform, false);
                drones[i].localScale = Vector3.one * 1.35f;
                trails[i] = DoctrineVFX.Line(transform, infused ? DoctrineVFX.Pink : DoctrineVFX.Gold, .065f, 8, false);
            }
            DoctrineVFX.Burst(origin, infused ? 1.5f : .75f, DoctrineVFX.Gold);
        }
        /// <summary>
        /// The anchor sits .8 above the target's core, and each drone keeps a constant .45 offset
        /// fanned evenly around Y. Beyond 55 units the flight starts 3 units behind the target's
        /// aim and 1 up instead of at the origin. A missing target makes the anchor the origin, so
        /// that branch is skipped. The sine term lifts the path 1.2 units at mid-flight.
        /// </summary>
        private Vector3 Point(float t, int index)
        {
            Vector3 anchor = target ? target.corePosition + Vector3.up * .8f : origin;
            var side = Quaternion.Euler(0f, index * 360f / drones.Length, 0f) * Vector3.right * .45f;
            var arc = Vector3.Distance(origin, anchor) > 55f ? anchor - target.inputBank.aimDirection * 3f + Vector3.up : origin;
            return Vector3.Lerp(arc, anchor + side, t) + Vector3.up * Mathf.Sin(t * Mathf.PI) * 1.2f + side * (1f - t);
        }
        private void Update()
        {
            if (drones == null) return;
            if (!target || !target.healthComponent.alive) { Destroy(gameObject); return; }
            age += Time.deltaTime;
            float t = Mathf.Clamp01(age / duration);
            for (int i = 0; i < drones.Length; i++)
            {
                drones[i].position = Point(t, i);
                // Looks .05 ahead to face along the path. At t=1 the direction is zero, so the
                // last rotation is kept.
                var direction = Point(Mathf.Min(1f, t + .05f), i) - drones[i].position;
                if (direction.sqrMagnitude > .001f) drones[i].rotation = Quaternion.LookRotation(direction);
                // Point j lags j×.035 in t and is converted to local space to match the line.
                // Early in flight the clamp bunches the trailing points at the start.
                for (int j = 0; j < 8; j++) trails[i].SetPosition(j, transform.InverseTransformPoint(Point(Mathf.Clamp01(t - j * .035f), i)));
            }
            // The arrival burst fires at the target's current core position.
            if (t >= 1f) { DoctrineVFX.Burst(target.corePosition, .95f, DoctrineVFX.Gold); Destroy(gameObject); }
        }
    }
}
