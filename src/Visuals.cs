/*
 * Builds the mod's procedural visuals, its audio and several HUD overlays. MeshMaker collects
 * vertices, UVs, bone weights and per-submesh triangles through Shape, Segment and Cape, then
 * Finish packs them into one skinned Mesh with bind poses taken from the bones' current pose.
 * OrbitingDrones and DroneVisual place drone models around a body each frame; DroneVisual also
 * heals on the server while the body has the Invigorated buff. DoctrineAudio is a single host that
 * loads sound banks and spawns short-lived source objects, and each source's DoctrineVoice keeps
 * its volume current and stops its event when destroyed. A Harmony postfix puts a striped overlay
 * on the boss health bar, DoctrineCrosshair builds a hollow-ring crosshair prefab, and
 * DroneTargetHints marks allies.
 */
using BepInEx;
using Path = System.IO.Path;
using HarmonyLib;
using RoR2;
using RoR2.Skills;
using RoR2.Audio;
using RoR2.UI;
using System;
using System.Linq;
using System.Reflection;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using R2API;

namespace DoctrineMod
{
    /// <summary>
    /// Keeps vertices, uvs and weights as parallel lists with one entry per vertex. Triangles are
    /// stored per submesh and offset into the shared vertex list.
    /// </summary>
    internal sealed class MeshMaker
    {
        readonly Transform model;
        /// <summary>
        /// The order of this array sets the bone indices written into weights and the order of the
        /// bind poses in Finish.
        /// </summary>
        readonly Transform[] bones;
        readonly List<Vector3> vertices = new List<Vector3>();
        readonly List<Vector2> uvs = new List<Vector2>();
        readonly List<BoneWeight> weights = new List<BoneWeight>();
        /// <summary>
        /// Eight submesh slots, so a material argument must be 0 to 7 or the indexing throws.
        /// Finish only uses the first materialCount of them.
        /// </summary>
        readonly List<int>[] triangles = new List<int>[8];

        internal MeshMaker(Transform model, Transform[] bones)
        {
            this.model = model;
            this.bones = bones;
            for (int i = 0; i < triangles.Length; i++)
                triangles[i] = new List<int>();
        }

        /// <summary>
        /// Tries an exact match against lowercased bone names for every name in order, and only
        /// then tries substring matches, so names should be passed in lowercase. For example, with
        /// bones Root, UpperChest and Spine, Find("chest", "spine") returns 2, because the exact
        /// match on spine beats the substring match on chest. With no match at all it returns 0,
        /// the first bone.
        /// </summary>
        internal int Find(params string[] names)
        {
            foreach (string name in names)
            {
                for (int i = 0; i < bones.Length; i++)
                    if (bones[i].name.ToLowerInvariant() == name)
                        return i;
            }
            foreach (string name in names)
            {
                for (int i = 0; i < bones.Length; i++)
                    if (bones[i].name.ToLowerInvariant().Contains(name))
                        return i;
            }
            return 0;
        }

        /// <summary>
        /// Gives the bone's position in model space, the space all vertices here are built in.
        /// </summary>
        internal Vector3 Position(int bone)
        {
            return model.InverseTransformPoint(bones[bone].position);
        }

        /// <summary>
        /// Each primitive vertex is scaled, then rotated, then offset by center, and is weighted
        /// fully to one bone. UVs fall back to zero when the primitive's UV count does not match
        /// its vertex count.
        /// </summary>
        internal void Shape(Mesh primitive, Vector3 center, Vector3 scale, Quaternion rotation, int bone, int material = 0)
        {
            int start = vertices.Count;
            Vector3[] source = primitive.vertices;
            Vector2[] sourceUV = primitive.uv;
            for (int i = 0; i < source.Length; i++)
            {
                vertices.Add(center + rotation * Vector3.Scale(source[i], scale));
                uvs.Add(sourceUV.Length == source.Length ? sourceUV[i] : Vector2.zero);
                weights.Add(new BoneWeight { boneIndex0 = bone, weight0 = 1f });
            }
            int[] sourceTriangles = primitive.triangles;
            for (int i = 0; i < sourceTriangles.Length; i += 3)
            {
                triangles[material].Add(sourceTriangles[i] + start);
                // A negative product of the scale axes mirrors the shape and flips its winding, so
                // the second and third indices are swapped to keep faces pointing outward. For
                // example, scale (1, -1, 1) gives the order i, i+2, i+1.
                triangles[material].Add(sourceTriangles[i + (scale.x * scale.y * scale.z < 0f ? 2 : 1)] + start);
                triangles[material].Add(sourceTriangles[i + (scale.x * scale.y * scale.z < 0f ? 1 : 2)] + start);
            }
        }

        /// <summary>
        /// Unity's cylinder primitive is 2 units tall along Y with a diameter of 1, so a Y scale of
        /// half the length spans from to to, and width becomes the diameter. For example, from
        /// (0,0,0) to (0,1,0) with width .1 gives scale (.1, .5, .1) centred at (0, .5, 0).
        /// </summary>
        internal void Segment(Vector3 from, Vector3 to, float width, int bone, int material = 0)
        {
            GameObject cylinder = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            Shape(cylinder.GetComponent<MeshFilter>().sharedMesh, (from + to) * .5f, new Vector3(width, (to - from).magnitude * .5f, width), Quaternion.FromToRotation(Vector3.up, to - from), bone, material);
            // The temporary object only supplies arrays that Shape has already copied, so it can
            // be destroyed right away.
            UnityEngine.Object.DestroyImmediate(cylinder);
        }

        /// <summary>
        /// Builds two 17 by 13 vertex grids, each made of 12 rows of 16 quads. The second grid is
        /// pushed .006 back, winds the other way and goes into submesh 6, so the front and back
        /// faces can use different materials. If the cape bones are missing, Find returns 0 for
        /// them.
        /// </summary>
        internal void Cape(Vector3 chest, Vector3 pelvis, int centreBone, int leftBone, int rightBone)
        {
            int middle = Find("doctrinecapemid"), lower = Find("doctrinecapehem");
            Vector3 top = chest + new Vector3(0f, .2f, -.12f);
            float bottom = pelvis.y - .87f;
            for (int half = 0; half < 2; half++)
            {
                int start = vertices.Count;
                for (int row = 0; row <= 12; row++)
                {
                    for (int column = 0; column <= 16; column++)
                    {
                        // depth runs from 0 at the top row to 1 at the hem, and side runs from -1
                        // at the left edge to 1 at the right.
                        float depth = row / 12f, side = column / 16f * 2f - 1f;
                        // The cape widens from a half-width of .3 at the shoulders to .44 at the
                        // hem.
                        float width = Mathf.Lerp(.3f, .44f, Mathf.SmoothStep(0f, 1f, depth));
                        // Makes three folds across the width, with an amplitude of zero at the top
                        // that grows toward the hem.
                        float fold = .023f * Mathf.Sin((side + 1f) * Mathf.PI * 3f) * Mathf.Sin(depth * Mathf.PI * .5f);
                        // The edges curl up by .045 times side squared times depth, and the z
                        // position moves back from the top toward pelvis.z - .34.
                        vertices.Add(new Vector3(top.x + side * width, Mathf.Lerp(top.y, bottom, depth) + .045f * side * side * depth, Mathf.Lerp(top.z, pelvis.z - .34f, depth) + fold + (half == 1 ? .006f : 0f)));
                        uvs.Add(new Vector2((side + 1f) * .5f, depth));
                        // Near the bottom edges, up to .7 of the weight moves to the side bones.
                        float joint = Mathf.SmoothStep(0f, 1f, Mathf.Abs(side)) * .7f * Mathf.SmoothStep(0f, 1f, depth);
                        // The centre, middle and lower weights are the quadratic Bernstein terms,
                        // which sum to 1 and are scaled by (1 - joint), so all four weights sum to
                        // 1. For example, depth .5 and side 0 give joint 0 and weights .25, .5,
                        // .25. On the top row the whole weight goes to centreBone.
                        weights.Add(new BoneWeight { boneIndex0 = centreBone, weight0 = (1f - depth) * (1f - depth) * (1f - joint), boneIndex1 = middle, weight1 = 2f * depth * (1f - depth) * (1f - joint), boneIndex2 = lower, weight2 = depth * depth * (1f - joint), boneIndex3 = side < 0f ? leftBone : rightBone, weight3 = joint });
                    }
                }
                for (int row = 0; row < 12; row++)
                    for (int column = 0; column < 16; column++)
                    {
                        // Each row holds 17 vertices, so the vertex below is at +17 and the
                        // diagonal one at +18.
                        int vertex = start + row * 17 + column;
                        if (half == 0)
                            triangles[0].AddRange(new[] { vertex, vertex + 1, vertex + 17, vertex + 1, vertex + 18, vertex + 17 });
                        else
                            triangles[6].AddRange(new[] { vertex, vertex + 17, vertex + 1, vertex + 1, vertex + 17, vertex + 18 });
                    }
            }
        }

        /// <summary>
        /// Only moves vertices that are fully bound through weight0 == 1, which means geometry from
        /// Shape and Segment. Blended cape vertices and anything added later are not affected.
        /// </summary>
        internal void ResizeBoneGeometry(int bone, Vector3 pivot, Vector3 scale)
        {
            for (int i = 0; i < vertices.Count; i++)
                if (weights[i].boneIndex0 == bone && weights[i].weight0 == 1f)
                    vertices[i] = pivot + Vector3.Scale(vertices[i] - pivot, scale);
        }

        /// <summary>
        /// Each bind pose maps model space into the bone's current local space, so the bones must
        /// be in their bind pose when this runs. materialCount must be 8 or less.
        /// </summary>
        internal Mesh Finish(int materialCount)
        {
            Mesh result = new Mesh
            {
                name = "DoctrineProceduralSkinnedMesh",
                vertices = vertices.ToArray(),
                uv = uvs.ToArray(),
                boneWeights = weights.ToArray(),
                bindposes = bones.Select(b => b.worldToLocalMatrix * model.localToWorldMatrix).ToArray(),
                subMeshCount = materialCount
            };
            for (int i = 0; i < materialCount; i++)
                result.SetTriangles(triangles[i].ToArray(), i);
            // Normals are computed here because Shape copies no normals from the primitives.
            result.RecalculateNormals();
            result.RecalculateBounds();
            return result;
        }
    }

    /// <summary>
    /// Start creates 6 drones, or 24 for a display-only pose. Release hides them for SwarmDuration
    /// and spawns a SwarmLaunch, and LateUpdate orbits them around the model.
    /// </summary>
    public sealed class OrbitingDrones : UnityEngine.MonoBehaviour
    {
        DoctrinePose pose;
        Transform[] drones;
        /// <summary>
        /// Starts far in the past, so the drones are visible from the first frame.
        /// </summary>
        float releaseStart = -100f;
        void Start()
        {
            // On a headless server drones stays null, which makes Release and LateUpdate return
            // early.
            if (Application.isBatchMode) return;
            pose = GetComponent<DoctrinePose>();
            drones = new Transform[pose && pose.DisplayOnly ? 24 : 6];
            for (int i = 0; i < drones.Length; i++)
            {
                drones[i] = Art.MakeDrone().transform;
                drones[i].SetParent(transform, false);
                drones[i].localScale = Vector3.one * .45f;
            }
        }
        public void Release(Vector3 direction)
        {
            if (drones == null) return;
            releaseStart = Time.time;
            var launch = new GameObject("DoctrineSwarmFanLaunch").AddComponent<SwarmLaunch>();
            var model = GetComponent<CharacterModel>();
            // The launch starts at the body's core position, or 1 unit above this transform when
            // there is no body.
            launch.origin = model && model.body ? model.body.corePosition : transform.position + Vector3.up;
            launch.direction = direction;
        }
        void LateUpdate()
        {
            if (drones == null) return;
            float age = Time.time - releaseStart;
            for (int i = 0; i < drones.Length; i++)
            {
                if (!drones[i]) continue;
                if (age < Plugin.SwarmDuration.Value) { drones[i].gameObject.SetActive(false); continue; }
                drones[i].gameObject.SetActive(true);
                // For a display pose this stays 1 until EntranceAge .65 and then eases to 0 by
                // 1.65; otherwise it is 0. For example, EntranceAge 1.15 gives t = .5 and
                // returnLerp = .5.
                float returnLerp = pose && pose.DisplayOnly ? 1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((pose.EntranceAge - .65f) / 1f)) : 0f;
                // The 18 extra drones show only while the entrance return animation is running.
                if (i >= 6 && returnLerp <= 0f) { drones[i].gameObject.SetActive(false); continue; }
                drones[i].localScale = Vector3.one * (.45f - returnLerp * .15f);
                // Unscaled time keeps the orbit moving during pauses. While returning, the drones
                // are spread evenly over all slots; otherwise they are spread over six.
                float r = Time.unscaledTime * (.8f + returnLerp * 5f) + i * Mathf.PI * 2f / (returnLerp > 0f ? drones.Length : 6);
                // Moves on an ellipse of .8 by .7 that shrinks during the return, while the
                // vertical bob grows.
                drones[i].localPosition = new Vector3(Mathf.Cos(r) * (.8f - returnLerp * .3f), 1.2f + Mathf.Sin(r * 1.6f + i * .8f) * (.12f + returnLerp * .8f), Mathf.Sin(r) * (.7f - returnLerp * .2f));
                drones[i].localRotation = Quaternion.Euler(0f, -r * Mathf.Rad2Deg, Mathf.Sin(r) * 12f);
            }
        }
    }

    /// <summary>
    /// While the body has Invigorated, the server heals it every .5 seconds, credited to owner, and
    /// clients show a drone orbiting it with a halo and a link to the body.
    /// </summary>
    public sealed class DroneVisual : UnityEngine.MonoBehaviour
    {
        public CharacterBody owner;
        CharacterBody body;
        float tick;
        GameObject drone;
        LineRenderer halo, healingLink;
        void Start()
        {
            body = GetComponent<CharacterBody>();
        }
        void FixedUpdate()
        {
            if (!body || !body.healthComponent || !body.healthComponent.alive) return;
            bool hasInvigoration = Plugin.Invigorated && body.HasBuff(Plugin.Invigorated);
            if (NetworkServer.active && hasInvigoration)
            {
                tick += Time.fixedDeltaTime;
                // Half the configured fraction per tick at two ticks per second gives DroneHeal
                // per second. For example, maxHealth 200 and DroneHeal .05 give 5 per tick and 10
                // per second. The tick resets while the buff is absent, so partial progress does
                // not carry over.
                if (tick >= .5f) { tick -= .5f; LifeCircuit.Heal(owner, body, body.maxHealth * Plugin.DroneHeal.Value * .5f); }
            }
            else tick = 0f;
            // Healing runs before this check so headless servers still heal.
            if (Application.isBatchMode) return;
            // The drone is created the first time the buff is seen, then kept and switched on or
            // off.
            if (hasInvigoration && !drone)
            {
                drone = Art.MakeDrone();
                drone.transform.localScale = Vector3.one * 1.35f;
                halo = DoctrineVFX.Line(drone.transform, DoctrineVFX.Gold, .045f, 32, true);
                healingLink = DoctrineVFX.Line(drone.transform, new Color(1f, .72f, .2f, .45f), .045f, 2, false);
            }
            if (drone)
            {
                drone.SetActive(hasInvigoration);
                if (hasInvigoration)
                {
                    float r = Time.time * 2f;
                    drone.transform.position = body.corePosition + new Vector3(Mathf.Cos(r) * .7f, 1.15f, Mathf.Sin(r) * .7f);
                    drone.transform.rotation = Quaternion.Euler(0f, -r * Mathf.Rad2Deg, Mathf.Sin(r) * 12f);
                    DoctrineVFX.Circle(halo, .25f + Mathf.Sin(r * 4f) * .035f, 1, r);
                    // Point 1 of the link is given in the drone's local space, at the body's core.
                    healingLink.SetPosition(1, drone.transform.InverseTransformPoint(body.corePosition));
                }
            }
        }
        void OnDestroy()
        {
            if (drone)
                Destroy(drone);
        }
    }

    /// <summary>
    /// A single component owns the bank loading and tracks the live voices that Play and
    /// PlayUltimateVoice create.
    /// </summary>
    public sealed class DoctrineAudio : UnityEngine.MonoBehaviour
    {
        static DoctrineAudio instance;
        readonly List<DoctrineVoice> voices = new List<DoctrineVoice>();
        /// <summary>
        /// Indexed by (int)cue, so every cue value must be below 6. These stock events are the
        /// fallback when the custom bank is absent or its event fails.
        /// </summary>
        internal static readonly string[] Events = { "Play_railgunner_m1_fire", "Play_railgunner_m2_fire", "Play_huntress_R_snipe_readyBow", "Play_engi_R_activate", "Play_huntress_shift_start", "Play_mage_R_lightningBlast" };
        readonly string[] sharedBanks = { "char_Mage", "char_Huntress", "char_Engi", "char_railgunner" };
        /// <summary>
        /// Banks loaded directly by id, which OnDestroy unloads by id.
        /// </summary>
        readonly List<uint> ownedBanks = new List<uint>();
        float nextError;
        bool banksReady, customBankReady;
        /// <summary>
        /// The listener list is rescanned at most every .5 seconds of unscaled time, because every
        /// voice asks for it every .1 seconds.
        /// </summary>
        static AkAudioListener[] listeners;
        static float listenerScan = -1f;

        internal static void Initialize(GameObject host)
        {
            if (Application.isBatchMode || instance) return;
            instance = host.AddComponent<DoctrineAudio>();
        }

        /// <summary>
        /// Sets instance even when the component was added without Initialize, hooks LoadBanks to
        /// game load and adds WeaponAudio to the same object.
        /// </summary>
        void Awake()
        {
            instance = this;
            RoR2Application.onLoad += LoadBanks;
            gameObject.AddComponent<WeaponAudio>();
        }

        internal static AkAudioListener[] Listeners()
        {
            if (listeners == null || Time.unscaledTime >= listenerScan)
            {
                listenerScan = Time.unscaledTime + .5f;
                listeners = FindObjectsOfType<AkAudioListener>();
            }
            return listeners;
        }

        void LoadBanks()
        {
            // banksReady is set only once the sound engine is up, so calls made before that from
            // Play return and retry later.
            if (banksReady || !AkSoundEngine.IsInitialized()) return;
            banksReady = true;
            foreach (string bank in sharedBanks)
            {
                AkBankManager.LoadBank(bank, false, false);
                Plugin.Log("Retained shared audio bank " + bank);
            }
            // The custom bank is read from a soundbanks folder next to the mod's assembly; if the
            // file is missing, customBankReady stays false.
            string path = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location), "soundbanks", "DoctrineAudio.bnk");
            if (System.IO.File.Exists(path))
            {
                uint id;
                AKRESULT result = AkSoundEngine.LoadBank(path, out id);
                customBankReady = result == AKRESULT.AK_Success; if (customBankReady) ownedBanks.Add(id);
                Plugin.Log("Custom skill bank: " + result);
            }
        }

        /// <summary>
        /// Returns 0 when there is no host, no run, audio is disabled or the volume is zero. Live
        /// voices are capped at 24 by destroying the oldest, and failures are logged at most once
        /// every 10 seconds.
        /// </summary>
        internal static uint Play(DoctrineSound cue, Vector3 position)
        {
            if (!instance || !Run.instance || !Plugin.EnableAudio.Value || Plugin.AudioVolume.Value <= 0f) return 0;
            instance.LoadBanks();
            // Destroyed voices compare equal to null in Unity and are pruned before the cap check.
            instance.voices.RemoveAll(v => !v);
            if (instance.voices.Count >= 24) { Destroy(instance.voices[0].gameObject); instance.voices.RemoveAt(0); }
            GameObject source = new GameObject("DoctrineAudio_" + cue);
            source.transform.position = position;
            source.AddComponent<AkGameObj>();
            AkSoundEngine.SetObjectPosition(source, source.transform);
            // The custom event name is built from the cue's enum name.
            string name = instance.customBankReady ? "Play_Doctrine_" + cue : Events[(int)cue];
            var voice = source.AddComponent<DoctrineVoice>();
            // The volume is set before posting, so the event starts at the right level.
            voice.ApplyVolume();
            voice.playingID = AkSoundEngine.PostEvent(name, source);
            if (voice.playingID == 0 && instance.customBankReady)
                voice.playingID = AkSoundEngine.PostEvent(Events[(int)cue], source);
            instance.voices.Add(voice);
            if (voice.playingID == 0 && Time.unscaledTime >= instance.nextError) { instance.nextError = Time.unscaledTime + 10f; Plugin.Log("Audio event failed: " + Events[(int)cue]); }
            // After 5 seconds the source is destroyed, and DoctrineVoice.OnDestroy then stops the
            // event.
            Destroy(source, 5f);
            return voice.playingID;
        }

        /// <summary>
        /// Ignores AudioVolume and the 24-voice cap. Without the custom bank it falls back to
        /// LocalVoice and returns 0.
        /// </summary>
        internal static uint PlayUltimateVoice(Vector3 position)
        {
            if (!instance || !Run.instance || !Plugin.EnableAudio.Value || !Plugin.EnableUltimateVoice.Value)
                return 0;
            instance.LoadBanks();
            if (!instance.customBankReady) { LocalVoice.Play(position); return 0; }
            GameObject source = new GameObject("DoctrineAudio_UltimateVoice");
            source.transform.position = position;
            source.AddComponent<AkGameObj>();
            AkSoundEngine.SetObjectPosition(source, source.transform);
            var voice = source.AddComponent<DoctrineVoice>();
            voice.ApplyVolume();
            voice.playingID = AkSoundEngine.PostEvent("Play_Doctrine_UltimateVoice", source);
            instance.voices.Add(voice);
            Destroy(source, 6f);
            return voice.playingID;
        }

        void OnDestroy()
        {
            RoR2Application.onLoad -= LoadBanks;
            foreach (var voice in voices)
                if (voice)
                    Destroy(voice.gameObject);
            if (banksReady)
                foreach (string bank in sharedBanks)
                    AkBankManager.UnloadBank(bank);
            foreach (uint id in ownedBanks)
                AkSoundEngine.UnloadBank(id, IntPtr.Zero);
            // instance is cleared only if it still points here, so a newer host keeps its place.
            if (instance == this) instance = null;
        }
    }

    public sealed class DoctrineVoice : UnityEngine.MonoBehaviour
    {
        internal uint playingID;
        float timer;
        /// <summary>
        /// Each active listener gets AudioVolume times 1.5, capped at 2, or 0 when audio is off.
        /// For example, volume 1 gives 1.5 and volume 2 gives 2.
        /// </summary>
        internal void ApplyVolume()
        {
            foreach (AkAudioListener l in DoctrineAudio.Listeners())
                if (l && l.isActiveAndEnabled)
                    AkSoundEngine.SetGameObjectOutputBusVolume(gameObject, l.gameObject, Plugin.EnableAudio.Value ? Mathf.Min(2f, Plugin.AudioVolume.Value * 1.5f) : 0f);
        }
        /// <summary>
        /// The timer starts at 0, so the volume is applied on the first frame and then every .1
        /// seconds, picking up config changes and new listeners. The source is removed once the run
        /// ends.
        /// </summary>
        void Update()
        {
            if (!Run.instance) { Destroy(gameObject); return; }
            timer -= Time.unscaledDeltaTime;
            if (timer <= 0f)
            {
                timer = .1f;
                ApplyVolume();
            }
        }
        void OnDestroy()
        {
            if (playingID != 0)
                AkSoundEngine.StopPlayingID(playingID);
        }
    }

    /// <summary>
    /// Runs after the bar's LateUpdate. The triple-underscore parameters are the controller's
    /// private fields, injected by Harmony, and each bar gets one marker, added on first use.
    /// </summary>
    [HarmonyPatch(typeof(HUDBossHealthBarController), "LateUpdate")]
    static class BossSuppressionPatch
    {
        static void Postfix(HUDBossHealthBarController __instance, BossGroup ___currentBossGroup, Image ___fillRectImage)
        {
            if (!___fillRectImage) return;
            var marker = __instance.GetComponent<BossSuppressionMarker>();
            if (!marker) marker = __instance.gameObject.AddComponent<BossSuppressionMarker>();
            marker.Refresh(___currentBossGroup, ___fillRectImage.rectTransform);
        }
    }

    public sealed class BossSuppressionMarker : UnityEngine.MonoBehaviour
    {
        public float LostFraction { get; private set; }
        Image image;
        static UnityEngine.Sprite stripes;

        /// <summary>
        /// For each living squad member, stacks are capped at 10, and reduction = maximum * stacks
        /// / 10, clamped to .99. The current maxHealth is treated as already reduced, so the amount
        /// lost is m / (1 - r) - m. For example, 600 health, a boss setting of .25 and 4 stacks
        /// give r = .1 and 66.7 lost. The total lost is a fraction of the group's observed maximum
        /// health, clamped to 0 to 1.
        /// </summary>
        internal void Refresh(BossGroup group, RectTransform host)
        {
            float lost = 0f;
            if (group && group.combatSquad)
                foreach (var memberMaster in group.combatSquad.readOnlyMembersList)
                {
                    var body = memberMaster ? memberMaster.GetBody() : null;
                    if (!body || !body.healthComponent || !body.healthComponent.alive) continue;
                    int stacks = Mathf.Min(10, body.GetBuffCount(Plugin.Suppressed));
                    float maximum = body.isBoss || body.isChampion
                        ? Plugin.BossSuppression.Value : body.isElite ? Plugin.EliteSuppression.Value : Plugin.Suppression.Value;
                    float reduction = Mathf.Clamp(maximum * stacks / 10f, 0f, .99f);
                    lost += body.maxHealth / (1f - reduction) - body.maxHealth;
                }
            LostFraction = group && group.totalMaxObservedMaxHealth > 0f
                ? Mathf.Clamp01(lost / group.totalMaxObservedMaxHealth) : 0f;
            // A fraction of .001 or less hides the overlay.
            if (LostFraction <= .001f) { if (image) image.gameObject.SetActive(false); return; }
            if (!image)
            {
                // One static stripe sprite is built once and shared by all bars.
                if (!stripes)
                {
                    var texture = new Texture2D(16, 16, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Repeat, filterMode = FilterMode.Point };
                    for (int y = 0; y < 16; y++)
                        for (int x = 0; x < 16; x++)
                            texture.SetPixel(x, y, (x + y) % 8 < 3 ? new Color(.8f, .4f, .6f, .55f) : new Color(.14f, .05f, .12f, .65f));
                    texture.Apply(false, true);
                    stripes = UnityEngine.Sprite.Create(texture, new Rect(0, 0, 16, 16), Vector2.one * .5f, 100);
                }
                var part = new GameObject("DoctrineSuppressedBossMaximum", typeof(RectTransform));
                part.transform.SetParent(host, false);
                image = part.AddComponent<Image>();
                image.sprite = stripes;
                image.type = Image.Type.Tiled;
                image.raycastTarget = false;
            }
            image.gameObject.SetActive(true);
            // Covers the rightmost LostFraction of the fill rect; a fraction of .2 spans anchors
            // .8 to 1. Zero offsets make it match the anchors exactly.
            image.rectTransform.anchorMin = new Vector2(1f - LostFraction, 0f);
            image.rectTransform.anchorMax = Vector2.one;
            image.rectTransform.offsetMin = image.rectTransform.offsetMax = Vector2.zero;
        }
        void OnDestroy()
        {
            // The image is a child of the fill rect rather than of this object, so it is destroyed
            // explicitly.
            if (image)
                Destroy(image.gameObject);
        }
    }

    internal static class DoctrineCrosshair
    {
        /// <summary>
        /// The template is kept inactive while it is built, so its components do not wake before it
        /// is cloned. The controller gets empty arrays, so it has no spread sprites, stock displays
        /// or remap images to drive.
        /// </summary>
        internal static GameObject Build()
        {
            var root = new GameObject("DoctrineCircleCrosshairSource", typeof(RectTransform));
            root.SetActive(false);
            root.AddComponent<HudElement>();
            var controller = root.AddComponent<CrosshairController>();
            controller.spriteSpreadPositions = new CrosshairController.SpritePosition[0];
            controller.skillStockSpriteDisplays = new CrosshairController.SkillStockSpriteDisplay[0];
            controller.remapSprites = new RawImage[0];

            var dot = new GameObject("SmallHollowCircle", typeof(RectTransform));
            dot.transform.SetParent(root.transform, false);
            RectTransform rect = dot.GetComponent<RectTransform>();
            rect.sizeDelta = new Vector2(16f, 16f);
            const int resolution = 64;
            var texture = new Texture2D(resolution, resolution, TextureFormat.RGBA32, false);
            texture.name = "DoctrineHollowCircle"; texture.wrapMode = TextureWrapMode.Clamp;
            for (int y = 0; y < resolution; y++)
                for (int x = 0; x < resolution; x++)
                {
                    // Alpha peaks at 1 at radius 25 from the centre (31.5, 31.5) and falls to 0 at
                    // 22 and 28. For example, distance 26.5 gives 1 - 1.5 / 3 = .5.
                    float distance = new Vector2(x - (resolution - 1) * .5f, y - (resolution - 1) * .5f).magnitude;
                    float ring = Mathf.Clamp01(1f - Mathf.Abs(distance - 25f) / 3f);
                    texture.SetPixel(x, y, new Color(1f, 1f, 1f, ring));
                }
            texture.Apply(false, true);
            Image image = dot.AddComponent<Image>();
            image.sprite = UnityEngine.Sprite.Create(texture, new Rect(0, 0, resolution, resolution), Vector2.one * .5f);
            image.color = new Color(.97f, .97f, .97f, .9f); image.raycastTarget = false;
            // The false argument keeps the clone from being registered for networking. The
            // template is then destroyed and the clone activated.
            var result = PrefabAPI.InstantiateClone(root, "DoctrineCircleCrosshair", false);
            UnityEngine.Object.DestroyImmediate(root); result.SetActive(true);
            return result;
        }
    }

    /// <summary>
    /// While the drone equipment is held with stock, an infused owner marks every living allied
    /// player; otherwise only the body chosen by NormalTarget is marked.
    /// </summary>
    public sealed class DroneTargetHints : UnityEngine.MonoBehaviour
    {
        readonly Dictionary<CharacterBody, Indicator> indicators = new Dictionary<CharacterBody, Indicator>();
        /// <summary>
        /// Reused each frame. It starts as all tracked bodies, matched bodies are taken out, and
        /// whatever remains is dropped.
        /// </summary>
        readonly List<CharacterBody> remove = new List<CharacterBody>();
        CharacterBody owner;
        DoctrineController controller;
        static GameObject nativePrefab;
        bool empowered;
        void Awake()
        {
            owner = GetComponent<CharacterBody>();
            controller = GetComponent<DoctrineController>();
        }
        bool Ready()
        {
            return controller && controller.HUDVisible() && owner.equipmentSlot && owner.equipmentSlot.stock > 0 && owner.inventory && owner.inventory.currentEquipmentIndex == Plugin.DroneEquipment.equipmentIndex;
        }
        /// <summary>
        /// Indicators are deactivated before the dictionary drops them, so their visuals are
        /// switched off.
        /// </summary>
        void Clear()
        {
            foreach (Indicator indicator in indicators.Values)
                indicator.active = false;
            indicators.Clear();
        }
        void OnDisable() { Clear(); }
        void OnDestroy() { Clear(); }
        void Update()
        {
            if (!Ready()) { Clear(); return; }
            bool infused = Infusion.Ready(owner);
            empowered = infused;
            if (!nativePrefab) nativePrefab = LegacyResourcesAPI.Load<GameObject>("Prefabs/WoodSpriteIndicator");
            if (!nativePrefab) return;
            CharacterBody target = infused ? null : DroneEquipmentActions.NormalTarget(owner, owner.inputBank.GetAimRay());
            remove.Clear();
            foreach (var pair in indicators)
                remove.Add(pair.Key);
            foreach (CharacterBody body in CharacterBody.readOnlyInstancesList)
            {
                if (!body || body == owner || !body.healthComponent || !body.healthComponent.alive || !Combat.Allied(owner, body)) continue;
                // && binds tighter than ||, so a body is skipped when it is infused and not a
                // player, or when it is not infused and is not the target.
                if (infused && !body.isPlayerControlled || !infused && body != target) continue;
                remove.Remove(body);
                if (!indicators.TryGetValue(body, out Indicator indicator)) { indicator = new Indicator(owner.gameObject, nativePrefab); indicators.Add(body, indicator); }
                indicator.targetTransform = body.coreTransform; indicator.active = true;
                GameObject sprite = indicator.visualizerInstance;
                if (!sprite) continue;
                // Infused indicators pulse pink with alpha between .6 and 1; otherwise they are
                // gold.
                Color color = infused
                    ? new Color(1f, .15f, .65f, .8f + .2f * Mathf.Sin(Time.unscaledTime * 5f))
                    : new Color(1f, .8f, .3f, body == target ? 1f : .48f);
                foreach (SpriteRenderer renderer in sprite.GetComponentsInChildren<SpriteRenderer>(true))
                    renderer.color = color;
            }
            // Bodies not matched this frame, such as the dead or a previous target, lose their
            // indicator.
            foreach (CharacterBody body in remove)
            {
                indicators[body].active = false; indicators.Remove(body);
            }
        }
    }
}
