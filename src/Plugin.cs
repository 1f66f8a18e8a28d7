/*
 * Registers a BepInEx plugin that binds the character's settings, hooks game loading and body
 * startup, and applies Harmony patches from its own assembly. Awake stores the instance and binds
 * the config entries into static fields that other code reads through Value. It then subscribes
 * content, load, body-start and server damage handlers, and patches last; OnDestroy removes those
 * same subscriptions and the patches. On load the plugin adds a GUID;VERSION signature to the
 * network mod list, so peers are checked for a matching build. Bodies whose base name token is
 * DOCTRINE_NAME get a controller, and on the server they are also given the drone equipment.
 */
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.Networking;
using RoR2;
using RoR2.ContentManagement;
using HarmonyLib;

namespace DoctrineMod
{
    /// <summary>
    /// GUID and VERSION are used three ways: as the BepInEx identity, as the Harmony id, and as the
    /// network signature, so changing either changes what peers must match.
    /// </summary>
    [BepInPlugin(GUID, "Doctrine / 血律", VERSION)]
    [BepInDependency("com.bepis.r2api.language", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.bepis.r2api.prefab", BepInDependency.DependencyFlags.HardDependency)]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also names the Harmony instance, so UnpatchSelf in OnDestroy removes only patches
        /// registered under this id.
        /// </summary>
        public const string GUID = "community.overwatch.doctrine";
        /// <summary>
        /// Changing this value changes the network signature, for example from
        /// "community.overwatch.doctrine;1.0.1" to a new string that older peers will not match.
        /// </summary>
        public const string VERSION = "1.0.1";
        /// <summary>
        /// Set first thing in Awake; Trace and Log dereference it, so calling them before Awake
        /// throws a NullReferenceException.
        /// </summary>
        internal static Plugin Instance;
        /// <summary>
        /// Static so other classes read tuning without a Plugin reference; each field stays null
        /// until its Config.Bind runs in Awake.
        /// </summary>
        internal static ConfigEntry<float> ScepterDamage, InfusedDamage, HealCoefficient, DroneHeal, DroneSpeed, Suppression, EliteSuppression, BossSuppression, SwarmSpeed, SwarmCastRange, SwarmRadius, SwarmDuration, SwarmDamage, SwarmHeal, SwarmBarrier, FalloffStart, FalloffEnd, MinimumDamage, ShotInterval, DroneDuration, DashDuration, FlightDuration, DashSpeed, FlightSpeed, InfuseCooldown, HUDOffset, HUDScale;
        internal static ConfigEntry<bool> ShowHUD, Diagnostics;
        internal static ConfigEntry<float> PassiveInfuse, PassiveUltimate;
        internal static ConfigEntry<float> VFXScale, InfusedRadius, PrimaryRadius, PrimaryHealingRadius, InfusedHealingRadius, MomentumRadius, MomentumDamagePerSecond, MomentumBurnDuration;
        internal static ConfigEntry<bool> EnableAudio, EnableUltimateVoice;
        internal static ConfigEntry<float> AudioVolume, UltimateVoiceVolume;
        internal static BuffDef Infused, InfusionSpent, InfuseCredit, UltimateCredit, Invigorated, Shrouded,
            Suppressed;
        /// <summary>
        /// BodyStarted checks this for null, so while it is unset, no equipment is granted and
        /// nothing fails.
        /// </summary>
        internal static EquipmentDef DroneEquipment;
        internal static GameObject BodyPrefab, SwarmPrefab, CombatEffect;
        internal static Sprite[] Icons;
        /// <summary>
        /// Kept so OnDestroy can undo exactly the patches applied in Awake.
        /// </summary>
        Harmony harmony;

        /// <summary>
        /// The order matters: the instance is set before anything can log, the settings are bound
        /// before handlers that read them are subscribed, and patching comes last.
        /// </summary>
        void Awake()
        {
            Instance = this;
            ShowHUD = Config.Bind("Controls", "ShowInfuseHUD", true, "Show compact Infuse charges and recharge bar below the crosshair.");
            HUDOffset = Config.Bind("Controls", "InfuseHUDOffset", 58f, "Distance below screen-center crosshair, in 1080p pixels.");
            // AcceptableValueRange clamps values read from the config file into the given range,
            // here 0.5 to 2; entries bound without a ConfigDescription range accept any float.
            HUDScale = Config.Bind("Controls", "InfuseHUDScale", 1f, new ConfigDescription("Scale of compact charge UI.", new AcceptableValueRange<float>(0.5f, 2f)));
            InfuseCooldown = Config.Bind("Balance", "InfuseRechargeSeconds", 8f, new ConfigDescription("Base recharge time per Infuse charge; modified by RoR2 cooldown items.", new AcceptableValueRange<float>(0.2f, 60f)));
            Diagnostics = Config.Bind("Testing", "Diagnostics", false, "Log casts and combat results to BepInEx for testing.");
            // Both passive rates allow 0, which leaves the configured rate at zero seconds
            // returned per 100 damage or healing.
            PassiveInfuse = Config.Bind("Passive", "InfuseSecondsPer100", 0.5f, new ConfigDescription("Infuse recharge returned per 100 actual damage or effective skill healing. No stored credit at full stock.", new AcceptableValueRange<float>(0f, 10f)));
            PassiveUltimate = Config.Bind("Passive", "UltimateSecondsPer100", 1f, new ConfigDescription("Ultimate recharge returned per 100 actual damage or effective skill healing.", new AcceptableValueRange<float>(0f, 20f)));
            VFXScale = Config.Bind("Visuals", "EffectIntensity", 1f, new ConfigDescription("Brightness and width of original Doctrine combat effects; does not alter hit detection.", new AcceptableValueRange<float>(0.5f, 2f)));
            EnableAudio = Config.Bind("Audio", "EnableSkillSounds", true, "Enable distinct weapon and skill cues; respects master and SFX volume.");
            UltimateVoiceVolume = Config.Bind("Audio", "UltimateVoiceVolume", 1.3f, new ConfigDescription("Independent ultimate voice gain; follows master and SFX volume.", new AcceptableValueRange<float>(0f, 2f)));
            AudioVolume = Config.Bind("Audio", "SkillVolume", 0.65f, new ConfigDescription("Additional sound volume multiplier.", new AcceptableValueRange<float>(0f, 1f)));
            EnableUltimateVoice = Config.Bind("Audio", "EnableUltimateVoice", true, "Play the custom bank's ultimate voice event when a compiled DoctrineAudio.bnk is installed.");
            // Runs after the audio entries are bound but before the balance entries, so any
            // balance field read during this call is still null.
            DoctrineAudio.Initialize(gameObject);
            ScepterDamage = Config.Bind("Balance", "ScepterDamageCoefficient", 3.8f, new ConfigDescription("Damage per single normal shot.", new AcceptableValueRange<float>(0.1f, 20f)));
            PrimaryRadius = Config.Bind("Balance", "PrimaryHitRadius", 1.5f, new ConfigDescription("Normal shot radius in meters, plus target body radius.", new AcceptableValueRange<float>(0.1f, 3f)));
            InfusedRadius = Config.Bind("Balance", "InfusedShockRadius", 4.5f, new ConfigDescription("Radius of instantaneous piercing shock, in meters.", new AcceptableValueRange<float>(1f, 10f)));
            PrimaryHealingRadius = Config.Bind("Balance", "PrimaryHealingRadius", 2f, new ConfigDescription("Base ally healing radius in meters, plus the target body radius.", new AcceptableValueRange<float>(0.1f, 10f)));
            InfusedHealingRadius = Config.Bind("Balance", "InfusedHealingRadius", 5.5f, new ConfigDescription("Base infused ally healing radius in meters, plus the target body radius.", new AcceptableValueRange<float>(0.1f, 15f)));
            InfusedDamage = Config.Bind("Balance", "InfusedDamageCoefficient", 10f, new ConfigDescription("Damage per infused piercing shot.", new AcceptableValueRange<float>(0.1f, 40f)));
            ShotInterval = Config.Bind("Balance", "ShotInterval", 0.8f, new ConfigDescription("Recovery between single click shots, divided by attack speed.", new AcceptableValueRange<float>(0.1f, 3f)));
            // FalloffStart and FalloffEnd have no range, so the file can set End below Start;
            // MinimumDamage alone is clamped, from 0.05 to 1.
            FalloffStart = Config.Bind("Balance", "FalloffStart", 40f, "Damage falloff begins at this distance in meters.");
            FalloffEnd = Config.Bind("Balance", "FalloffEnd", 100f, "Damage reaches its minimum multiplier at this distance; no range cutoff.");
            MinimumDamage = Config.Bind("Balance", "MinimumDamageMultiplier", 0.5f, new ConfigDescription("Damage retained at long range.", new AcceptableValueRange<float>(0.05f, 1f)));
            HealCoefficient = Config.Bind("Balance", "ScepterHealCoefficient", 2f, new ConfigDescription("Ally healing per shot, scaled by your damage stat.", new AcceptableValueRange<float>(0.1f, 20f)));
            DroneHeal = Config.Bind("Balance", "DroneHealFractionPerSecond", 0.05f, new ConfigDescription("Target maximum health healed per second.", new AcceptableValueRange<float>(0f, 0.3f)));
            DroneSpeed = Config.Bind("Balance", "DroneAttackSpeedBonus", 1f, new ConfigDescription("Additive attack speed bonus; 1 = +100%.", new AcceptableValueRange<float>(0f, 3f)));
            DroneDuration = Config.Bind("Balance", "DroneDuration", 8f, "Deployed drone duration in seconds.");
            DashDuration = Config.Bind("Balance", "DashDuration", 1.9f, "Normal horizontal movement duration.");
            FlightDuration = Config.Bind("Balance", "FlightDuration", 4f, "Infused free flight duration.");
            DashSpeed = Config.Bind("Balance", "DashSpeedMultiplier", 5f, "Normal dash speed relative to current movement speed.");
            FlightSpeed = Config.Bind("Balance", "FlightSpeedMultiplier", 5f, "Infused flight speed relative to current movement speed.");
            MomentumRadius = Config.Bind("Balance", "MomentumContactRadius", 5f, new ConfigDescription("Movement contact and lingering afterimage burn radius in meters.", new AcceptableValueRange<float>(1f, 15f)));
            MomentumDamagePerSecond = Config.Bind("Balance", "MomentumContactDamagePerSecond", 2f, new ConfigDescription("Contact damage coefficient per second; ticks every 0.2s with 0.3 proc coefficient.", new AcceptableValueRange<float>(0f, 20f)));
            MomentumBurnDuration = Config.Bind("Balance", "MomentumBurnDuration", 3f, new ConfigDescription("Native burn duration from movement contact or a lingering afterimage.", new AcceptableValueRange<float>(0.5f, 10f)));
            // The three suppression caps are unclamped fractions: with the defaults, normal
            // enemies use 0.5, elites 0.3 and champion or boss bodies 0.2.
            Suppression = Config.Bind("Balance", "DeliveranceNormalReduction", 0.5f, "Maximum health suppression cap for normal enemies; ramps up over 3 seconds.");
            EliteSuppression = Config.Bind("Balance", "DeliveranceEliteReduction", 0.3f, "Maximum health suppression cap for elites.");
            BossSuppression = Config.Bind("Balance", "DeliveranceBossReduction", 0.2f, "Maximum health suppression cap for champion/boss bodies.");
            SwarmCastRange = Config.Bind("Balance", "DeliveranceCastRange", 12f, new ConfigDescription("Maximum aimed placement distance in meters. Mod default; original game value not verified.", new AcceptableValueRange<float>(1f, 100f)));
            SwarmSpeed = Config.Bind("Balance", "DeliveranceTravelSpeed", 3.6f, "Moving swarm speed, meters per second; bounces off world geometry.");
            SwarmRadius = Config.Bind("Balance", "DeliveranceRadius", 14f, "Swarm support and damage radius in meters.");
            SwarmDuration = Config.Bind("Balance", "DeliveranceDuration", 7f, "Moving swarm lifetime in seconds.");
            SwarmDamage = Config.Bind("Balance", "DeliveranceDamagePerSecond", 3f, "Damage coefficient per second; 3 = 300% per second.");
            SwarmHeal = Config.Bind("Balance", "DeliveranceHealPerSecond", 0.04f, "Ally maximum health healed per second.");
            SwarmBarrier = Config.Bind("Balance", "DeliveranceBarrierPerSecond", 0.05f, "Ally maximum health granted as barrier per second.");
            // These four subscriptions are to static events, so OnDestroy must remove each one, or
            // the handlers stay attached after the plugin is gone.
            ContentManager.collectContentPackProviders += Collect;
            RoR2Application.onLoad += RequireMatchingMod;
            CharacterBody.onBodyStartGlobal += BodyStarted;
            // onServerDamageDealt is raised by the game only on the server, so
            // LifeCircuit.DamageDealt never runs on pure clients.
            GlobalEventManager.onServerDamageDealt += LifeCircuit.DamageDealt;
            harmony = new Harmony(GUID);
            // PatchAll scans this assembly for Harmony patch classes and applies every one it
            // finds under the GUID id.
            harmony.PatchAll(typeof(Plugin).Assembly);
            Logger.LogInfo("Doctrine " + VERSION + " initializing; piercing support shots, drone equipment and Life Circuit passive.");
        }

        /// <summary>
        /// Mirrors Awake in reverse: it unsubscribes the same four handlers, disposes the effects,
        /// then removes the patches.
        /// </summary>
        void OnDestroy()
        {
            ContentManager.collectContentPackProviders -= Collect;
            RoR2Application.onLoad -= RequireMatchingMod;
            CharacterBody.onBodyStartGlobal -= BodyStarted;
            GlobalEventManager.onServerDamageDealt -= LifeCircuit.DamageDealt;
            DoctrineVFX.Dispose();
            // harmony is null if Awake stopped before creating it, for example when an earlier
            // step throws.
            if (harmony != null) harmony.UnpatchSelf();
        }

        /// <summary>
        /// Server and clients must agree on both skills and numeric tuning.
        /// </summary>
        void RequireMatchingMod()
        {
            // With the current constants, this builds "community.overwatch.doctrine;1.0.1".
            string signature = GUID + ";" + VERSION;
            // The ?? handles a list that has not been set yet, and Distinct keeps a repeated call
            // from adding a second copy of the signature.
            NetworkModCompatibilityHelper.networkModList =
                (NetworkModCompatibilityHelper.networkModList ?? Enumerable.Empty<string>())
                .Concat(new[] { signature })
                .Distinct()
                .ToArray();
        }

        void Collect(ContentManager.AddContentPackProviderDelegate add)
        {
            // A fresh content pack provider is handed to the game each time providers are
            // collected.
            add(new DoctrineContent());
        }

        /// <summary>
        /// Runs for every body that starts, on both server and clients, and for every body type,
        /// not just this character's.
        /// </summary>
        void BodyStarted(CharacterBody body)
        {
            // The GetComponent check stops a second controller from being added if the body
            // already has one.
            if (body.baseNameToken == "DOCTRINE_NAME" && !body.GetComponent<DoctrineController>())
                body.gameObject.AddComponent<DoctrineController>();
            // Guarded by NetworkServer.active so that only the server writes the inventory; the
            // inventory and DroneEquipment checks skip bodies without an inventory and the case
            // where the equipment is not yet defined.
            if (NetworkServer.active && body.baseNameToken == "DOCTRINE_NAME" && body.inventory && DroneEquipment)
            {
                // EquipmentLocation.zero is passed by ref as the target slot for
                // SetEquipmentIndex.
                EquipmentLocation location = EquipmentLocation.zero;
                body.inventory.SetEquipmentIndex(DroneEquipment.equipmentIndex, ref location);
            }
            // Unlike the controller, this is added to every body regardless of its name token,
            // once per body.
            if (!body.GetComponent<DroneVisual>()) body.gameObject.AddComponent<DroneVisual>();
        }

        /// <summary>
        /// Output appears only when Testing/Diagnostics is enabled, so per-cast logging costs only
        /// a bool check when it is off.
        /// </summary>
        internal static void Trace(string text)
        {
            if (Diagnostics.Value) Instance.Logger.LogInfo(text);
        }

        /// <summary>
        /// Logs unconditionally, for messages that must appear even with Diagnostics off.
        /// </summary>
        internal static void Log(string text)
        {
            Instance.Logger.LogInfo(text);
        }
    }
}
