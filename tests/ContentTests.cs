// The survivor's content as the game's load registers it, its language file and its model with the embedded parts.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Logging;
using DoctrineMod;
using HarmonyLib;
using RoR2;
using RoR2.ContentManagement;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

public class ContentTests : World
{
    /// <summary>
    /// One Harmony id serves every test, so Dispose can remove exactly these patches by it.
    /// </summary>
    static readonly Harmony harmony = new Harmony("tests.doctrine.resources");
    /// <summary>
    /// Resource names to serve in place of the embedded ones; a null value makes the resource read
    /// as missing.
    /// </summary>
    static readonly Dictionary<string, byte[]> replaced = new Dictionary<string, byte[]>();

    /// <summary>
    /// Parts are reset before and after each test, so every test loads them anew from its own
    /// resources.
    /// </summary>
    public ContentTests() : base(load: false) => ResetParts();

    public override void Dispose()
    {
        // Patches come off and the map is emptied before the base teardown, so no later test reads
        // replaced resources.
        harmony.UnpatchAll(harmony.Id);
        replaced.Clear();
        ResetParts();
        base.Dispose();
    }

    /// <summary>
    /// Harmony prefix on GetManifestResourceStream. Returning true runs the real method for other
    /// assemblies and unlisted names; returning false skips it and hands back __result.
    /// </summary>
    static bool Resource(Assembly __instance, string name, ref Stream __result)
    {
        if (__instance != typeof(Plugin).Assembly || !replaced.TryGetValue(name, out byte[] bytes)) return true;
        __result = bytes == null ? null : new MemoryStream(bytes);
        return false;
    }

    // Until the test ends, the Doctrine assembly's resource `name` reads as these bytes (null: missing).
    static void Replace(string name, byte[] bytes)
    {
        // The patch goes on only with the first replacement in a test, since Dispose removes it
        // and empties the map.
        if (replaced.Count == 0)
            harmony.Patch(typeof(Plugin).Assembly.GetType().GetMethod("GetManifestResourceStream", new[] { typeof(string) }), new HarmonyMethod(typeof(ContentTests), nameof(Resource)));
        replaced[name] = bytes;
    }

    // NativeParts loads once per process; cleared, the next model build loads the parts again.
    static void ResetParts()
    {
        foreach (string field in new[] { "fist", "boot", "bootMetal", "initialized" })
            typeof(NativeParts).GetField(field, BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, field == "initialized" ? false : null);
    }

    /// <summary>
    /// Part layout: int magic, int vertex count, int index count, then five zero floats per vertex
    /// and each index as an int. 3 vertices and 3 indices make 12 + 60 + 12 = 84 bytes.
    /// </summary>
    static byte[] Part(int magic, int vertices, int[] indices)
    {
        var stream = new MemoryStream();
        var writer = new BinaryWriter(stream);
        writer.Write(magic); writer.Write(vertices); writer.Write(indices.Length);
        for (int i = 0; i < vertices * 5; i++) writer.Write(0f);
        foreach (int index in indices) writer.Write(index);
        return stream.ToArray();
    }

    // Vertices bound to the right hand in the cloth renderer, to the left foot in the cloth and in the metal renderer.
    static int[] PartVertices(CharacterModel model)
    {
        var renderers = model.baseRendererInfos.Select(info => (SkinnedMeshRenderer)info.renderer).ToArray();
        // Counts the mesh's vertices whose first bone weight names the given bone.
        int Count(int m, string bone) => renderers[m].sharedMesh.boneWeights.Count(w => renderers[m].bones[w.boneIndex0].name == bone);
        return new[] { Count(0, "hand.r"), Count(0, "foot.l"), Count(7, "foot.l") };
    }

    [Fact]
    public void GameLoadRegistersTheSurvivor()
    {
        StandInGame.Load();
        var survivor = SurvivorCatalog.FindSurvivorDef("Doctrine");
        var body = survivor.bodyPrefab.GetComponent<CharacterBody>();
        // Only this one content pack is loaded, under that identifier.
        Assert.Equal("community.overwatch.doctrine", Assert.Single(ContentManager.allLoadedContentPacks).identifier);
        Assert.Equal("DoctrineBody", body.name);
        Assert.Same(body.gameObject, Assert.Single(BodyCatalog.bodyPrefabs));
        // The name, body name and subtitle tokens resolve through the language file.
        Assert.Equal(("Doctrine", "Doctrine", "Blood Law"), (Language.GetString(survivor.displayNameToken), Language.GetString(body.baseNameToken), Language.GetString(body.subtitleNameToken)));
        Assert.StartsWith("Doctrine supports allies with a piercing scepter, deployable drones and a healing swarm.\n\n< ! > Scepter", Language.GetString(survivor.descriptionToken));
        // Base and per-level maximum health, regen and damage, then move speed and crit.
        Assert.Equal((130f, 39f, 1f, .2f, 12f, 2.4f, 7f, 1f), (body.baseMaxHealth, body.levelMaxHealth, body.baseRegen, body.levelRegen, body.baseDamage, body.levelDamage, body.baseMoveSpeed, body.baseCrit));
        Assert.Equal("DoctrineCircleCrosshair", body.defaultCrosshairPrefab.name);
        Assert.Same(LegacyResourcesAPI.Load<GameObject>("Prefabs/NetworkedObjects/SurvivorPod"), body.preferredPodPrefab);

        var locator = body.GetComponent<SkillLocator>();
        Assert.Equal(4, body.GetComponents<GenericSkill>().Length);
        // Each slot's first variant, given as its state type and the name of the machine it runs
        // on.
        Assert.Equal(new[] { "ScepterState Weapon", "InfuseState Infusion", "MomentumState Body", "DeliveranceAimState Weapon" },
            new[] { locator.primary, locator.secondary, locator.utility, locator.special }.Select(skill =>
                skill.skillFamily.variants[0].skillDef.activationState.stateType.Name + " " + skill.skillFamily.variants[0].skillDef.activationStateMachineName));
        // NetworkStateMachine's private stateMachines list, expected in the order Body, Weapon,
        // Infusion.
        var machines = (EntityStateMachine[])typeof(NetworkStateMachine).GetField("stateMachines", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(body.GetComponent<NetworkStateMachine>());
        Assert.Equal(new[] { "Body", "Weapon", "Infusion" }, machines.Select(m => m.customName));
        // The Infusion machine is the last EntityStateMachine component on the body.
        Assert.Same(body.GetComponents<EntityStateMachine>().Last(), machines[2]);

        Assert.Equal(new[] { "DoctrineInfused", "DoctrineInfusionSpent", "DoctrineInfuseCredit", "DoctrineUltimateCredit", "DoctrineInvigorated", "DoctrineShrouded", "DoctrineSuppressed" },
            BuffCatalog.buffDefs.Select(b => b.name));
        // Buff indices follow registration order from 0 to 6, which puts Suppressed at 6.
        Assert.Equal(Enumerable.Range(0, 7), BuffCatalog.buffDefs.Select(b => (int)b.buffIndex));
        Assert.Same(Plugin.Suppressed, BuffCatalog.buffDefs[6]);
        var drones = Assert.Single(EquipmentCatalog.equipmentDefs);
        // The drones equipment takes index 0, cannot drop, does not appear in single player and
        // cannot be randomly triggered.
        Assert.Equal(("DoctrineDeployableDrones", 0, false, false, false), (drones.name, (int)drones.equipmentIndex, drones.canDrop, drones.appearsInSinglePlayer, drones.canBeRandomlyTriggered));
        Assert.True(Plugin.SwarmPrefab.GetComponent<Swarm>() && Plugin.SwarmPrefab.GetComponent<NetworkIdentity>());
        Assert.Same(Plugin.CombatEffect, Assert.Single(EffectCatalog.effectDefs).prefab);
        Assert.True(Plugin.CombatEffect.GetComponent<DoctrineCombatEffect>());
        Assert.Equal("DoctrineDisplay", survivor.displayPrefab.name);
        var master = Assert.Single(ContentManager.allLoadedContentPacks[0].masterPrefabs);
        Assert.Equal(("DoctrineMonsterMaster", body.gameObject), (master.name, master.GetComponent<CharacterMaster>().bodyPrefab));
        Assert.Equal(new[] { typeof(ScepterState), typeof(DronesState), typeof(MomentumState), typeof(DeliveranceState), typeof(DeliveranceAimState), typeof(InfuseState) },
            EntityStateCatalog.stateTypes);
    }

    [Fact]
    public void GameLoadBuildsTheBodyAndDisplayModels()
    {
        StandInGame.Load();
        var survivor = SurvivorCatalog.FindSurvivorDef("Doctrine");
        // The embedded hand, boot and armor parts load with 3 vertices each, the counts checked
        // below.
        Assert.Contains("[Info   :Doctrine / 血律] Embedded Doctrine parts loaded: hand=3, boot=3, armor=3", ManualLogSource.Lines);
        // The same checks hold for body and display, apart from DisplayOnly and the animator,
        // which flip between them.
        foreach (var (prefab, display) in new[] { (survivor.bodyPrefab, false), (survivor.displayPrefab, true) })
        {
            var model = prefab.GetComponentInChildren<CharacterModel>();
            var renderers = model.baseRendererInfos.Select(info => (SkinnedMeshRenderer)info.renderer).ToArray();
            // Eight renderers named DoctrineOriginalModel0 to 7; PartVertices reads renderers 0
            // and 7.
            Assert.Equal(Enumerable.Range(0, 8).Select(m => "DoctrineOriginalModel" + m), renderers.Select(r => r.name));
            Assert.All(model.baseRendererInfos, info => Assert.Same(info.defaultMaterial, info.renderer.sharedMaterial));
            Assert.Equal(new Color(1f, .015f, .35f), renderers[2].sharedMaterial.GetColor("_EmColor"));
            Assert.False(model.GetComponentsInChildren<SkinnedMeshRenderer>().Single(r => r.name == "CommandoMesh").enabled);
            // The added cape bones and grips start at bone index 16, so DoctrineStaffGrip is bone
            // 16 + 5 = 21.
            Assert.Equal(new[] { "DoctrineCapeL", "DoctrineCapeR", "DoctrineCapeMid", "DoctrineCapeHem", "DoctrineLeftGrip", "DoctrineStaffGrip" },
                renderers[0].bones.Skip(16).Select(b => b.name));
            var tip = model.GetComponentsInChildren<Transform>().Single(t => t.name == "DoctrineScepterTip");
            // The scepter tip hangs from that staff grip, .55 above it in world height.
            Assert.Same(renderers[0].bones[21], tip.parent);
            Assert.Equal(.55f, tip.position.y - tip.parent.position.y, 3);
            Assert.Equal(new[] { 3, 3, 3 }, PartVertices(model));
            var skin = Assert.Single(model.GetComponent<ModelSkinController>().skins);
            // The single skin replaces the meshes of all eight renderers, in order.
            Assert.Equal(renderers, skin.skinDefParams.meshReplacements.Select(r => r.renderer));
            Assert.True(model.GetComponent<OrbitingDrones>());
            Assert.Equal(display, model.GetComponent<DoctrinePose>().DisplayOnly);
            Assert.Equal(!display, model.GetComponent<Animator>().enabled);
        }
    }

    [Theory]
    [InlineData("DOCTRINE_NAME Doctrine", "Invalid language entry: en")]
    [InlineData("\tDoctrine", "Invalid language entry: en")]
    [InlineData("DOCTRINE_NAME\tA\nDOCTRINE_NAME\tB", "Duplicate token: DOCTRINE_NAME")]
    [InlineData(null, "Missing language: en")]
    public void MalformedLanguageFileStopsLoading(string lines, string error)
    {
        // The file starts with a # line, a blank line and a valid tab-separated entry, so only the
        // test lines are at fault: a space instead of a tab, an empty token or a repeated token.
        Replace("Doctrine.Language.en", lines == null ? null : Encoding.UTF8.GetBytes("# Doctrine\n\nDOCTRINE_SUBTITLE\tBlood Law\n" + lines + "\n"));
        // Loading fails with that message and leaves no survivor registered.
        Assert.Equal(error, Assert.Throws<InvalidDataException>(StandInGame.Load).Message);
        Assert.Empty(SurvivorCatalog.survivorDefs);
    }

    /// <summary>
    /// The rows mark the accepted range: 0 and 65536 vertices fail where 65535 passes, 2 or 4
    /// indices fail where 3 pass, and an index of -1 or of the vertex count fails. Only the last
    /// row passes.
    /// </summary>
    [Theory]
    [InlineData(0x304D5044, 3, new[] { 0, 1, 2 }, "Invalid part format")]
    [InlineData(0x314D5044, 0, new[] { 0, 1, 2 }, "Invalid part size")]
    [InlineData(0x314D5044, 65536, new[] { 0, 1, 2 }, "Invalid part size")]
    [InlineData(0x314D5044, 3, new[] { 0, 1 }, "Invalid part size")]
    [InlineData(0x314D5044, 3, new[] { 0, 1, 2, 0 }, "Invalid part size")]
    [InlineData(0x314D5044, 3, new[] { 0, 1, 3 }, "Invalid vertex index")]
    [InlineData(0x314D5044, 3, new[] { 0, -1, 2 }, "Invalid vertex index")]
    [InlineData(0x314D5044, 65535, new[] { 0, 1, 65534 }, null)]
    public void PartLoaderChecksTheFormat(int magic, int vertices, int[] indices, string error)
    {
        Replace("Doctrine.Parts.Hand", Part(magic, vertices, indices));
        // Ensure runs the part loader directly; the constructor's reset makes it load again.
        NativeParts.Ensure();
        // The log lines are joined so Contains searches the whole log as one string.
        Assert.Contains(error == null ? "Embedded Doctrine parts loaded: hand=65535, boot=3, armor=3"
            : "Embedded model parts unavailable: System.IO.InvalidDataException: " + error, string.Join("\n", ManualLogSource.Lines));
    }

    // A failing part stops the loading of those after it; TailoredModel then uses the generic sphere (273 vertices)
    // for a hand and ModelGeometry.Boot (12) for a foot, and the optional armor is left out.
    [Theory]
    [InlineData("Hand", 273, 12, 0)]
    [InlineData("Boot", 3, 12, 0)]
    [InlineData("BootArmor", 3, 3, 0)]
    public void MissingPartFallsBackToTheGenericShape(string part, int hand, int foot, int armor)
    {
        // Hand, Boot and BootArmor load in that order: with Boot missing, the hand keeps its 3
        // embedded vertices and only the foot falls back to 12.
        Replace("Doctrine.Parts." + part, null);
        StandInGame.Load();
        Assert.Equal(new[] { hand, foot, armor }, PartVertices(Plugin.BodyPrefab.GetComponentInChildren<CharacterModel>()));
        // The failure is logged with the missing part's name, and the load still completes.
        Assert.Contains("Embedded model parts unavailable: System.IO.InvalidDataException: Missing embedded part " + part, string.Join("\n", ManualLogSource.Lines));
    }
}
