// Stand-in for the game's run: Run, masters, inventory and equipment, the local player's input, authority, and StandInGame (stand-in only).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using RoR2.ContentManagement;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public class Run : MonoBehaviour
    {
        public static Run instance { get; private set; }
        void OnEnable() => instance = this;
        void OnDisable() { if (instance == this) instance = null; }
    }

    public static class PauseManager
    {
        public static bool isPaused { get; set; }
        public static bool PauseScreenIsOpen() => false;
    }

    public struct LayerIndex
    {
        public int intVal;
        public int mask => 1 << intVal;
        public static readonly LayerIndex world = new LayerIndex { intVal = 11 };
    }

    public static class Util
    {
        static System.Random random = new System.Random(1);

        // The local player's body and master have authority; nothing else does.
        public static bool HasEffectiveAuthority(GameObject gameObject)
        {
            var local = StandInGame.localPlayer;
            if (!gameObject || !local) return false;
            var body = gameObject.GetComponent<CharacterBody>();
            return body ? body.master == local : gameObject == local.gameObject;
        }

        internal static bool CheckRoll(float percentChance) => percentChance > 0f && random.NextDouble() * 100.0 < percentChance;
        internal static void Reseed() => random = new System.Random(1);
    }

    public class CharacterMaster : MonoBehaviour
    {
        public GameObject bodyPrefab;
        public TeamIndex teamIndex = TeamIndex.Monster;
        public bool playerControlled, isBoss;
        CharacterBody body;

        public Inventory inventory => GetComponent<Inventory>();
        public CharacterBody GetBody() => body;

        public CharacterBody SpawnBody(Vector3 position, Quaternion rotation)
        {
            var instance = UnityEngine.Object.Instantiate(bodyPrefab, position, rotation);
            instance.SetActive(true);
            body = instance.GetComponent<CharacterBody>();
            body.master = this;
            var team = instance.GetComponent<TeamComponent>();
            if (team) team.teamIndex = teamIndex;
            NetworkServer.Spawn(instance);
            return body;
        }
    }

    public struct EquipmentState
    {
        public EquipmentIndex equipmentIndex;
        public static readonly EquipmentState empty = new EquipmentState { equipmentIndex = EquipmentIndex.None };
    }

    public struct EquipmentLocation
    {
        public uint slot, set;
        public static EquipmentLocation zero => default;
    }

    public class Inventory : MonoBehaviour
    {
        public struct EquipmentLocationQueryArgs { public static EquipmentLocationQueryArgs defaultPickup => default; }
        readonly List<EquipmentState> equipment = new List<EquipmentState>();

        public EquipmentIndex currentEquipmentIndex => GetEquipment(0).equipmentIndex;
        public EquipmentState GetEquipment(uint slot) => slot < equipment.Count ? equipment[(int)slot] : EquipmentState.empty;

        public void SetEquipmentIndex(EquipmentIndex equipmentIndex, ref EquipmentLocation location)
        {
            var state = new EquipmentState { equipmentIndex = equipmentIndex };
            SetEquipment(ref state, ref location);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetEquipment(ref EquipmentState equipmentState, ref EquipmentLocation location)
        {
            while (equipment.Count <= location.slot) equipment.Add(EquipmentState.empty);
            equipment[(int)location.slot] = equipmentState;
        }

        // The first empty slot, else the current one (slot 0).
        public EquipmentLocation FindBestEquipmentLocationOrCurrent(ref EquipmentLocationQueryArgs args)
        {
            for (int i = 0; i < equipment.Count; i++)
                if (equipment[i].equipmentIndex == EquipmentIndex.None) return new EquipmentLocation { slot = (uint)i };
            return EquipmentLocation.zero;
        }

        internal float CalculateEquipmentCooldownScale() => 1f;
    }

    // Fires the equipment in slot 0: one charge, recharging after the equipment's (or the action's) cooldown.
    public class EquipmentSlot : MonoBehaviour
    {
        public struct FireEquipmentResult { public float? cooldownOverride; }
        FireEquipmentResult result;

        public int stock { get; private set; } = 1;
        public int maxStock => 1;
        public float cooldownTimer { get; private set; }
        public CharacterBody characterBody => GetComponent<CharacterBody>();
        public EquipmentIndex equipmentIndex => characterBody && characterBody.inventory ? characterBody.inventory.currentEquipmentIndex : EquipmentIndex.None;

        public void SetFireEquipmentResult(FireEquipmentResult fireEquipmentResult) => result = fireEquipmentResult;

        public bool ExecuteIfReady()
        {
            var def = EquipmentCatalog.GetEquipmentDef(equipmentIndex);
            if (!def || stock <= 0 || !NetworkServer.active) return false;
            result = default;
            if (!PerformEquipmentAction(def)) return false;
            stock--;
            var inventory = characterBody.inventory;
            cooldownTimer = result.cooldownOverride ?? def.cooldown * (inventory ? inventory.CalculateEquipmentCooldownScale() : 1f);
            return true;
        }

        // The game's own equipment actions; the stand-in has none.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool PerformEquipmentAction(EquipmentDef equipmentDef) => false;

        void FixedUpdate()
        {
            if (stock >= maxStock) return;
            cooldownTimer -= Time.fixedDeltaTime;
            if (cooldownTimer <= 0f) { stock = maxStock; cooldownTimer = 0f; }
        }
    }

    public class PickupDef
    {
        public struct GrantContext { public CharacterBody body; public GenericPickupController controller; public bool shouldDestroy, shouldNotify; }
    }

    // An equipment lying in the world; AttemptGrant is what touching it does.
    public class GenericPickupController : MonoBehaviour
    {
        public EquipmentIndex equipmentIndex = EquipmentIndex.None;
        public float waitStartTime { get; private set; } = float.NegativeInfinity;
        // Whether the grant showed the pickup notification.
        public bool notified { get; private set; }
        public void StartWaitTime() => waitStartTime = Time.time;

        public bool AttemptGrant(CharacterBody body)
        {
            var context = new PickupDef.GrantContext { body = body, controller = this };
            EquipmentDef.AttemptGrant(ref context);
            notified = context.shouldNotify;
            if (context.shouldDestroy) UnityEngine.Object.Destroy(gameObject);
            return context.shouldDestroy;
        }
    }

    // Feeds StandInGame.input to the local player's body each fixed step, before the state machines run,
    // and executes the skills of held buttons (on press only for mustKeyPress) and the equipment on press.
    [DefaultExecutionOrder(-100)]
    public class PlayerCharacterMasterController : MonoBehaviour
    {
        void FixedUpdate()
        {
            var master = GetComponent<CharacterMaster>();
            var body = master ? master.GetBody() : null;
            if (!body || master != StandInGame.localPlayer) return;
            var bank = body.inputBank;
            var input = StandInGame.input;
            bank.skill1.PushState(input.primary); bank.skill2.PushState(input.secondary);
            bank.skill3.PushState(input.utility); bank.skill4.PushState(input.special);
            bank.jump.PushState(input.jump); bank.activateEquipment.PushState(input.equipment);
            bank.moveVector = input.move; bank.aimDirection = input.aimDirection; bank.aimOriginOverride = input.aimOrigin;
            if (!body.healthComponent.alive) return;
            var locator = body.skillLocator;
            Fire(locator.primary, bank.skill1); Fire(locator.secondary, bank.skill2);
            Fire(locator.utility, bank.skill3); Fire(locator.special, bank.skill4);
            if (bank.activateEquipment.justPressed && body.equipmentSlot) body.equipmentSlot.ExecuteIfReady();
        }

        static void Fire(GenericSkill skill, InputBankTest.ButtonState button)
        {
            if (skill && skill.skillDef && (skill.skillDef.mustKeyPress ? button.justPressed : button.down)) skill.ExecuteIfReady();
        }
    }

    // Stand-in only: what the example and the tests use to load the game's content and play a run.
    public static class StandInGame
    {
        // The local player's controls; aimOrigin null means the body's own aim origin.
        public sealed class PlayerInput
        {
            public bool primary, secondary, utility, special, equipment, jump;
            public Vector3 move;
            public Vector3 aimDirection = Vector3.forward;
            public Vector3? aimOrigin;
        }

        public static PlayerInput input { get; private set; } = new PlayerInput();
        public static CharacterMaster localPlayer { get; private set; }
        public static CharacterBody localBody => localPlayer ? localPlayer.GetBody() : null;

#pragma warning disable CA2255 // the game stand-in clears its statics whenever the engine stand-in resets
        [ModuleInitializer]
        internal static void Hook() => StandInEngine.onReset += Reset;
#pragma warning restore CA2255

        // Collects the content pack providers, runs their steps, indexes the catalogs, raises RoR2Application.onLoad.
        public static void Load()
        {
            ContentManager.LoadContent();
            RoR2Application.onLoad?.Invoke();
        }

        // Starts a run with the local player as the survivor; the body starts (onBodyStartGlobal) on the next frame.
        public static CharacterBody StartRun(SurvivorDef survivor, Vector3 position)
        {
            if (!Run.instance) { var run = new GameObject("Run"); run.AddComponent<Run>(); run.AddComponent<GlobalEventManager>(); }
            input = new PlayerInput();
            localPlayer = NewMaster(survivor.bodyPrefab, TeamIndex.Player, true);
            localPlayer.gameObject.AddComponent<PlayerCharacterMasterController>();
            return localPlayer.SpawnBody(position, Quaternion.identity);
        }

        // Spawns a body with its own master (and inventory) on a team; position is the body's centre.
        public static CharacterBody Spawn(GameObject bodyPrefab, TeamIndex team, Vector3 position, bool playerControlled = false)
            => NewMaster(bodyPrefab, team, playerControlled).SpawnBody(position, Quaternion.identity);

        // A box of the world layer: floors and walls that stop shots and casts.
        public static GameObject AddBox(Vector3 center, Vector3 size)
        {
            var box = GameObject.CreatePrimitive(PrimitiveType.Cube);
            box.name = "WorldBox";
            box.layer = LayerIndex.world.intVal;
            box.transform.position = center;
            box.transform.localScale = size;
            return box;
        }

        public static void AimAt(Vector3 point)
        {
            var body = localBody;
            input.aimDirection = point - (input.aimOrigin ?? (body ? body.inputBank.aimOrigin : Vector3.zero));
        }

        // Character select: an instance of the survivor's display prefab, outside any run.
        public static GameObject ShowDisplay(SurvivorDef survivor)
        {
            var display = UnityEngine.Object.Instantiate(survivor.displayPrefab, Vector3.zero, Quaternion.identity);
            display.SetActive(true);
            return display;
        }

        // Makes the body's master a boss of the run's boss group; the first one also brings up the HUD's boss bar.
        public static void MakeBoss(CharacterBody body)
        {
            body.master.isBoss = true;
            var group = Run.instance.GetComponent<BossGroup>();
            if (!group)
            {
                group = Run.instance.gameObject.AddComponent<BossGroup>();
                group.combatSquad = Run.instance.gameObject.AddComponent<CombatSquad>();
                new GameObject("HUD").AddComponent<UI.HUDBossHealthBarController>().transform.SetParent(Run.instance.transform, false);
            }
            group.combatSquad.AddMember(body.master);
        }

        // The network between peers. What the local player's body sends (each state its machines enter, written by
        // OnSerialize) waits here until Deliver hands it to that body's copy on another peer: each state is built,
        // read back with OnDeserialize and set on the copy's machine of the same index. Tests play the peers in turn
        // (NetworkServer.active on the server, false on a client).
        static readonly List<(int machine, Type state, byte[] bytes)> sent = new List<(int, Type, byte[])>();

        internal static void Send(EntityStateMachine machine, EntityStates.EntityState state)
        {
            var network = machine.GetComponent<NetworkStateMachine>();
            int index = network ? Array.IndexOf(network.stateMachines, machine) : -1;
            if (index < 0) return;
            var writer = new NetworkWriter();
            state.OnSerialize(writer);
            sent.Add((index, state.GetType(), writer.ToArray()));
        }

        public static void Deliver(CharacterBody copy)
        {
            var machines = copy.GetComponent<NetworkStateMachine>().stateMachines;
            foreach (var (machine, type, bytes) in sent)
            {
                var state = (EntityStates.EntityState)Activator.CreateInstance(type);
                state.OnDeserialize(new NetworkReader(bytes));
                machines[machine].SetState(state);
            }
            sent.Clear();
        }

        static CharacterMaster NewMaster(GameObject bodyPrefab, TeamIndex team, bool player)
        {
            var go = new GameObject(bodyPrefab.name + "Master");
            if (Run.instance) go.transform.SetParent(Run.instance.transform, false);
            go.AddComponent<Inventory>();
            var master = go.AddComponent<CharacterMaster>();
            master.bodyPrefab = bodyPrefab; master.teamIndex = team; master.playerControlled = player;
            return master;
        }

        static void Reset()
        {
            GameAssets.Clear();
            ContentManager.Clear();
            BuffCatalog.buffDefs = Array.Empty<BuffDef>(); EquipmentCatalog.equipmentDefs = Array.Empty<EquipmentDef>();
            BodyCatalog.bodyPrefabs = Array.Empty<GameObject>(); SurvivorCatalog.survivorDefs = Array.Empty<SurvivorDef>();
            EffectCatalog.effectDefs = Array.Empty<EffectDef>(); EntityStateCatalog.stateTypes = Array.Empty<Type>();
            Language.Clear();
            RoR2Application.onLoad = null;
            NetworkModCompatibilityHelper.networkModList = null;
            CharacterBody.ClearInstances();
            GlobalEventManager.ClearEvents();
            AudioManager.Reset();
            PauseManager.isPaused = false;
            Util.Reseed();
            input = new PlayerInput();
            localPlayer = null;
            sent.Clear();
        }
    }
}
