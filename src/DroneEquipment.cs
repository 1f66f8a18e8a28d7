/*
 * Replaces the drone equipment's action with Doctrine's own deploy and keeps that equipment fixed
 * in a Doctrine character's first equipment slot. When the equipment fires on the server, the
 * PerformEquipmentAction prefix spends a ready infusion if there is one. It then deploys either on
 * the owner and every allied player (infused) or on the aimed target. The cooldown is set from the
 * returned recharge times the inventory's cooldown scale. The SetEquipment prefix refuses any
 * other equipment in slot 0 of a Doctrine inventory, and the AttemptGrant prefix leaves a pickup
 * unclaimed when it would land in that slot.
 */
using System.Linq;
using System.Reflection;
using HarmonyLib;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
namespace DoctrineMod
{
    internal static class DroneEquipmentActions
    {
        internal static bool IsDoctrine(CharacterBody body) =>
            body && body.baseNameToken == "DOCTRINE_NAME";
        internal static bool Locked(Inventory inventory)
        {
            var master = inventory.GetComponent<CharacterMaster>();
            // The lock is checked on both the live body and the master's body prefab, so it still
            // holds while the master has no body; IsDoctrine treats a null body as false.
            return master && (IsDoctrine(master.GetBody())
                            || master.bodyPrefab == Plugin.BodyPrefab);
        }
        /// <summary>
        /// This yields null when nothing is aimed at; Deploy then falls back to the owner.
        /// </summary>
        internal static CharacterBody NormalTarget(CharacterBody owner, Ray aim)
            => Combat.Aimed(owner, aim, 55f, 3f, true, false, -1f).FirstOrDefault();

        internal static float Deploy(CharacterBody owner, Ray aim, bool infused)
        {
            float recharge = 10f;
            DoctrineVFX.Send(3,owner.corePosition,owner.corePosition+aim.direction,
                infused,false,owner);
            if(infused)
            {
                // When infused, each living ally that is player-controlled is covered, along with
                // the owner itself.
                foreach(var unit in CharacterBody.readOnlyInstancesList)
                    if(unit && unit.healthComponent && unit.healthComponent.alive &&
                       Combat.Allied(owner, unit) && (unit.isPlayerControlled || unit == owner))
                        Combat.Deploy(owner, unit, true);
            }
            else
            {
                var target = NormalTarget(owner, aim);
                Combat.Deploy(owner, target ? target : owner, false);
                // The recharge is 8 s when a target other than the owner was found and 12 s when
                // the owner gets the drones itself; the infused branch keeps 10 s.
                recharge = target && target != owner ? 8f : 12f;
            }
            Plugin.Trace("Drone equipment deployed; infused=" + infused);
            return recharge;
        }
    }

    [HarmonyPatch(typeof(EquipmentSlot), "PerformEquipmentAction")]
    internal static class DroneEquipmentPatch
    {
        private static readonly MethodInfo CooldownScale = AccessTools.Method(typeof(Inventory),
            "CalculateEquipmentCooldownScale");
        private static bool Prefix(EquipmentSlot __instance, EquipmentDef equipmentDef, ref bool __result)
        {
            if(equipmentDef != Plugin.DroneEquipment) return true;
            var owner = __instance.characterBody;
            // On clients, or with a missing or dead owner, the equipment reports failure and the
            // original action is skipped.
            if(!NetworkServer.active || !owner || !owner.healthComponent.alive)
            { __result = false; return false; }
            // The infusion is consumed before the deploy, so the deploy's infused flag matches
            // what was spent.
            var ready = Infusion.Ready(owner);
            if(ready) Infusion.Consume(owner);
            float recharge = DroneEquipmentActions.Deploy(owner, owner.inputBank.GetAimRay(), ready);
            // The cooldown scale comes from a reflected Inventory method; for example, a recharge
            // of 8 s with a scale of 0.85 gives a 6.8 s cooldown.
            __instance.SetFireEquipmentResult(new EquipmentSlot.FireEquipmentResult
            { cooldownOverride = recharge * (float)CooldownScale.Invoke(owner.inventory, null) });
            __result = true; return false;
        }
    }

    [HarmonyPatch]
    internal static class DroneLockPatch
    {
        /// <summary>
        /// The overload is picked by its two by-ref parameter types.
        /// </summary>
        private static MethodBase TargetMethod() => AccessTools.Method(typeof(Inventory),
            "SetEquipment", new[] { typeof(EquipmentState).MakeByRefType(),
                typeof(EquipmentLocation).MakeByRefType() });
        /// <summary>
        /// The original runs unless the change targets slot 0 of a locked inventory with something
        /// other than the drone equipment, so that slot can only ever be set to the drone.
        /// </summary>
        private static bool Prefix(Inventory __instance, ref EquipmentState equipmentState,
            ref EquipmentLocation location)
            => location.slot != 0 || !DroneEquipmentActions.Locked(__instance)
               || equipmentState.equipmentIndex == Plugin.DroneEquipment.equipmentIndex;
    }
    [HarmonyPatch(typeof(EquipmentDef), "AttemptGrant")]
    internal static class DronePickupPatch
    {
        private static bool Prefix(ref PickupDef.GrantContext context)
        {
            if(!DroneEquipmentActions.IsDoctrine(context.body) || !context.body.inventory) return true;
            var query = Inventory.EquipmentLocationQueryArgs.defaultPickup;
            // Pickups that would go anywhere but slot 0 are granted normally.
            if(context.body.inventory.FindBestEquipmentLocationOrCurrent(ref query).slot != 0) return true;
            // The pickup is kept in the world without a notification, its controller's wait is
            // started again, and the grant is skipped.
            context.shouldDestroy = false; context.shouldNotify = false;
            if(context.controller) context.controller.StartWaitTime(); return false;
        }
    }
}
