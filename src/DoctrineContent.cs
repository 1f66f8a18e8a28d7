/*
 * Builds every asset of the Doctrine survivor and hands it to the game's content system.
 * LoadStaticContentAsync stamps the pack identifier and runs Build once, which creates buffs, a
 * combat effect, a retuned clone of the Commando body with four new skills, a locked equipment, a
 * networked swarm projectile, models, a survivor and a monster master, all gathered in one shared
 * ContentPack that GenerateContentPackAsync then copies to the game's output. Build also stores
 * the created definitions in static Plugin fields, so they are set only once loading has run.
 * ShoulderDetail separately shapes procedural shoulder geometry through a MeshMaker.
 */
using System;
using System.Collections;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using EntityStates;
using HarmonyLib;
using R2API;
using RoR2;
using RoR2.ContentManagement;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;
using Random = UnityEngine.Random;

namespace DoctrineMod
{
    public sealed class DoctrineContent : IContentPackProvider
    {
        public string identifier => "community.overwatch.doctrine";

        public IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args)
        {
            // The identifier goes through the private _identifier field by reflection, then the
            // pack is filled synchronously; nothing is awaited, so progress jumps straight to
            // complete.
            AccessTools.Field(typeof(ContentPack), "_identifier").SetValue(pack, identifier);
            Build();
            args.ReportProgress(1f);
            yield break;
        }

        public IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args)
        {
            ContentPack.Copy(pack, args.output);
            args.ReportProgress(1f);
            yield break;
        }

        public IEnumerator FinalizeAsync(FinalizeAsyncArgs args)
        {
            args.ReportProgress(1f);
            yield break;
        }

        /// <summary>
        /// Single pack shared by Buff, Skill and Build; every Add appends here, and
        /// GenerateContentPackAsync copies this instance out.
        /// </summary>
        private readonly ContentPack pack = new ContentPack();

        /// <summary>
        /// Creates a BuffDef, registers it in the pack and returns it; buffs start non-stacking, so
        /// callers that need stacks set canStack afterwards, as Build does for the credit counters
        /// and Suppressed.
        /// </summary>
        private BuffDef Buff(string name, Sprite icon, Color color, bool debuff)
        {
            var buff = ScriptableObject.CreateInstance<BuffDef>();
            buff.name = name;
            buff.iconSprite = icon;
            buff.buffColor = color;
            buff.isDebuff = debuff;
            buff.canStack = false;
            pack.buffDefs.Add(new[] { buff });
            return buff;
        }

        private void Build()
        {
            Plugin.Icons = Art.LoadIcons();
            var accent = new Color(1f, .04f, .38f);
            Plugin.Infused = Buff("DoctrineInfused", Plugin.Icons[1], accent, false);
            // The three credit buffs have no icon, a clear color, stack and are hidden, so they
            // act as invisible per-body counters.
            Plugin.InfusionSpent = Buff("DoctrineInfusionSpent", null, Color.clear, false);
            Plugin.InfusionSpent.canStack = true;
            Plugin.InfusionSpent.isHidden = true;
            Plugin.InfuseCredit = Buff("DoctrineInfuseCredit", null, Color.clear, false);
            Plugin.InfuseCredit.canStack = true;
            Plugin.InfuseCredit.isHidden = true;
            Plugin.UltimateCredit = Buff("DoctrineUltimateCredit", null, Color.clear, false);
            Plugin.UltimateCredit.canStack = true;
            Plugin.UltimateCredit.isHidden = true;
            Plugin.Invigorated = Buff("DoctrineInvigorated", Plugin.Icons[2], new Color(1f, .72f, .2f), false);
            Plugin.Shrouded = Buff("DoctrineShrouded", Plugin.Icons[3], accent, false);
            // Suppressed stacks, and StatPatch scales its max-health cut by up to ten of those
            // stacks.
            Plugin.Suppressed = Buff("DoctrineSuppressed", Plugin.Icons[4], accent, true);
            Plugin.Suppressed.canStack = true;

            // The effect template stays inactive while its components are added, is cloned into a
            // non-networked prefab and then destroyed; the clone is activated and registered as an
            // EffectDef, marked DoNotPool with Always priority.
            var effectSource = new GameObject("DoctrineCombatEffectSource");
            effectSource.SetActive(false);
            effectSource.AddComponent<EffectComponent>().applyScale = false;
            var fxAttributes = effectSource.AddComponent<VFXAttributes>();
            fxAttributes.DoNotPool = true;
            fxAttributes.vfxPriority = VFXAttributes.VFXPriority.Always;
            effectSource.AddComponent<DoctrineCombatEffect>();
            Plugin.CombatEffect = PrefabAPI.InstantiateClone(effectSource, "DoctrineCombatEffect", false);
            UnityEngine.Object.DestroyImmediate(effectSource);
            Plugin.CombatEffect.SetActive(true);
            pack.effectDefs.Add(new[] { new EffectDef(Plugin.CombatEffect) });
            Tokens.Register();

            var baseBody = LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterBodies/CommandoBody");
            // Everything below depends on the Commando prefab, so if it cannot be loaded, loading
            // stops with an exception instead of building a partial survivor.
            if (!baseBody) throw new InvalidOperationException("CommandoBody not available: verify supported game version.");
            // Cloned as a networked prefab so the body can be spawned across the network.
            var body = PrefabAPI.InstantiateClone(baseBody, "DoctrineBody", true);
            Plugin.BodyPrefab = body;
            var characterBody = body.GetComponent<CharacterBody>();
            characterBody.baseNameToken = "DOCTRINE_NAME";
            characterBody.subtitleNameToken = "DOCTRINE_SUBTITLE";
            characterBody.portraitIcon = Plugin.Icons[5].texture;
            characterBody.bodyColor = accent;
            characterBody.baseMaxHealth = 130f;
            characterBody.levelMaxHealth = 39f;
            characterBody.baseRegen = 1.0f;
            characterBody.levelRegen = .2f;
            characterBody.baseDamage = 12f;
            characterBody.levelDamage = 2.4f;
            characterBody.baseArmor = 0f;
            characterBody.baseMoveSpeed = 7f;
            characterBody.baseAttackSpeed = 1f;
            characterBody.levelAttackSpeed = 0f;
            characterBody.baseCrit = 1f;
            characterBody.baseMaxShield = 0f;
            characterBody.defaultCrosshairPrefab = DoctrineCrosshair.Build();
            characterBody.sprintCrosshairPrefabOverride = characterBody.defaultCrosshairPrefab;
            characterBody.preferredPodPrefab = LegacyResourcesAPI.Load<GameObject>("Prefabs/NetworkedObjects/SurvivorPod");
            var expansionRequirement = body.GetComponent<RoR2.ExpansionManagement.ExpansionRequirementComponent>();
            // The expansion requirement and all of Commando's GenericSkill components are
            // destroyed at once, so only the four skills added next remain on the body.
            if (expansionRequirement) UnityEngine.Object.DestroyImmediate(expansionRequirement);
            foreach (var skill in body.GetComponents<GenericSkill>()) UnityEngine.Object.DestroyImmediate(skill);
            var locator = body.GetComponent<SkillLocator>();
            locator.passiveSkill.enabled = true;
            locator.passiveSkill.skillNameToken = "DOCTRINE_PASSIVE_NAME";
            locator.passiveSkill.skillDescriptionToken = "DOCTRINE_PASSIVE_DESC";
            locator.passiveSkill.icon = Plugin.Icons[6];
            // Skill arguments are slot, activation state, state machine name, cooldown seconds,
            // whether a fresh key press is needed, and an index into Plugin.Icons; the primary's
            // zero cooldown means it never consumes stock.
            locator.primary = Skill(body, "Primary", typeof(ScepterState), "Weapon", 0f, false, 0);
            locator.secondary = Skill(body, "Secondary", typeof(InfuseState), "Infusion", Plugin.InfuseCooldown.Value, false, 1);
            locator.utility = Skill(body, "Utility", typeof(MomentumState), "Body", 7f, true, 3);
            locator.special = Skill(body, "Special", typeof(DeliveranceAimState), "Weapon", 45f, true, 4);
            locator.special.skillFamily.variants[0].skillDef.beginSkillCooldownOnSkillEnd = true;
            // Adds an Infusion state machine, idle by default, which the secondary skill targets;
            // NetworkStateMachine syncs the machines in its private stateMachines array, so the
            // new one is appended there by reflection, with Concat building a new array.
            var infusion = body.AddComponent<EntityStateMachine>();
            infusion.customName = "Infusion";
            infusion.initialStateType = new SerializableEntityStateType(typeof(EntityStates.Idle));
            infusion.mainStateType = new SerializableEntityStateType(typeof(EntityStates.Idle));
            var network = body.GetComponent<NetworkStateMachine>();
            var stateMachines = typeof(NetworkStateMachine).GetField("stateMachines", BindingFlags.NonPublic | BindingFlags.Instance);
            stateMachines.SetValue(network, ((EntityStateMachine[])stateMachines.GetValue(network)).Concat(new[] { infusion }).ToArray());

            // Secondary overrides the helper defaults: two charges, activation spends no stock by
            // itself, and the cooldown runs from activation rather than from the state's end,
            // without restarting on each use.
            var secondaryDef = locator.secondary.skillFamily.variants[0].skillDef;
            secondaryDef.baseMaxStock = 2;
            secondaryDef.stockToConsume = 0;
            secondaryDef.beginSkillCooldownOnSkillEnd = false;
            secondaryDef.cancelSprintingOnActivation = false;
            secondaryDef.resetCooldownTimerOnUse = false;
            Plugin.DroneEquipment = ScriptableObject.CreateInstance<EquipmentDef>();
            Plugin.DroneEquipment.name = "DoctrineDeployableDrones";
            Plugin.DroneEquipment.nameToken = "DOCTRINE_EQUIPMENT_NAME";
            Plugin.DroneEquipment.pickupToken = "DOCTRINE_EQUIPMENT_PICKUP";
            Plugin.DroneEquipment.descriptionToken = "DOCTRINE_EQUIPMENT_DESC";
            Plugin.DroneEquipment.loreToken = "DOCTRINE_EQUIPMENT_DESC";
            Plugin.DroneEquipment.pickupIconSprite = Plugin.Icons[2];
            Plugin.DroneEquipment.cooldown = 10f;
            // The drone equipment cannot drop, be randomly triggered or chosen by Enigma, and is
            // kept out of single and multiplayer pools.
            Plugin.DroneEquipment.canDrop = false;
            Plugin.DroneEquipment.enigmaCompatible = false;
            Plugin.DroneEquipment.canBeRandomlyTriggered = false;
            Plugin.DroneEquipment.appearsInSinglePlayer = false;
            Plugin.DroneEquipment.appearsInMultiPlayer = false;
            pack.equipmentDefs.Add(new[] { Plugin.DroneEquipment });

            // The swarm template gets a NetworkIdentity and a NetworkTransform that syncs every
            // .05 s (20 times a second), is cloned as a networked prefab, and the inactive
            // template is destroyed.
            var swarmSource = new GameObject("DoctrineSwarmSource");
            swarmSource.SetActive(false);
            swarmSource.AddComponent<NetworkIdentity>();
            var networkTransform = swarmSource.AddComponent<NetworkTransform>();
            networkTransform.transformSyncMode = NetworkTransform.TransformSyncMode.SyncTransform;
            networkTransform.sendInterval = .05f;
            swarmSource.AddComponent<TeamFilter>();
            swarmSource.AddComponent<Swarm>();
            Plugin.SwarmPrefab = PrefabAPI.InstantiateClone(swarmSource, "DoctrineSwarmProjectile", true);
            UnityEngine.Object.DestroyImmediate(swarmSource);

            var model = body.GetComponentInChildren<CharacterModel>();
            Art.BuildModel(model, false);
            // The lobby display clones Commando's display; its model is detached from any body
            // before being rebuilt in display mode, and a missing CharacterModel stops loading.
            var display = PrefabAPI.InstantiateClone(LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterDisplays/CommandoDisplay"), "DoctrineDisplay", false);
            var displayModel = display.GetComponentInChildren<CharacterModel>();
            if (!displayModel) throw new InvalidOperationException("Commando display prefab has no CharacterModel in its hierarchy.");
            displayModel.body = null;
            Art.BuildModel(displayModel, true);
            var survivor = ScriptableObject.CreateInstance<SurvivorDef>();
            survivor.name = "Doctrine";
            survivor.bodyPrefab = body;
            survivor.displayPrefab = display;
            survivor.displayNameToken = "DOCTRINE_NAME";
            survivor.descriptionToken = "DOCTRINE_DESCRIPTION";
            survivor.outroFlavorToken = "DOCTRINE_OUTRO";
            survivor.mainEndingEscapeFailureFlavorToken = "DOCTRINE_FAILURE";
            survivor.primaryColor = accent;
            survivor.desiredSortPosition = 50f;
            pack.bodyPrefabs.Add(new[] { body });
            pack.survivorDefs.Add(new[] { survivor });
            var masterSource = LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterMasters/CommandoMonsterMaster");
            // A cloned Commando monster master pointed at the new body, so the survivor can also
            // be spawned under AI control.
            var master = PrefabAPI.InstantiateClone(masterSource, "DoctrineMonsterMaster", true);
            master.GetComponent<CharacterMaster>().bodyPrefab = body;
            pack.masterPrefabs.Add(new[] { master });
            // Registers six state types, including DronesState and DeliveranceState, which no
            // skill here uses as its activation state, so the state catalog knows them too.
            pack.entityStateTypes.Add(new[] { typeof(ScepterState), typeof(DronesState), typeof(MomentumState), typeof(DeliveranceState), typeof(DeliveranceAimState), typeof(InfuseState) });
            Plugin.Log("Doctrine content built: survivor, 4 skills, locked drone equipment, animated model.");
        }

        /// <summary>
        /// Adds one GenericSkill with a single-variant family to the body and registers its
        /// SkillDef and SkillFamily in the pack. Tokens follow a fixed pattern: slot "Utility"
        /// gives DOCTRINE_UTILITY_NAME and DOCTRINE_UTILITY_DESC.
        /// </summary>
        private GenericSkill Skill(GameObject body, string slot, Type state, string machine, float cooldown, bool press, int icon)
        {
            var generic = body.AddComponent<GenericSkill>();
            generic.skillName = slot;
            // Only the primary uses the ScepterSkillDef type; every other slot gets a plain
            // SkillDef.
            var def = slot == "Primary" ? ScriptableObject.CreateInstance<ScepterSkillDef>() : ScriptableObject.CreateInstance<SkillDef>();
            def.name = "Doctrine" + slot;
            def.skillName = "Doctrine" + slot;
            def.skillNameToken = "DOCTRINE_" + slot.ToUpperInvariant() + "_NAME";
            def.skillDescriptionToken = "DOCTRINE_" + slot.ToUpperInvariant() + "_DESC";
            def.activationState = new SerializableEntityStateType(state);
            def.activationStateMachineName = machine;
            def.baseMaxStock = 1;
            def.baseRechargeInterval = cooldown;
            def.requiredStock = 1;
            // With zero cooldown, activation consumes nothing, so one stock with requiredStock 1
            // stays usable indefinitely.
            def.stockToConsume = cooldown > 0 ? 1 : 0;
            def.rechargeStock = 1;
            def.fullRestockOnAssign = true;
            def.beginSkillCooldownOnSkillEnd = true;
            def.interruptPriority = InterruptPriority.Skill;
            // Only Primary and Special count as combat skills; Secondary and Utility do not.
            def.isCombatSkill = slot == "Primary" || slot == "Special";
            def.mustKeyPress = press;
            def.cancelSprintingOnActivation = true;
            def.icon = Plugin.Icons[icon];
            var family = ScriptableObject.CreateInstance<SkillFamily>();
            family.name = "Doctrine" + slot + "Family";
            family.variants = new[] { new SkillFamily.Variant { skillDef = def, viewableNode = new ViewablesCatalog.Node(def.skillNameToken, false, null) } };
            // The family is assigned through GenericSkill's private _skillFamily field by
            // reflection.
            AccessTools.Field(typeof(GenericSkill), "_skillFamily").SetValue(generic, family);
            pack.skillDefs.Add(new[] { def });
            pack.skillFamilies.Add(new[] { family });
            return generic;
        }
    }

    internal static class ShoulderDetail
    {
        /// <summary>
        /// Builds a closed lofted shell along x: eight cross-section rings of 33 vertices at the xs
        /// stations, joined by quad strips and capped at both ends by triangle fans. armor picks a
        /// taller, boxier profile, otherwise a lower, rounder one.
        /// </summary>
        private static Mesh Shell(bool armor)
        {
            var vertices = new System.Collections.Generic.List<Vector3>();
            var uvs = new System.Collections.Generic.List<Vector2>();
            var triangles = new System.Collections.Generic.List<int>();
            float[] xs = { -0.10f, -0.085f, -0.040f, 0.025f, 0.090f, 0.150f, 0.205f, 0.240f };
            // Heights shrink toward the last station (.005 or .012), so the shell tapers almost to
            // an edge at x = .240.
            float[] heights = armor ? new[] { .060f, .100f, .140f, .160f, .150f, .120f, .070f, .005f } : new[] { .070f, .110f, .130f, .135f, .120f, .090f, .055f, .012f };
            for (int i = 0; i < xs.Length; i++)
            {
                // j runs to 32 inclusive, so each ring's last vertex repeats the first at theta =
                // 2π and gets its own UV v of 1.
                for (int j = 0; j <= 32; j++)
                {
                    float theta = j * 2f * Mathf.PI / 32f;
                    float c = Mathf.Cos(theta), s = Mathf.Sin(theta);
                    // z is a signed power of sin; exponent .40 for armor pushes the sides out
                    // toward a squarer section, .72 stays nearer an ellipse, and at theta = π/2
                    // both reach the station height.
                    float z = Mathf.Sign(s) * Mathf.Pow(Mathf.Abs(s), armor ? .40f : .72f) * heights[i];
                    // y mixes a cos profile with a lift on the upper half that grows with positive
                    // x; for armor the top bulges by cos^.55 × .50 while the underside flattens to
                    // cos × .25. Armor at x = .240, theta = 0: .025 + .50 × .005 + (.02 + .240 ×
                    // .22) = .025 + .0025 + .0728 = .1003.
                    float y = .025f + (armor ? (c >= 0 ? Mathf.Pow(c, .55f) * .50f : c * .25f) : c * .45f) * heights[i] + Mathf.Max(0, c) * (.02f + Mathf.Max(0, xs[i]) * .22f);
                    vertices.Add(new Vector3(xs[i], y, z));
                    uvs.Add(new Vector2(i / 7f, j / 32f));
                }
            }
            // Each of the 7 bands has 32 quads: with a = i*33 + j, a+1 is the next vertex on the
            // same ring and a+33 the same angle on the next ring, split into two triangles.
            for (int i = 0; i < 7; i++) for (int j = 0; j < 32; j++)
            {
                int a = i * 33 + j;
                triangles.AddRange(new[] { a, a + 1, a + 33, a + 1, a + 34, a + 33 });
            }
            // Caps fan around each ring's first vertex, 0 for the first ring and 231 (7 × 33) for
            // the last, with reversed winding so they face opposite ways; j up to 30 reaches
            // vertex 31, and vertex 32 coincides with the hub, closing the fan.
            for (int j = 1; j < 31; j++)
            {
                triangles.AddRange(new[] { 0, j + 1, j, 231, 231 + j, 231 + j + 1 });
            }
            var shell = new Mesh();
            shell.name = armor ? "DoctrineKeelPauldron" : "DoctrineEmbroideredShoulder";
            shell.SetVertices(vertices); shell.SetUVs(0, uvs); shell.SetTriangles(triangles, 0); shell.RecalculateNormals();
            return shell;
        }

        internal static void Build(MeshMaker m, Vector3 p, int bone, bool left)
        {
            // side flips x for the left shoulder, and scale carries the same flip for the shell
            // mesh and the seam points.
            float side = left ? -1f : 1f; var scale = new Vector3(side, 1f, 1f);
            // The right shoulder builds only the stabilizer and returns, so it gets none of the
            // pauldron parts below.
            if (!left)
            {
                // Asymmetric collectible stabilizer: a swept rear skin, its
                // anterior leading edge and a coiled filament. No downward
                // spike or generic forked fin.
                var panel = new[] { p + new Vector3(-.070f, .025f, -.090f), p + new Vector3(.060f, .030f, -.100f), p + new Vector3(.120f, -.025f, .010f), p + new Vector3(.075f, -.070f, .110f), p + new Vector3(-.065f, -.025f, .100f) };
                m.Shape(ModelGeometry.Panel(panel, .009f), Vector3.zero, Vector3.one, Quaternion.identity, bone, 0);
                // The leading-edge tube follows the first four panel corners, lifted .005 along y.
                var edge = new[] { panel[0] + Vector3.up * .005f, panel[1] + Vector3.up * .005f, panel[2] + Vector3.up * .005f, panel[3] + Vector3.up * .005f };
                m.Shape(ModelGeometry.Tube(edge, .004f, 8), Vector3.zero, Vector3.one, Quaternion.identity, bone, 1);
                var coil = new[] { p + new Vector3(-.030f, -.020f, .115f), p + new Vector3(.070f, -.055f, .120f), p + new Vector3(.035f, -.105f, .105f) };
                m.Shape(ModelGeometry.Panel(coil, .006f), Vector3.zero, Vector3.one, Quaternion.identity, bone, 6);
                return;
            }

            // Left Suppression pauldron: one continuous sculpted mass plus one
            // exposed stress strap. No pendant spike, separate fan or sigil.
            m.Shape(Shell(true), p, scale, Quaternion.identity, bone, 7);
            // Each seam is drawn on both faces of the shell by mirroring z with seamSide, then x
            // is flipped by scale and the points are moved to p.
            float[] seams = { -1f, 1f };
            foreach (var seamSide in seams)
            {
                var seam = new[] { new Vector3(-.080f, .045f, seamSide * .115f), new Vector3(-.015f, .065f, seamSide * .160f), new Vector3(.080f, .055f, seamSide * .170f), new Vector3(.170f, .03f, seamSide * .120f), new Vector3(.235f, .03f, seamSide * .025f) };
                for (int i = 0; i < seam.Length; i++) seam[i] = p + Vector3.Scale(seam[i], scale);
                m.Shape(ModelGeometry.Tube(seam, .006f, 10), Vector3.zero, Vector3.one, Quaternion.identity, bone, 1);
            }
            // The grip arches over the top, up to y = .18, and flips x by multiplying with side
            // directly instead of through scale.
            var leftGrip = new[] { p + new Vector3(side * -.075f, .11f, 0f), p + new Vector3(side * .025f, .18f, 0f), p + new Vector3(side * .150f, .16f, 0f), p + new Vector3(side * .245f, .06f, 0f) };
            m.Shape(ModelGeometry.Tube(leftGrip, .009f, 10), Vector3.zero, Vector3.one, Quaternion.identity, bone, 1);
            var strap = new[] { p + new Vector3(-.020f, -.015f, .160f), p + new Vector3(-.150f, -.015f, .130f), p + new Vector3(-.190f, -.085f, .095f), p + new Vector3(-.070f, -.105f, .130f) };
            m.Shape(ModelGeometry.Panel(strap, .018f), Vector3.zero, Vector3.one, Quaternion.identity, bone, 7);
            // A triangular cluster of small rings, 3 in the first row, then 2, then 1, six in all;
            // each row steps down .022 in y and .006 in z, each column .025 in x.
            for (int row = 0; row < 3; row++)
            {
                for (int column = 0; column < 3 - row; column++)
                {
                    m.Shape(ModelGeometry.Ring(.009f, .002f), p + new Vector3(-.055f - column * .025f, -.015f - row * .022f, .174f - row * .006f), Vector3.one, Quaternion.identity, bone, 0);
                }
            }
            m.Shape(ModelGeometry.Ring(.036f, .006f), p + new Vector3(-.045f, .035f, .150f), Vector3.one, Quaternion.identity, bone, 2);
        }
    }
}
