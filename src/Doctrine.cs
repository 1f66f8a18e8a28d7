/*
 * Supplies the shared aiming, targeting and damage helpers, plus a health-bar patch for suppressed
 * bodies. Every world query uses only the world layer mask and ignores triggers. Aimed returns
 * living bodies inside a cylinder around a ray, nearest first, and Hit applies damage, fires the
 * global on-hit events and reports whether the target's pooled health actually dropped.
 * SuppressionBar runs after HealthComponent.GetHealthBarValues and shrinks every bar fraction, so
 * each Suppressed stack shows as lost capacity. Tuning values come from Plugin's config entries.
 */
using HarmonyLib;
using RoR2;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace DoctrineMod {
    internal static class Combat {
        internal static Vector3 DeliverancePosition(Ray aim) {
            Vector3 direction = aim.direction.normalized;
            float range = Mathf.Max(0f, Plugin.SwarmCastRange.Value);
            // The sweep uses the same .65 radius as the swarm's own movement cast in
            // Swarm.FixedUpdate. On a hit the point stops .05 short of the contact distance; with
            // no hit it lies at full range.
            return aim.origin + direction * (Physics.SphereCast(aim.origin, .65f, direction, out RaycastHit hit, range, LayerIndex.world.mask, QueryTriggerInteraction.Ignore) ? Mathf.Max(0f, hit.distance - .05f) : range);
        }
        internal static bool Allied(CharacterBody a, CharacterBody b) => a.teamComponent && b.teamComponent && a.teamComponent.teamIndex == b.teamComponent.teamIndex;
        internal static bool Visible(Vector3 from, Vector3 to) => !Physics.Linecast(from, to, LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
        internal static Vector3 EndPoint(Ray ray, float range) {
            return Physics.Raycast(ray, out RaycastHit hit, range, LayerIndex.world.mask, QueryTriggerInteraction.Ignore) ? hit.point : ray.GetPoint(range);
        }
        /// <summary>
        /// Returns 1 up to FalloffStart and MinimumDamage at FalloffEnd, linear between them. The
        /// end is forced to at least start+1 so InverseLerp never gets a zero span; e.g. start 10,
        /// end 30, minimum .5 and distance 20 give t=.5 and a multiplier of .75.
        /// </summary>
        internal static float Falloff(float distance) => Mathf.Lerp(1f, Plugin.MinimumDamage.Value, Mathf.InverseLerp(Plugin.FalloffStart.Value, Mathf.Max(Plugin.FalloffStart.Value + 1f, Plugin.FalloffEnd.Value), distance));
        /// <summary>
        /// Unless ignoreWalls is set, the usable length stops at the first wall the ray meets. An
        /// ally gets alliedRadiusOverride plus its full radius when an override of zero or more is
        /// given; every other body gets width plus its radius, capped at 2.5.
        /// </summary>
        internal static List<CharacterBody> Aimed(CharacterBody owner, Ray ray, float range, float width, bool alliesOnly, bool ignoreWalls = false, float alliedRadiusOverride = -1f) {
            float limit = ignoreWalls ? range : Physics.Raycast(ray, out RaycastHit wall, range, LayerIndex.world.mask, QueryTriggerInteraction.Ignore) ? wall.distance : range;
            var hits = new List<KeyValuePair<float, CharacterBody>>();
            foreach (CharacterBody candidate in CharacterBody.readOnlyInstancesList) {
                if (!candidate || candidate == owner || !candidate.healthComponent || !candidate.healthComponent.alive || !candidate.mainHurtBox) {
                    continue;
                }
                // Operator precedence makes this (alliesOnly && !Allied) || no team component, so
                // bodies without a team are dropped even when enemies are allowed.
                if (alliesOnly && !Allied(owner, candidate) || !candidate.teamComponent) {
                    continue;
                }
                float maxDistance = alliedRadiusOverride >= 0f && Allied(owner, candidate) ? alliedRadiusOverride + Mathf.Max(0f, candidate.radius) : width + Mathf.Min(candidate.radius, 2.5f);
                Vector3 relative = candidate.mainHurtBox.transform.position - ray.origin;
                float along = Vector3.Dot(relative, ray.direction);
                // along is the distance of the hurtbox's projection onto the ray. Bodies behind
                // the origin or past the wall limit are rejected, and so is any body whose squared
                // perpendicular offset exceeds maxDistance squared.
                if (along < 0f || along > limit || (relative - ray.direction * along).sqrMagnitude > Mathf.Pow(maxDistance, 2f)) {
                    continue;
                }
                if (ignoreWalls || Visible(ray.origin, candidate.mainHurtBox.transform.position)) {
                    hits.Add(new KeyValuePair<float, CharacterBody>(along, candidate));
                }
            }
            // Sorting by along puts the nearest target first for callers.
            return hits.OrderBy(h => h.Key).Select(h => h.Value).ToList();
        }
        internal static void Deploy(CharacterBody owner, CharacterBody target, bool infused) {
            // Clearing existing Invigorated stacks first makes a redeploy restart the timer
            // instead of stacking it, and the duration has a floor of .1s.
            target.ClearTimedBuffs(Plugin.Invigorated);
            target.AddTimedBuff(Plugin.Invigorated, Mathf.Max(.1f, Plugin.DroneDuration.Value));
            var visual = target.GetComponent<DroneVisual>();
            if (visual) {
                visual.owner = owner;
            }
            DoctrineVFX.Deploy(owner, target, infused);
        }
        internal static bool Hit(CharacterBody owner, CharacterBody target, float damage, float proc, bool crit) {
            DamageInfo info = new DamageInfo {
                attacker = owner.gameObject,
                inflictor = owner.gameObject,
                damage = damage,
                crit = crit,
                procCoefficient = proc,
                position = target.corePosition,
                damageType = DamageType.Generic
            };
            float before = target.healthComponent.health + target.healthComponent.shield + target.healthComponent.barrier;
            target.healthComponent.TakeDamage(info);
            // The on-hit events fire even when the damage was rejected, because the return value
            // is the only thing that checks rejection.
            GlobalEventManager.instance.OnHitEnemy(info, target.gameObject);
            GlobalEventManager.instance.OnHitAll(info, target.gameObject);
            // True only if the damage was not rejected and health+shield+barrier ended lower than
            // before the call.
            return !info.rejected && target.healthComponent.health + target.healthComponent.shield + target.healthComponent.barrier < before;
        }
    }

    [HarmonyPatch(typeof(HealthComponent), nameof(HealthComponent.GetHealthBarValues))]
    internal static class SuppressionBar {
        static void Postfix(HealthComponent __instance, ref HealthComponent.HealthBarValues __result) {
            CharacterBody body = __instance.body;
            if (!body || !Plugin.Suppressed) {
                return;
            }
            // At most 10 stacks count, matching the 10-stack cap that Swarm enforces when it adds
            // the buff.
            int count = Mathf.Min(10, body.GetBuffCount(Plugin.Suppressed));
            if (count <= 0) {
                return;
            }
            float limit = body.isBoss || body.isChampion ? Plugin.BossSuppression.Value : body.isElite ? Plugin.EliteSuppression.Value : Plugin.Suppression.Value;
            // Each stack is a tenth of the tier's limit. The .99 clamp keeps the divisor on the
            // next line above zero.
            float remaining = Mathf.Clamp(limit * count / 10f, 0f, .99f);
            // For example, limit .5 with 10 stacks gives remaining .5; with maxHealth 100 and no
            // shield the total is 200 and scale is .5, so the bar is drawn at half width.
            float targetOldTotal = body.maxHealth / (1f - remaining) + body.maxShield;
            float scale = targetOldTotal > 0f ? (body.maxHealth + body.maxShield) / targetOldTotal : 1f;
            // The curse fraction grows from the right end of the bar, so its complement is scaled
            // instead of the fraction itself.
            __result.curseFraction = 1f - (1f - __result.curseFraction) * scale;
            __result.healthFraction *= scale;
            __result.shieldFraction *= scale;
            __result.barrierFraction *= scale;
            __result.hullFraction *= scale;
            __result.cullFraction *= scale;
            __result.ospFraction *= scale;
            __result.magneticFraction *= scale;
            __result.echoFraction *= scale;
            __result.disabledHealFraction *= scale;
            __result.regainableHealthFraction *= scale;
        }
    }
}
