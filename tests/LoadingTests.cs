// The plug-in's start through the loader, its end, and its settings file.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using DoctrineMod;
using HarmonyLib;
using RoR2;
using RoR2.ContentManagement;
using UnityEngine;
using Xunit;

public class LoadingTests : World
{
    /// <summary>
    /// The entry the mod adds to the network mod list; clients must match it to play together.
    /// </summary>
    const string Signature = "community.overwatch.doctrine;1.0.1";

    // "PatchClass Type.Method" for every patch the plug-in's Harmony instance holds.
    static string[] Patched() => Harmony.GetAllPatchedMethods().SelectMany(method =>
    {
        var info = Harmony.GetPatchInfo(method);
        // Only prefixes and postfixes owned by the plug-in's GUID are kept, so patches from other
        // owners do not affect the lists compared below.
        return info.Prefixes.Concat(info.Postfixes).Where(p => p.owner == Plugin.GUID)
            .Select(p => p.PatchMethod.DeclaringType.Name + " " + method.DeclaringType.Name + "." + method.Name);
    }).Distinct().OrderBy(s => s, StringComparer.Ordinal).ToArray();

    // The plug-in's handlers on the game's static events.
    static string[] Handlers() => new[] { (typeof(ContentManager), "collectContentPackProviders"), (typeof(RoR2Application), "onLoad"),
            (typeof(CharacterBody), "onBodyStartGlobal"), (typeof(GlobalEventManager), "onServerDamageDealt") }
        .SelectMany(e => ((Delegate)e.Item1.GetField(e.Item2, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).GetValue(null))?.GetInvocationList() ?? Array.Empty<Delegate>())
        .Where(d => d.Method.DeclaringType == typeof(Plugin) || d.Method.DeclaringType == typeof(LifeCircuit))
        .Select(d => d.Method.Name).OrderBy(n => n, StringComparer.Ordinal).ToArray();

    // The next start: the plug-in ends, the world is fresh, the loader starts it on the edited file.
    void Restart(Func<string, string> edit)
    {
        string text = edit(File.ReadAllText(ConfigPath));
        // DestroyImmediate runs the plug-in's teardown at once, so its handlers and patches are
        // gone before the next instance adds its own.
        UnityEngine.Object.DestroyImmediate(plugin.gameObject);
        StandInEngine.Reset();
        // The edited text is written only after the old plug-in is destroyed and the world is
        // reset, and the new instance from LoadPlugin then reads it.
        File.WriteAllText(ConfigPath, text);
        plugin = Chainloader.LoadPlugin(typeof(Plugin).Assembly);
        StandInGame.Load();
    }

    /// <summary>
    /// The base recharge of the body's first secondary variant, which is where the
    /// InfuseRechargeSeconds setting ends up.
    /// </summary>
    static float InfuseRecharge => Plugin.BodyPrefab.GetComponent<SkillLocator>().secondary.skillFamily.variants[0].skillDef.baseRechargeInterval;

    [Fact]
    public void LoaderStartsThePluginAndDestroyingItUndoesTheStart()
    {
        Assert.IsType<Plugin>(plugin);
        Assert.True(plugin.GetComponent<DoctrineAudio>() && plugin.GetComponent<WeaponAudio>());
        // The plug-in hooks four static events, each checked by handler name.
        Assert.Equal(new[] { "BodyStarted", "Collect", "DamageDealt", "RequireMatchingMod" }, Handlers());
        Assert.Equal(new[]
        {
            "BossSuppressionPatch HUDBossHealthBarController.LateUpdate", "DamagePatch HealthComponent.TakeDamage",
            "DroneEquipmentPatch EquipmentSlot.PerformEquipmentAction", "DroneLockPatch Inventory.SetEquipment",
            "DronePickupPatch EquipmentDef.AttemptGrant", "StatPatch CharacterBody.RecalculateStats",
            "SuppressionBar HealthComponent.GetHealthBarValues"
        }, Patched());
        // The network list holds the mod's signature alone.
        Assert.Equal(new[] { Signature }, NetworkModCompatibilityHelper.networkModList);

        UnityEngine.Object.DestroyImmediate(plugin.gameObject);
        // Destroying the plug-in removes every handler and patch it added.
        Assert.Empty(Handlers());
        Assert.Empty(Patched());
    }

    [Fact]
    public void RepeatedOnLoadListsTheModOnceAfterOthers()
    {
        NetworkModCompatibilityHelper.networkModList = new[] { "other.mod;2.0" };
        // Running onLoad twice adds the signature after the existing entry, and only once.
        RoR2Application.onLoad();
        RoR2Application.onLoad();
        Assert.Equal(new[] { "other.mod;2.0", Signature }, NetworkModCompatibilityHelper.networkModList);
    }

    [Fact]
    public void SettingsFileHoldsEveryBindingAndAnEditIsReadOnTheNextLoad()
    {
        string text = File.ReadAllText(ConfigPath);
        var entries = typeof(Plugin).GetFields(BindingFlags.Static | BindingFlags.NonPublic).Select(f => f.GetValue(null)).OfType<ConfigEntryBase>().ToArray();
        // Every static ConfigEntryBase field on Plugin counts as a binding, and the file must show
        // the same number of key lines.
        Assert.Equal(43, entries.Length);
        Assert.Equal(43, text.Split('\n').Count(line => !line.StartsWith("#") && line.Contains(" = ")));
        Assert.Equal(new[] { "[Audio]", "[Balance]", "[Controls]", "[Passive]", "[Testing]", "[Visuals]" }, text.Split('\n').Where(line => line.StartsWith("[")));
        // Each entry's description and setting type appear in the file in the layout shown below.
        Assert.All(entries, e => Assert.Contains("## " + e.Description.Description + "\n# Setting type: " + e.SettingType.Name + "\n", text));
        Assert.Contains("## Base recharge time per Infuse charge; modified by RoR2 cooldown items.\n# Setting type: Single\n# Default value: 8\n"
            + "# Acceptable value range: From 0.2 to 60\nInfuseRechargeSeconds = 8\n", text);
        Assert.Contains("# Default value: false\nDiagnostics = false\n", text);

        // Raising the Scepter coefficient from 3.8 to 5 makes a primary hit deal 12 × 5 = 60.
        Restart(t => t.Replace("ScepterDamageCoefficient = 3.8", "ScepterDamageCoefficient = 5"));
        StartRun();
        var enemy = Spawn(TeamIndex.Monster, new Vector3(0, 1, 20));
        float before = enemy.healthComponent.health;
        StandInGame.AimAt(enemy.corePosition);
        Press(() => Input.primary = true);
        Assert.Equal(before - 12f * 5f, enemy.healthComponent.health, 2);
    }

    [Theory]
    [InlineData("100", 60f)]
    [InlineData("0", .2f)]
    [InlineData("12.5", 12.5f)]
    public void RechargeSettingIsHeldInsideItsRange(string written, float read)
    {
        // The default of 8 s reaches the skill before any edit.
        Assert.Equal(8f, InfuseRecharge);
        Restart(t => t.Replace("InfuseRechargeSeconds = 8", "InfuseRechargeSeconds = " + written));
        // Values are held inside 0.2 to 60: 100 becomes 60, 0 becomes 0.2, and 12.5 is kept.
        Assert.Equal(read, Plugin.InfuseCooldown.Value);
        Assert.Equal(read, InfuseRecharge);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void DiagnosticsSettingDecidesWhetherTracesAreLogged(bool diagnostics)
    {
        Restart(t => t.Replace("Diagnostics = false", "Diagnostics = " + (diagnostics ? "true" : "false")));
        StartRun();
        var enemy = Spawn(TeamIndex.Monster, new Vector3(0, 1, 20));
        StandInGame.AimAt(enemy.corePosition);
        Press(() => Input.primary = true);
        // The hit lands in both rows, so only the log line depends on the setting.
        Assert.True(enemy.healthComponent.health < enemy.maxHealth);
        // The exact trace line for the hit is logged only when Diagnostics is true.
        Assert.Equal(diagnostics, ManualLogSource.Lines.Contains("[Info   :Doctrine / 血律] Scepter hit CommandoBody(Clone) allied=False infused=False"));
    }
}
