// Stand-in for the game's base assets (Resources paths, Addressables keys, shader names), built in code in their plainest form.
using System;
using System.Collections.Generic;
using System.Linq;
using RoR2.Skills;
using EntityStates;
using UnityEngine;
using UnityEngine.Rendering;

namespace RoR2
{
    internal static class GameAssets
    {
        static readonly Dictionary<string, object> cache = new Dictionary<string, object>();
        static GameObject holder;

        // The rig: bone name, parent index and place in model space (feet at the origin, facing +z, left at -x).
        static readonly (string name, int parent, Vector3 at)[] rig =
        {
            ("ROOT", -1, Vector3.zero), ("pelvis", 0, new Vector3(0f, .95f, 0f)), ("chest", 1, new Vector3(0f, 1.3f, 0f)), ("head", 2, new Vector3(0f, 1.6f, 0f)),
            ("upper_arm.l", 2, new Vector3(-.2f, 1.45f, 0f)), ("lower_arm.l", 4, new Vector3(-.25f, 1.17f, 0f)), ("hand.l", 5, new Vector3(-.28f, .92f, .02f)),
            ("upper_arm.r", 2, new Vector3(.2f, 1.45f, 0f)), ("lower_arm.r", 7, new Vector3(.25f, 1.17f, 0f)), ("hand.r", 8, new Vector3(.28f, .92f, .02f)),
            ("thigh.l", 1, new Vector3(-.1f, .92f, 0f)), ("calf.l", 10, new Vector3(-.1f, .5f, .01f)), ("foot.l", 11, new Vector3(-.1f, .08f, 0f)),
            ("thigh.r", 1, new Vector3(.1f, .92f, 0f)), ("calf.r", 13, new Vector3(.1f, .5f, .01f)), ("foot.r", 14, new Vector3(.1f, .08f, 0f)),
        };

        internal static object Load(string key)
        {
            if (key == null) return null;
            if (cache.TryGetValue(key, out object asset)) return asset;
            asset = Build(key);
            if (asset != null) cache[key] = asset;
            return asset;
        }

        internal static void Clear() { cache.Clear(); holder = null; }

        static object Build(string key) => key switch
        {
            "Prefabs/CharacterBodies/CommandoBody" => Body(),
            "Prefabs/CharacterDisplays/CommandoDisplay" => Display(),
            "Prefabs/CharacterMasters/CommandoMonsterMaster" => Master(),
            "Prefabs/NetworkedObjects/SurvivorPod" => Prefab("SurvivorPod"),
            "Prefabs/WoodSpriteIndicator" => Indicator(),
            "RoR2/Base/Commando/animCommando.controller" => new RuntimeAnimatorController
            {
                name = "animCommando",
                layers = new[] { "Base Layer", "Body", "Gesture, Additive", "Gesture, Override" },
                states = new[] { "Idle", "Run", "FirePistol, Left", "FirePistol, Right", "FireFMJ", "ThrowGrenade" }
            },
            "RoR2/Base/Commando/matCommandoDualies.mat" => new Material(Shader.Find("Hopoo Games/Deferred/Standard")) { name = "matCommandoDualies" },
            "RoR2/Base/Common/VFX/matTracer.mat" => new Material(NewShader("Hopoo Games/FX/Cloud Remap", "_TintColor", "_MainTex", "_RemapTex",
                "_Boost", "_AlphaBoost", "_AlphaBias", "_SrcBlend", "_DstBlend", "_Cull", "_ZWrite", "_ZTest", "_VertexColorOn", "_DisableRemapOn",
                "_FresnelPower", "_Cloud1Tex", "_Cloud2Tex", "_ExternalAlpha")) { name = "matTracer" },
            "RoR2/Base/WardOnLevel/WarbannerWard.prefab" => Ward(),
            "RoR2/DLC1/EliteEarth/AffixEarthHealerBody.prefab" => Healer(),
            "Hopoo Games/Deferred/Standard" => NewShader(key, "_Color", "_MainTex", "_NormalStrength", "_NormalTex", "_EmColor", "_EmTex", "_EmPower",
                "_Smoothness", "_SpecularStrength", "_SpecularExponent", "_ForceSpecOn", "_RimStrength", "_RimPower", "_Fade", "_Cull"),
            _ => null
        };

        static Shader NewShader(string name, params string[] properties) => new Shader { name = name, properties = properties };

        // Prefabs sit under an inactive holder, so nothing on them runs until they are instantiated.
        static GameObject Prefab(string name)
        {
            if (!holder) { holder = new GameObject("StandInGameAssets"); holder.SetActive(false); }
            var prefab = new GameObject(name);
            prefab.transform.SetParent(holder.transform, false);
            return prefab;
        }

        static Transform Child(Transform parent, string name, Vector3 localPosition)
        {
            var child = new GameObject(name).transform;
            child.SetParent(parent, false);
            child.localPosition = localPosition;
            return child;
        }

        static Mesh PrimitiveMesh(PrimitiveType type)
        {
            var primitive = GameObject.CreatePrimitive(type);
            var mesh = primitive.GetComponent<MeshFilter>().sharedMesh;
            UnityEngine.Object.DestroyImmediate(primitive);
            return mesh;
        }

        // A Commando-like body: centre at its position, model feet 0.9 m below, "Body" and "Weapon" machines.
        static GameObject Body()
        {
            // The prefab carries only these components; the game's Commando body also has more,
            // such as its direction, camera and interaction components, which are absent here.
            var prefab = Prefab("CommandoBody");
            var body = prefab.AddComponent<CharacterBody>();
            var health = prefab.AddComponent<HealthComponent>();
            prefab.AddComponent<TeamComponent>();
            prefab.AddComponent<InputBankTest>();
            prefab.AddComponent<CharacterMotor>();
            prefab.AddComponent<EquipmentSlot>();
            var locator = prefab.AddComponent<SkillLocator>();
            var machines = new[] { Machine(prefab, "Body"), Machine(prefab, "Weapon") };
            prefab.AddComponent<NetworkStateMachine>().stateMachines = machines;
            locator.primary = Skill(prefab, "FirePistol"); locator.secondary = Skill(prefab, "FireFMJ");
            locator.utility = Skill(prefab, "Roll"); locator.special = Skill(prefab, "Barrage");
            body.baseNameToken = "COMMANDO_BODY_NAME"; body.subtitleNameToken = "COMMANDO_BODY_SUBTITLE";
            body.baseMaxHealth = 110f; body.levelMaxHealth = 33f; body.baseRegen = 1f; body.levelRegen = .2f;
            body.baseDamage = 12f; body.levelDamage = 2.4f; body.baseMoveSpeed = 7f; body.baseAttackSpeed = 1f; body.baseCrit = 1f;
            body.coreTransform = prefab.transform;
            body.aimOriginTransform = Child(prefab.transform, "AimOrigin", new Vector3(0f, .5f, 0f));
            var hurtBox = Child(prefab.transform, "MainHurtBox", Vector3.zero).gameObject.AddComponent<HurtBox>();
            hurtBox.healthComponent = health;
            body.mainHurtBox = hurtBox;
            var model = Model(Child(prefab.transform, "ModelBase", new Vector3(0f, -.9f, 0f)));
            model.body = body;
            prefab.AddComponent<ModelLocator>().modelTransform = model.transform;
            return prefab;
        }

        static EntityStateMachine Machine(GameObject prefab, string name)
        {
            var machine = prefab.AddComponent<EntityStateMachine>();
            machine.customName = name;
            machine.initialStateType = machine.mainStateType = new SerializableEntityStateType(typeof(Idle));
            return machine;
        }

        static GenericSkill Skill(GameObject prefab, string name)
        {
            var skill = prefab.AddComponent<GenericSkill>();
            skill.skillName = name;
            return skill;
        }

        static GameObject Display()
        {
            var prefab = Prefab("CommandoDisplay");
            Model(prefab.transform);
            return prefab;
        }

        static GameObject Master()
        {
            // Only an Inventory and a CharacterMaster are added; the game's monster master also
            // carries its AI components.
            var prefab = Prefab("CommandoMonsterMaster");
            prefab.AddComponent<Inventory>();
            prefab.AddComponent<CharacterMaster>().bodyPrefab = (GameObject)Load("Prefabs/CharacterBodies/CommandoBody");
            return prefab;
        }

        static GameObject Indicator()
        {
            var prefab = Prefab("WoodSpriteIndicator");
            Child(prefab.transform, "Sprite", Vector3.zero).gameObject.AddComponent<SpriteRenderer>();
            return prefab;
        }

        // The model: animator, skins, and a skinned mesh of one small triangle per bone, bound with bind poses.
        static CharacterModel Model(Transform parent)
        {
            var modelObject = new GameObject("mdlCommandoDualies");
            var model = modelObject.transform;
            model.SetParent(parent, false);
            modelObject.AddComponent<Animator>().runtimeAnimatorController = (RuntimeAnimatorController)Load("RoR2/Base/Commando/animCommando.controller");
            var characterModel = modelObject.AddComponent<CharacterModel>();
            modelObject.AddComponent<ModelSkinController>();
            var bones = new Transform[rig.Length];
            var vertices = new List<Vector3>();
            var weights = new List<BoneWeight>();
            for (int i = 0; i < rig.Length; i++)
            {
                var (name, up, at) = rig[i];
                bones[i] = Child(up < 0 ? model : bones[up], name, at - (up < 0 ? Vector3.zero : rig[up].at));
                vertices.AddRange(new[] { at, at + new Vector3(.05f, 0f, 0f), at + new Vector3(0f, .05f, 0f) });
                for (int v = 0; v < 3; v++) weights.Add(new BoneWeight { boneIndex0 = i, weight0 = 1f });
            }
            var mesh = new Mesh { name = "CommandoMesh" };
            mesh.SetVertices(vertices);
            mesh.SetTriangles(Enumerable.Range(0, vertices.Count).ToArray(), 0);
            mesh.boneWeights = weights.ToArray();
            mesh.bindposes = bones.Select(b => b.worldToLocalMatrix * model.localToWorldMatrix).ToArray();
            mesh.RecalculateNormals(); mesh.RecalculateBounds();
            var renderer = Child(model, "CommandoMesh", Vector3.zero).gameObject.AddComponent<SkinnedMeshRenderer>();
            renderer.sharedMesh = mesh; renderer.bones = bones; renderer.rootBone = bones[1];
            renderer.sharedMaterial = (Material)Load("RoR2/Base/Commando/matCommandoDualies.mat");
            characterModel.mainSkinnedMeshRenderer = renderer;
            characterModel.baseRendererInfos = new[] { new CharacterModel.RendererInfo { renderer = renderer, defaultMaterial = renderer.sharedMaterial, defaultShadowCastingMode = ShadowCastingMode.On } };
            return characterModel;
        }

        static GameObject Ward()
        {
            // Only the indicator sphere is built; the game's Warbanner ward also carries the
            // components that give its buff to allies in range.
            var prefab = Prefab("WarbannerWard");
            var sphere = Child(prefab.transform, "IndicatorSphere", Vector3.zero).gameObject;
            sphere.AddComponent<MeshFilter>().sharedMesh = PrimitiveMesh(PrimitiveType.Sphere);
            sphere.AddComponent<MeshRenderer>().sharedMaterial = new Material(NewShader("Hopoo Games/FX/Area Indicator Intersection", "_TintColor",
                "_RimStrength", "_RimPower", "_IntersectionStrength", "_Boost", "_ExternalAlpha")) { name = "matWarbannerSphereIndicator" };
            return prefab;
        }

        static GameObject Healer()
        {
            // Only the nova sphere is built; in the game this prefab is a full character body.
            var prefab = Prefab("AffixEarthHealerBody");
            var nova = Child(prefab.transform, "Nova Sphere", Vector3.zero).gameObject;
            nova.AddComponent<ParticleSystem>();
            var renderer = nova.GetComponent<ParticleSystemRenderer>() ?? nova.AddComponent<ParticleSystemRenderer>();
            renderer.mesh = PrimitiveMesh(PrimitiveType.Sphere);
            renderer.sharedMaterial = new Material(NewShader("Hopoo Games/FX/Cloud Remap", "_TintColor", "_RemapTex", "_Cloud1Tex", "_Cloud2Tex",
                "_CutoffScroll", "_SrcBlendFloat", "_DstBlendFloat", "_RimStrength", "_RimPower", "_AlphaBoost", "_ExternalAlpha")) { name = "matAffixEarthSphere" };
            return prefab;
        }
    }
}
