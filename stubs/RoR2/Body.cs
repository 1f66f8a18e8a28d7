// Stand-in for the game's character bodies: CharacterBody, HealthComponent, damage, teams, models, motor, burns and overlays.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Rendering;

namespace RoR2
{
    public class CharacterBody : MonoBehaviour
    {
        static readonly List<CharacterBody> instancesList = new List<CharacterBody>();
        public static readonly ReadOnlyCollection<CharacterBody> readOnlyInstancesList = instancesList.AsReadOnly();
        public static event Action<CharacterBody> onBodyStartGlobal;

        public string baseNameToken, subtitleNameToken;
        public Texture portraitIcon;
        public Color bodyColor = Color.clear;
        public GameObject defaultCrosshairPrefab, sprintCrosshairPrefabOverride, preferredPodPrefab;
        public float baseMaxHealth, levelMaxHealth, baseRegen, levelRegen, baseMaxShield, levelMaxShield, baseMoveSpeed, levelMoveSpeed,
            baseDamage, levelDamage, baseAttackSpeed = 1f, levelAttackSpeed, baseCrit, levelCrit, baseArmor;
        public bool isChampion, isElite;
        public float radius = .5f;
        public Transform coreTransform, aimOriginTransform;
        public HurtBox mainHurtBox;
        public BodyIndex bodyIndex = BodyIndex.None;

        public float level { get; set; } = 1f;
        public float maxHealth { get; private set; }
        public float regen { get; private set; }
        public float maxShield { get; private set; }
        public float moveSpeed { get; private set; }
        public float damage { get; private set; }
        public float attackSpeed { get; private set; }
        public float crit { get; private set; }
        public CharacterMaster master { get; internal set; }

        public Inventory inventory => master ? master.inventory : null;
        public bool isPlayerControlled => master && master.playerControlled;
        public bool isBoss => master && master.isBoss;
        public HealthComponent healthComponent => GetComponent<HealthComponent>();
        public TeamComponent teamComponent => GetComponent<TeamComponent>();
        public InputBankTest inputBank => GetComponent<InputBankTest>();
        public SkillLocator skillLocator => GetComponent<SkillLocator>();
        public CharacterMotor characterMotor => GetComponent<CharacterMotor>();
        public ModelLocator modelLocator => GetComponent<ModelLocator>();
        public EquipmentSlot equipmentSlot => GetComponent<EquipmentSlot>();
        public Vector3 corePosition => (coreTransform ? coreTransform : transform).position;
        public Vector3 aimOrigin => (aimOriginTransform ? aimOriginTransform : transform).position;

        readonly Dictionary<BuffIndex, int> buffs = new Dictionary<BuffIndex, int>();
        struct TimedBuff { public BuffIndex index; public float timer; }
        readonly List<TimedBuff> timedBuffs = new List<TimedBuff>();
        bool statsDirty = true;

        void OnEnable() => instancesList.Add(this);
        void OnDisable() => instancesList.Remove(this);
        internal static void ClearInstances() { instancesList.Clear(); onBodyStartGlobal = null; }

        void Start()
        {
            RecalculateStats();
            var health = healthComponent;
            if (health) { health.health = maxHealth; health.shield = maxShield; }
            onBodyStartGlobal?.Invoke(this);
        }

        void FixedUpdate()
        {
            for (int i = timedBuffs.Count - 1; i >= 0; i--)
            {
                var timed = timedBuffs[i];
                timed.timer -= Time.fixedDeltaTime;
                if (timed.timer > 0f) { timedBuffs[i] = timed; continue; }
                timedBuffs.RemoveAt(i);
                SetBuffCount(timed.index, GetBuffCount(timed.index) - 1);
            }
            if (statsDirty) RecalculateStats();
        }

        // Stats are the base values plus the per-level values for each level above the first.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RecalculateStats()
        {
            statsDirty = false;
            // Buffs and items change no stat here: a buff change only sets statsDirty, and the
            // next pass gives the same numbers, whereas the game folds items and buffs into these
            // values. E.g. a level 3 Commando gets maxHealth = 110 + 33 × 2 = 176 and damage = 12
            // + 2.4 × 2 = 16.8.
            float extra = level - 1f;
            maxHealth = baseMaxHealth + levelMaxHealth * extra;
            regen = baseRegen + levelRegen * extra;
            maxShield = baseMaxShield + levelMaxShield * extra;
            moveSpeed = baseMoveSpeed + levelMoveSpeed * extra;
            damage = baseDamage + levelDamage * extra;
            attackSpeed = baseAttackSpeed + levelAttackSpeed * extra;
            crit = baseCrit + levelCrit * extra;
            var health = healthComponent;
            if (health && health.health > maxHealth) health.health = maxHealth;
            if (health && health.shield > maxShield) health.shield = maxShield;
        }

        public bool RollCrit() => Util.CheckRoll(crit);

        public int GetBuffCount(BuffDef buffDef) => buffDef ? GetBuffCount(buffDef.buffIndex) : 0;
        public int GetBuffCount(BuffIndex buffIndex) => buffs.TryGetValue(buffIndex, out int count) ? count : 0;
        public bool HasBuff(BuffDef buffDef) => GetBuffCount(buffDef) > 0;
        /// <summary>
        /// Buff changes run on clients too here; in the game AddBuff, RemoveBuff, SetBuffCount and
        /// AddTimedBuff act only on the server and warn otherwise.
        /// </summary>
        public void AddBuff(BuffDef buffDef) { if (buffDef) SetBuffCount(buffDef.buffIndex, GetBuffCount(buffDef.buffIndex) + 1); }
        public void RemoveBuff(BuffDef buffDef) { if (buffDef) SetBuffCount(buffDef.buffIndex, GetBuffCount(buffDef.buffIndex) - 1); }

        public void SetBuffCount(BuffIndex buffIndex, int newCount)
        {
            var def = BuffCatalog.GetBuffDef(buffIndex);
            if (!def) return;
            newCount = Mathf.Max(0, def.canStack ? newCount : Mathf.Min(1, newCount));
            if (newCount == GetBuffCount(buffIndex)) return;
            buffs[buffIndex] = newCount;
            statsDirty = true;
        }

        // A stacking buff gets one more timed stack; a non-stacking one keeps the longer of its timers.
        public void AddTimedBuff(BuffDef buffDef, float duration)
        {
            if (!buffDef) return;
            if (!buffDef.canStack)
                for (int i = 0; i < timedBuffs.Count; i++)
                    if (timedBuffs[i].index == buffDef.buffIndex)
                    { timedBuffs[i] = new TimedBuff { index = buffDef.buffIndex, timer = Mathf.Max(timedBuffs[i].timer, duration) }; return; }
            timedBuffs.Add(new TimedBuff { index = buffDef.buffIndex, timer = duration });
            AddBuff(buffDef);
        }

        public void ClearTimedBuffs(BuffDef buffDef)
        {
            if (!buffDef) return;
            for (int i = timedBuffs.Count - 1; i >= 0; i--)
                if (timedBuffs[i].index == buffDef.buffIndex) { timedBuffs.RemoveAt(i); RemoveBuff(buffDef); }
        }
    }

    public class HealthComponent : MonoBehaviour
    {
        public struct HealthBarValues
        {
            public float healthFraction, shieldFraction, barrierFraction, curseFraction, hullFraction, cullFraction, ospFraction,
                magneticFraction, echoFraction, disabledHealFraction, regainableHealthFraction;
        }

        public float health, shield, barrier;
        public bool godMode;
        public CharacterBody body => GetComponent<CharacterBody>();
        public bool alive => health > 0f;
        public float fullHealth => body ? body.maxHealth : 0f;
        public float fullCombinedHealth => body ? body.maxHealth + body.maxShield : 0f;
        public float Networkhealth { get => health; set => health = value; }

        // Damage (doubled on a crit) comes off barrier, then shield, then health; the server reports it.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TakeDamage(DamageInfo damageInfo)
        {
            if (!NetworkServer.active || damageInfo == null || !alive) return;
            if (godMode) damageInfo.rejected = true;
            if (damageInfo.rejected) return;
            // No armor reduction is applied and a crit always doubles, where the game scales
            // damage by armor and by the attacker's crit multiplier. E.g. 12 damage on a crit
            // gives 24: 5 barrier and 10 shield absorb 15, and health loses 9.
            float amount = Mathf.Max(0f, damageInfo.damage * (damageInfo.crit ? 2f : 1f)), before = health + shield + barrier, rest = amount;
            float taken = Mathf.Min(barrier, rest); barrier -= taken; rest -= taken;
            taken = Mathf.Min(shield, rest); shield -= taken; rest -= taken;
            // Reaching zero health raises no death event here; only the damage report below is
            // sent, whereas the game then runs its death handling.
            health = Mathf.Max(0f, health - rest);
            GlobalEventManager.ServerDamageDealt(new DamageReport(damageInfo, this, amount, before));
        }

        public float Heal(float amount, ProcChainMask procChainMask, bool nonRegen = true)
        {
            if (!NetworkServer.active || !alive || amount <= 0f) return 0f;
            float healed = Mathf.Min(amount, Mathf.Max(0f, fullHealth - health));
            health += healed;
            return healed;
        }

        public void AddBarrier(float value)
        {
            if (NetworkServer.active && alive && value > 0f) barrier = Mathf.Min(barrier + value, fullCombinedHealth);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public HealthBarValues GetHealthBarValues()
        {
            float full = fullCombinedHealth;
            if (full <= 0f) return default;
            // Only these three fractions are filled and the rest stay 0, where the game works out
            // curse, cull and the others too. E.g. 55 health of 110 with no shield gives
            // healthFraction 0.5.
            return new HealthBarValues { healthFraction = Mathf.Clamp01(health / full), shieldFraction = Mathf.Clamp01(shield / full), barrierFraction = Mathf.Clamp01(barrier / full) };
        }
    }

    public struct ProcChainMask { }

    public enum DamageType { Generic = 0 }

    public class DamageInfo
    {
        public GameObject attacker, inflictor;
        public float damage, procCoefficient = 1f;
        public bool crit, rejected;
        public Vector3 position;
        public DamageType damageType;
        public ProcChainMask procChainMask;
    }

    public class DamageReport
    {
        public readonly DamageInfo damageInfo;
        public readonly CharacterBody attackerBody, victimBody;
        public readonly float damageDealt, combinedHealthBeforeDamage;
        public readonly bool isFriendlyFire;

        public DamageReport(DamageInfo damageInfo, HealthComponent victim, float damageDealt, float combinedHealthBeforeDamage)
        {
            this.damageInfo = damageInfo;
            this.damageDealt = damageDealt;
            this.combinedHealthBeforeDamage = combinedHealthBeforeDamage;
            victimBody = victim.body;
            attackerBody = damageInfo.attacker ? damageInfo.attacker.GetComponent<CharacterBody>() : null;
            isFriendlyFire = attackerBody && victimBody && attackerBody != victimBody && attackerBody.teamComponent && victimBody.teamComponent
                && attackerBody.teamComponent.teamIndex == victimBody.teamComponent.teamIndex;
        }
    }

    // The scene's event hub; with no items in the stand-in, the on-hit calls change nothing.
    public class GlobalEventManager : MonoBehaviour
    {
        public static GlobalEventManager instance;
        public static event Action<DamageReport> onServerDamageDealt;
        void OnEnable() => instance = this;
        void OnDisable() { if (instance == this) instance = null; }
        public void OnHitEnemy(DamageInfo damageInfo, GameObject victim) { }
        public void OnHitAll(DamageInfo damageInfo, GameObject hitObject) { }
        internal static void ServerDamageDealt(DamageReport report) => onServerDamageDealt?.Invoke(report);
        internal static void ClearEvents() => onServerDamageDealt = null;
    }

    public enum TeamIndex : sbyte { None = -1, Neutral, Player, Monster, Lunar, Void }

    public class TeamComponent : MonoBehaviour { public TeamIndex teamIndex = TeamIndex.None; }
    public class TeamFilter : MonoBehaviour { public TeamIndex teamIndex = TeamIndex.None; }
    public class HurtBox : MonoBehaviour { public HealthComponent healthComponent; }
    public class ModelLocator : MonoBehaviour { public Transform modelTransform; }

    public class CharacterModel : MonoBehaviour
    {
        public struct RendererInfo
        {
            public Renderer renderer;
            public Material defaultMaterial;
            public ShadowCastingMode defaultShadowCastingMode;
            public bool ignoreOverlays;
        }

        public CharacterBody body;
        public RendererInfo[] baseRendererInfos = Array.Empty<RendererInfo>();
        [SerializeField] internal SkinnedMeshRenderer mainSkinnedMeshRenderer;
        /// <summary>
        /// Nothing here reads this count, so raising it hides no renderer, unlike the game, where a
        /// positive count makes the model invisible.
        /// </summary>
        public int invisibilityCount { get; set; }
        internal readonly List<TemporaryOverlayInstance> temporaryOverlays = new List<TemporaryOverlayInstance>();

        // Each renderer that takes overlays shows its default material followed by the overlays' materials.
        internal void UpdateOverlays()
        {
            foreach (var info in baseRendererInfos)
            {
                if (!info.renderer || info.ignoreOverlays) continue;
                var materials = new List<Material> { info.defaultMaterial };
                foreach (var overlay in temporaryOverlays) materials.Add(overlay.originalMaterial);
                info.renderer.sharedMaterials = materials.ToArray();
            }
        }
    }

    public class TemporaryOverlayInstance
    {
        public readonly GameObject gameObject;
        public Material originalMaterial;
        /// <summary>
        /// Nothing counts this duration down or animates alpha: an overlay stays until Destroy is
        /// called, whereas the game ends one once its duration passes.
        /// </summary>
        public float duration = 1f;
        public bool animateShaderAlpha, destroyComponentOnEnd;
        CharacterModel model;

        public TemporaryOverlayInstance(GameObject gameObject) { this.gameObject = gameObject; }
        public void AddToCharacterModel(CharacterModel characterModel)
        {
            model = characterModel;
            characterModel.temporaryOverlays.Add(this);
            characterModel.UpdateOverlays();
        }
        public void Destroy()
        {
            if (model) { model.temporaryOverlays.Remove(this); model.UpdateOverlays(); }
            model = null;
        }
    }

    public static class TemporaryOverlayManager
    {
        public static TemporaryOverlayInstance AddOverlay(GameObject gameObject) => new TemporaryOverlayInstance(gameObject);
    }

    public class ModelSkinController : MonoBehaviour { public SkinDef[] skins = Array.Empty<SkinDef>(); }

    public class SkinDef : ScriptableObject
    {
        public string nameToken;
        public Sprite icon;
        public GameObject rootObject;
        public SkinDef[] baseSkins = Array.Empty<SkinDef>();
        public SkinDefParams skinDefParams;
    }

    public class SkinDefParams : ScriptableObject
    {
        public struct GameObjectActivation { }
        public struct MeshReplacement { public Renderer renderer; public Mesh mesh; }
        public CharacterModel.RendererInfo[] rendererInfos = Array.Empty<CharacterModel.RendererInfo>();
        public GameObjectActivation[] gameObjectActivations = Array.Empty<GameObjectActivation>();
        public MeshReplacement[] meshReplacements = Array.Empty<MeshReplacement>();
    }

    // Moves its body by velocity each fixed step. While gravity is on the body is taken as grounded: its velocity
    // eases (80 m/s²) toward the move input × move speed. There is no gravity or collision yet.
    public class CharacterMotor : MonoBehaviour
    {
        public Vector3 velocity;
        public float gravityScale = 1f;
        public KinematicCharacterMotor Motor { get; } = new KinematicCharacterMotor();

        void FixedUpdate()
        {
            if (gravityScale > 0f)
            {
                var bank = GetComponent<InputBankTest>();
                var body = GetComponent<CharacterBody>();
                var target = bank && body ? bank.moveVector * body.moveSpeed : Vector3.zero;
                target.y = 0f;
                var change = target - velocity;
                float step = 80f * Time.fixedDeltaTime;
                velocity = change.magnitude <= step ? target : velocity + change.normalized * step;
            }
            transform.position += velocity * Time.fixedDeltaTime;
        }
    }

    /// <summary>
    /// ForceUnground is empty here; the real motor leaves the ground and stays ungrounded for the
    /// given time.
    /// </summary>
    public class KinematicCharacterMotor { public void ForceUnground(float time = .1f) { } }

    public struct InflictDotInfo
    {
        public GameObject victimObject, attackerObject;
        public DotController.DotIndex dotIndex;
        public float duration, damageMultiplier;
    }

    // Damage over time on its victim: a burn ticks every 0.2 s for 20% of the attacker's damage × multiplier.
    public class DotController : MonoBehaviour
    {
        public enum DotIndex { None = -1, Burn }
        struct Dot { public GameObject attacker; public float damage, remaining, tick; }
        readonly List<Dot> dots = new List<Dot>();

        public static void InflictDot(ref InflictDotInfo inflictDotInfo)
        {
            if (!NetworkServer.active || !inflictDotInfo.victimObject || inflictDotInfo.dotIndex != DotIndex.Burn) return;
            var victim = inflictDotInfo.victimObject;
            var controller = victim.GetComponent<DotController>();
            if (!controller) controller = victim.AddComponent<DotController>();
            var attacker = inflictDotInfo.attackerObject ? inflictDotInfo.attackerObject.GetComponent<CharacterBody>() : null;
            controller.dots.Add(new Dot { attacker = inflictDotInfo.attackerObject, remaining = inflictDotInfo.duration,
                damage = (attacker ? attacker.damage : 0f) * .2f * inflictDotInfo.damageMultiplier });
        }

        public bool HasDotActive(DotIndex dotIndex) => dotIndex == DotIndex.Burn && dots.Count > 0;

        void FixedUpdate()
        {
            var health = GetComponent<HealthComponent>();
            for (int i = dots.Count - 1; i >= 0; i--)
            {
                var dot = dots[i];
                dot.remaining -= Time.fixedDeltaTime; dot.tick += Time.fixedDeltaTime;
                if (dot.tick >= .2f && health)
                {
                    dot.tick -= .2f;
                    health.TakeDamage(new DamageInfo { attacker = dot.attacker, inflictor = dot.attacker, damage = dot.damage, procCoefficient = 0f, position = transform.position });
                }
                if (dot.remaining <= 0f) dots.RemoveAt(i); else dots[i] = dot;
            }
        }
    }
}
