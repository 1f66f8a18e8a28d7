// Stand-in for the game's skills and entity states: EntityStates, RoR2.Skills, GenericSkill, SkillLocator, InputBankTest, EntityStateMachine.
using System;
using EntityStates;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace EntityStates
{
    public enum InterruptPriority { Any, Skill, PrioritySkill, Pain, Stun, Frozen, Vehicle, Death }

    public struct SerializableEntityStateType
    {
        public Type stateType;
        public SerializableEntityStateType(Type stateType) { this.stateType = stateType; }
    }

    public class EntityState
    {
        public EntityStateMachine outer;
        public float age { get; protected set; }
        public float fixedAge { get; protected set; }
        protected Transform transform => outer.transform;
        protected CharacterBody characterBody => outer.GetComponent<CharacterBody>();
        protected InputBankTest inputBank => outer.GetComponent<InputBankTest>();
        protected CharacterMotor characterMotor => outer.GetComponent<CharacterMotor>();
        protected SkillLocator skillLocator => outer.GetComponent<SkillLocator>();
        protected ModelLocator modelLocator => outer.GetComponent<ModelLocator>();
        protected bool isAuthority => Util.HasEffectiveAuthority(outer.gameObject);

        public virtual void OnEnter() { }
        public virtual void OnExit() { }
        public virtual void FixedUpdate() { fixedAge += Time.fixedDeltaTime; }
        public virtual void Update() { age += Time.deltaTime; }
        public virtual void OnSerialize(NetworkWriter writer) { }
        public virtual void OnDeserialize(NetworkReader reader) { }
        public virtual InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Any;

        protected void PlayAnimation(string layerName, string animationStateName)
        {
            var locator = modelLocator;
            var animator = locator && locator.modelTransform ? locator.modelTransform.GetComponent<Animator>() : null;
            if (!animator) return;
            int layer = animator.GetLayerIndex(layerName), state = Animator.StringToHash(animationStateName);
            if (layer >= 0 && animator.HasState(layer, state)) animator.CrossFadeInFixedTime(state, 0f, layer);
        }
    }

    public class BaseState : EntityState
    {
        protected float attackSpeedStat = 1f, damageStat, critStat, moveSpeedStat;

        public override void OnEnter()
        {
            base.OnEnter();
            var body = characterBody;
            if (body) { attackSpeedStat = body.attackSpeed; damageStat = body.damage; critStat = body.crit; moveSpeedStat = body.moveSpeed; }
        }

        protected Ray GetAimRay() => inputBank ? inputBank.GetAimRay() : new Ray(transform.position, transform.forward);
        protected bool RollCrit() => characterBody && characterBody.RollCrit();

        // Turns the body to face the aim, flattened to the horizontal.
        protected void StartAimMode(float duration = 2f, bool snap = false)
        {
            // The duration and snap arguments are ignored in this stub, which turns the transform
            // once toward the flattened aim; the game's version keeps the body in aim mode for the
            // given duration.
            if (!inputBank) return;
            var facing = inputBank.aimDirection; facing.y = 0f;
            if (facing.sqrMagnitude > 1e-4f) transform.rotation = Quaternion.LookRotation(facing);
        }
    }

    public class BaseSkillState : BaseState { }

    public class Idle : EntityState { }
}

namespace RoR2.Skills
{
    public class SkillDef : ScriptableObject
    {
        public string skillName, skillNameToken, skillDescriptionToken, activationStateMachineName;
        public Sprite icon;
        public SerializableEntityStateType activationState;
        public InterruptPriority interruptPriority = InterruptPriority.Skill;
        public int baseMaxStock = 1, rechargeStock = 1, requiredStock = 1, stockToConsume = 1;
        public float baseRechargeInterval = 1f;
        public bool beginSkillCooldownOnSkillEnd, fullRestockOnAssign = true, resetCooldownTimerOnUse, isCombatSkill = true, mustKeyPress, cancelSprintingOnActivation = true;

        public virtual bool IsReady(GenericSkill skillSlot) => skillSlot.stock >= requiredStock;

        public virtual bool CanExecute(GenericSkill skillSlot)
        {
            var machine = skillSlot.stateMachine;
            return IsReady(skillSlot) && machine && !machine.HasPendingState() && machine.CanInterruptState(interruptPriority);
        }

        public virtual void OnExecute(GenericSkill skillSlot)
        {
            skillSlot.stateMachine.SetInterruptState(EntityStateCatalog.InstantiateState(activationState), interruptPriority);
            skillSlot.DeductStock(stockToConsume);
            if (resetCooldownTimerOnUse) skillSlot.rechargeStopwatch = 0f;
        }
    }

    public class SkillFamily : ScriptableObject
    {
        public struct Variant { public SkillDef skillDef; public ViewablesCatalog.Node viewableNode; }
        public Variant[] variants = Array.Empty<Variant>();
        public uint defaultVariantIndex;
        public SkillDef defaultSkillDef => defaultVariantIndex < variants.Length ? variants[defaultVariantIndex].skillDef : null;
    }
}

namespace RoR2
{
    public class InputBankTest : MonoBehaviour
    {
        public struct ButtonState
        {
            public bool down, wasDown;
            public bool justPressed => down && !wasDown;
            public void PushState(bool newState) { wasDown = down; down = newState; }
        }

        public ButtonState skill1, skill2, skill3, skill4, jump, activateEquipment;
        public Vector3 moveVector;
        private Vector3 aim = Vector3.forward;
        internal Vector3? aimOriginOverride;

        public Vector3 aimDirection { get => aim; set { if (value.sqrMagnitude > 0f) aim = value.normalized; } }
        public Vector3 aimOrigin => aimOriginOverride ?? (GetComponent<CharacterBody>() is CharacterBody body && body ? body.aimOrigin : transform.position);
        public Ray GetAimRay() => new Ray(aimOrigin, aimDirection);

        void Awake() { aim = transform.forward; }
    }

    public class SkillLocator : MonoBehaviour
    {
        public struct PassiveSkill { public bool enabled; public string skillNameToken, skillDescriptionToken; public Sprite icon; }
        public GenericSkill primary, secondary, utility, special;
        public PassiveSkill passiveSkill;
    }

    // A skill slot: stock, recharge and execution through its SkillDef on the named state machine.
    public class GenericSkill : MonoBehaviour
    {
        public string skillName;
        [SerializeField] internal SkillFamily _skillFamily;
        public SkillFamily skillFamily => _skillFamily;
        public SkillDef skillDef => _skillFamily ? _skillFamily.defaultSkillDef : null;
        public int stock { get; set; }
        public int maxStock => skillDef ? skillDef.baseMaxStock : 0;
        public float cooldownScale { get; set; } = 1f;
        public float rechargeStopwatch { get; set; }
        public float baseRechargeInterval => skillDef ? skillDef.baseRechargeInterval : 0f;
        public float cooldownRemaining => stock >= maxStock ? 0f : GetFinalRechargeInterval() - rechargeStopwatch;
        public CharacterBody characterBody => GetComponent<CharacterBody>();
        public EntityStateMachine stateMachine => skillDef ? EntityStateMachine.FindByCustomName(gameObject, skillDef.activationStateMachineName) : null;

        void Awake() { if (skillDef && skillDef.fullRestockOnAssign) stock = maxStock; }

        void FixedUpdate()
        {
            var def = skillDef;
            if (!def) return;
            var machine = stateMachine;
            // A skill that begins its cooldown on ending does not recharge while its state runs.
            if (def.beginSkillCooldownOnSkillEnd && machine && machine.state != null && machine.state.GetType() == def.activationState.stateType) return;
            RunRecharge(Time.fixedDeltaTime);
        }

        public float GetFinalRechargeInterval() => Mathf.Min(baseRechargeInterval, Mathf.Max(.5f, baseRechargeInterval * cooldownScale));

        public void RunRecharge(float dt)
        {
            if (stock >= maxStock) return;
            rechargeStopwatch += dt;
            float interval = GetFinalRechargeInterval();
            if (rechargeStopwatch < interval) return;
            rechargeStopwatch = interval > 0f ? rechargeStopwatch - interval : 0f;
            stock = Mathf.Min(maxStock, stock + skillDef.rechargeStock);
            if (stock >= maxStock) rechargeStopwatch = 0f;
        }

        public void DeductStock(int count) => stock = Mathf.Max(0, stock - count);
        public void AddOneStock() => stock = Mathf.Min(maxStock, stock + 1);
        public bool CanExecute() => skillDef && skillDef.CanExecute(this);

        public bool ExecuteIfReady()
        {
            if (!CanExecute()) return false;
            skillDef.OnExecute(this);
            return true;
        }
    }

    // Runs one EntityState at a time; a next state is entered at the start of the following update.
    public class EntityStateMachine : MonoBehaviour
    {
        public string customName;
        public SerializableEntityStateType initialStateType, mainStateType;
        public EntityState state { get; private set; }
        private EntityState nextState;

        public static EntityStateMachine FindByCustomName(GameObject gameObject, string customName)
        {
            foreach (var machine in gameObject.GetComponents<EntityStateMachine>())
                if (machine.customName == customName) return machine;
            return null;
        }

        void Start() { if (state == null && nextState == null) SetState(EntityStateCatalog.InstantiateState(initialStateType)); }
        void FixedUpdate() { if (nextState != null) SetState(nextState); state?.FixedUpdate(); }
        void Update() { if (nextState != null) SetState(nextState); state?.Update(); }
        void OnDestroy() { var last = state; state = null; last?.OnExit(); }

        public void SetNextState(EntityState newNextState) { newNextState.outer = this; nextState = newNextState; }
        public void SetNextStateToMain() => SetNextState(EntityStateCatalog.InstantiateState(mainStateType));
        public bool HasPendingState() => nextState != null;
        public bool CanInterruptState(InterruptPriority interruptPriority) => (nextState ?? state) is not EntityState current || current.GetMinimumInterruptPriority() <= interruptPriority;
        public void SetInterruptState(EntityState newNextState, InterruptPriority interruptPriority) { if (CanInterruptState(interruptPriority)) SetNextState(newNextState); }

        public void SetState(EntityState newState)
        {
            nextState = null;
            newState.outer = this;
            state?.OnExit();
            state = newState;
            newState.OnEnter();
            // A machine of an authority body sends the state it entered to the other peers.
            if (Util.HasEffectiveAuthority(gameObject)) StandInGame.Send(this, newState);
        }
    }

    public class NetworkStateMachine : MonoBehaviour
    {
        [SerializeField] internal EntityStateMachine[] stateMachines = Array.Empty<EntityStateMachine>();
    }
}
