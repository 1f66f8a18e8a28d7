/*
 * Harmony patches that change stats and incoming damage for bodies carrying the Doctrine buffs.
 * After each stat recalculation, Invigorated raises attack speed and Suppressed cuts max health by
 * stack count, while the prefix saves health beforehand so the postfix can keep the recalculation
 * from raising it. A damage prefix shrinks hits taken by Shrouded bodies on the server.
 */
using System.Linq;
using System.Reflection;
using EntityStates;
using HarmonyLib;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace DoctrineMod
{
    [HarmonyPatch(typeof(CharacterBody), nameof(CharacterBody.RecalculateStats))]
    internal static class StatPatch
    {
        private static void Prefix(CharacterBody __instance, out float __state)
        {
            // With no health component the saved value is infinity, so it never wins the Min
            // below.
            __state = __instance.healthComponent ? __instance.healthComponent.health : float.PositiveInfinity;
        }

        private static void Postfix(CharacterBody __instance, float __state)
        {
            if (Plugin.Invigorated && __instance.HasBuff(Plugin.Invigorated))
            {
                // Adds a share of base attack speed, e.g. base 1 and DroneSpeed .3 add .3 to the
                // final speed.
                attackSetter.Invoke(__instance, new object[] { __instance.attackSpeed + __instance.baseAttackSpeed * Plugin.DroneSpeed.Value });
            }

            if (Plugin.Suppressed && __instance.HasBuff(Plugin.Suppressed))
            {
                var fraction = Mathf.Clamp01((__instance.isBoss || __instance.isChampion) ? Plugin.BossSuppression.Value :
                    __instance.isElite ? Plugin.EliteSuppression.Value : Plugin.Suppression.Value);
                // Stacks are capped at ten, so fraction .5 with 4 stacks leaves maxHealth × (1 −
                // .5 × 4/10) = 80%.
                healthSetter.Invoke(__instance, new object[] { __instance.maxHealth * (1f - fraction * Mathf.Min(10, __instance.GetBuffCount(Plugin.Suppressed)) / 10f) });
                if (NetworkServer.active && __instance.healthComponent)
                {
                    // On the server, health is held at or below both the new max and the health
                    // saved before recalculation.
                    __instance.healthComponent.Networkhealth = Mathf.Min(__state, Mathf.Min(__instance.healthComponent.health, __instance.maxHealth));
                }
            }
        }

        private static readonly MethodInfo attackSetter = AccessTools.PropertySetter(typeof(CharacterBody), nameof(CharacterBody.attackSpeed));
        private static readonly MethodInfo regenSetter = AccessTools.PropertySetter(typeof(CharacterBody), nameof(CharacterBody.regen));
        private static readonly MethodInfo healthSetter = AccessTools.PropertySetter(typeof(CharacterBody), nameof(CharacterBody.maxHealth));
    }

    [HarmonyPatch(typeof(HealthComponent), nameof(HealthComponent.TakeDamage))]
    internal static class DamagePatch
    {
        private static void Prefix(HealthComponent __instance, DamageInfo damageInfo)
        {
            if (NetworkServer.active && Plugin.Shrouded && __instance.body && __instance.body.HasBuff(Plugin.Shrouded))
            {
                // Shrouded targets take 60% of the incoming damage.
                damageInfo.damage *= 0.6f;
            }
        }
    }
}
