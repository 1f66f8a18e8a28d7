/*
 * Moves a server-driven swarm that bounces off world geometry and pulses every DamageInterval
 * seconds. Each pulse heals allies in range with line of sight and gives them barrier, and damages
 * every other living team member in range; every third pulse also adds a Suppressed stack to
 * enemies that really lost health. Initialize must run before the first FixedUpdate, because it
 * sets the team, damage and attacker that Affect uses. SwarmVisual is attached only outside batch
 * mode and is purely cosmetic: orbiting drones, spinning arcs, and links to the 12 nearest visible
 * bodies, re-picked four times a second.
 */
using RoR2;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace DoctrineMod {
    public sealed class Swarm : MonoBehaviour {
        internal const float DamageInterval = .1f;
        public CharacterBody owner;
        public Vector3 direction;
        public int bounceCount;
        TeamIndex team;
        float damage;
        float age;
        float tick;
        GameObject attacker;
        int pulseCount;

        /// <summary>
        /// The owner's damage is captured once here, so later changes to the owner's stats do not
        /// affect this swarm. The object must carry a TeamFilter.
        /// </summary>
        public void Initialize(CharacterBody body, Vector3 forward) {
            owner = body;
            attacker = body.gameObject;
            team = body.teamComponent.teamIndex;
            GetComponent<TeamFilter>().teamIndex = team;
            damage = body.damage;
            direction = forward.normalized;
        }

        void Start() {
            if (!Application.isBatchMode) {
                gameObject.AddComponent<SwarmVisual>();
            }
        }

        void FixedUpdate() {
            // Movement, damage and despawn happen only where a network server is active.
            if (!NetworkServer.active) {
                return;
            }
            float travel = Mathf.Max(0f, Plugin.SwarmSpeed.Value) * Time.fixedDeltaTime;
            // The sweep reaches .03 past the step as a skin. On contact the swarm moves to .03
            // short of the wall, reflects off the normal and is pushed .05 out. The rest of that
            // tick's travel is dropped, so there is at most one bounce per step.
            if (Physics.SphereCast(transform.position, .65f, direction, out RaycastHit hit, travel + .03f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) {
                transform.position += direction * Mathf.Max(0f, hit.distance - .03f);
                direction = Vector3.Reflect(direction, hit.normal).normalized;
                transform.position += hit.normal * .05f;
                bounceCount++;
            } else {
                transform.position += direction * travel;
            }
            // The check avoids passing a near-zero vector to LookRotation.
            if (direction.sqrMagnitude > .01f) {
                transform.rotation = Quaternion.LookRotation(direction);
            }
            age += Time.fixedDeltaTime;
            tick += Time.fixedDeltaTime;
            if (tick >= DamageInterval) {
                // Subtracting instead of resetting keeps the pulses on a steady 0.1s cadence,
                // though only one pulse can fire per FixedUpdate.
                tick -= DamageInterval;
                // The pre-increment makes pulses 3, 6, 9 and so on the suppressing ones.
                Affect((++pulseCount) % 3 == 0);
            }
            // The lifetime has a floor of .2s, whatever the config says.
            if (age >= Mathf.Max(.2f, Plugin.SwarmDuration.Value)) {
                NetworkServer.Destroy(gameObject);
            }
        }

        void Affect(bool suppress) {
            foreach (CharacterBody body in CharacterBody.readOnlyInstancesList) {
                if (!body || !body.healthComponent || !body.healthComponent.alive || !body.teamComponent) {
                    continue;
                }
                Vector3 delta = body.corePosition - transform.position;
                if (delta.sqrMagnitude > Plugin.SwarmRadius.Value * Plugin.SwarmRadius.Value || !Combat.Visible(transform.position, body.corePosition)) {
                    continue;
                }
                // Same-team bodies, the owner included, are healed and given barrier instead of
                // damaged. The rates are per second of maxHealth; e.g. SwarmHeal .05 on 1000 max
                // health gives 5 per pulse, or 50 per second.
                if (body.teamComponent.teamIndex == team) {
                    LifeCircuit.Heal(owner, body, body.maxHealth * Plugin.SwarmHeal.Value * DamageInterval);
                    body.healthComponent.AddBarrier(body.maxHealth * Plugin.SwarmBarrier.Value * DamageInterval);
                    continue;
                }
                // The pooled health is snapshotted here so suppression can require that this pulse
                // actually removed some.
                float before = body.healthComponent.health + body.healthComponent.shield + body.healthComponent.barrier;
                DamageInfo info = new DamageInfo {
                    attacker = attacker,
                    inflictor = gameObject,
                    damage = damage * Plugin.SwarmDamage.Value * DamageInterval,
                    crit = false,
                    procCoefficient = .7f,
                    position = body.corePosition,
                    damageType = DamageType.Generic
                };
                body.healthComponent.TakeDamage(info);
                // Neutral bodies, rejected hits, kills and bodies already at 10 stacks get no new
                // Suppressed stack.
                if (suppress && body.teamComponent.teamIndex != TeamIndex.Neutral && !info.rejected && body.healthComponent.alive
                    && body.healthComponent.health + body.healthComponent.shield + body.healthComponent.barrier < before && body.GetBuffCount(Plugin.Suppressed) < 10) {
                    body.AddBuff(Plugin.Suppressed);
                }
                if (GlobalEventManager.instance) {
                    GlobalEventManager.instance.OnHitEnemy(info, body.gameObject);
                    GlobalEventManager.instance.OnHitAll(info, body.gameObject);
                }
            }
        }
    }

    public sealed class SwarmVisual : MonoBehaviour {
        const int LinkCount = 12;
        /// <summary>
        /// Twelve drones each carry a trail, and twelve link lines, one per target slot, are shared
        /// by index with the targets array.
        /// </summary>
        Transform[] drones;
        readonly Vector3[] trailPoints = new Vector3[8];
        LineRenderer[] arcs;
        readonly Vector3[] arcPoints = new Vector3[36];
        LineRenderer[] links, trails;
        readonly Vector3[] linkPoints = new Vector3[16];
        CharacterBody[] targets;
        SoftGlow halo, core, flash;
        TeamFilter teamFilter;
        float age, scan;

        void Start() {
            // NativeSwarmRange is added first; TeamFilter is read from the same object that
            // Swarm.Initialize set.
            gameObject.AddComponent<NativeSwarmRange>();
            teamFilter = GetComponent<TeamFilter>();
            drones = new Transform[LinkCount];
            trails = new LineRenderer[drones.Length];
            for (int i = 0; i < drones.Length; i++) {
                drones[i] = Art.MakeDrone().transform;
                drones[i].SetParent(transform, false);
                drones[i].localScale = Vector3.one * .65f;
                // Trails alternate gold and pink by drone index.
                trails[i] = DoctrineVFX.Line(transform, i % 2 == 0 ? DoctrineVFX.Gold : DoctrineVFX.Pink, .035f, 8, false);
            }
            halo = SoftGlow.Create(transform, new Color(.68f, .48f, 1f, .32f), new Vector2(7.8f, 7.8f), true);
            core = SoftGlow.Create(transform, new Color(.38f, .015f, .85f, .8f), new Vector2(4.6f, 4.6f), false);
            flash = SoftGlow.Create(transform, new Color(1f, .45f, .88f, .95f), new Vector2(4.4f, .28f), false);
            SoftGlow.Create(transform, DoctrineVFX.White, new Vector2(.6f, .6f), false);
            arcs = new LineRenderer[5];
            for (int i = 0; i < arcs.Length; i++) {
                arcs[i] = DoctrineVFX.Line(transform, i == 0 ? DoctrineVFX.Gold : new Color(.62f, .02f, 1f, .75f), i == 0 ? .05f : .1f, 36, false);
            }
            links = new LineRenderer[LinkCount];
            targets = new CharacterBody[LinkCount];
            for (int i = 0; i < LinkCount; i++) {
                links[i] = DoctrineVFX.Line(transform, DoctrineVFX.Gold, .045f, 16, false);
                links[i].gameObject.SetActive(false);
            }
            DoctrineVFX.Burst(transform.position, 1.5f, DoctrineVFX.Pink);
        }

        Vector3 Orbit(float t, int i) {
            // The drones are evenly spaced in phase around a ring of radius 2.2, with a vertical
            // bob of up to 1.1 whose phase is offset per drone.
            float a = t * 1.8f + i * Mathf.PI * 2f / drones.Length;
            return new Vector3(Mathf.Cos(a) * 2.2f, Mathf.Sin(a * 1.5f + i) * 1.1f, Mathf.Sin(a) * 2.2f);
        }

        void LateUpdate() {
            // The check skips frames until Start has built the drones.
            if (drones == null) {
                return;
            }
            age += Time.deltaTime;
            float t = Time.time;
            // Fades in over .65s while each drone slides from a fanned deploy spot behind the
            // swarm to its orbit.
            float visibility = Mathf.SmoothStep(0f, 1f, age / .65f);
            halo.opacity = visibility;
            core.opacity = visibility;
            flash.opacity = visibility * (.7f + Mathf.Sin(t * 8f) * .15f);
            halo.size = Vector2.one * (7.8f + Mathf.Sin(t * 3f) * .25f);
            for (int i = 0; i < drones.Length; i++) {
                Vector3 local = Orbit(t, i);
                float radial = i * Mathf.PI * 2f / drones.Length;
                Vector3 deploy = new Vector3(Mathf.Cos(radial) * 3.5f, Mathf.Sin(radial) * 2.3f, -2.6f);
                drones[i].localPosition = Vector3.Lerp(deploy, local, visibility);
                drones[i].localRotation = Quaternion.LookRotation((Orbit(t + .03f, i) - local).normalized, Vector3.up);
                for (int s = 0; s < 8; s++) {
                    // Trail samples trace the orbit at earlier times, .025s apart, blended the
                    // same way as the drone.
                    trailPoints[s] = Vector3.Lerp(deploy, Orbit(t - s * .025f, i), visibility);
                }
                trails[i].SetPositions(trailPoints);
            }
            for (int a = 0; a < arcs.Length; a++) {
                Quaternion rotation = Quaternion.Euler(a * 37f + t * 8f, a * 61f, a * 23f);
                float radius = 1.05f + a * .25f;
                for (int s = 0; s < 36; s++) {
                    // Each arc spans 4.8 radians over 36 points. Outer arcs are wider and spin
                    // faster.
                    float angle = s * 4.8f / 35f + t * (1f + a * .35f);
                    arcPoints[s] = rotation * new Vector3(Mathf.Cos(angle) * radius, Mathf.Sin(angle) * radius, .18f * Mathf.Sin(angle * 3f));
                }
                arcs[a].SetPositions(arcPoints);
            }
            // Targets are re-picked every .25s, but every frame re-checks that each link target is
            // alive and in range.
            scan -= Time.deltaTime;
            if (scan <= 0f) {
                scan = .25f;
                SelectTargets();
            }
            for (int i = 0; i < LinkCount; i++) {
                CharacterBody target = targets[i];
                bool active = target && target.healthComponent && target.healthComponent.alive && (target.corePosition - transform.position).sqrMagnitude <= Plugin.SwarmRadius.Value * Plugin.SwarmRadius.Value;
                links[i].gameObject.SetActive(active);
                if (!active) {
                    continue;
                }
                Vector3 local = transform.InverseTransformPoint(target.corePosition);
                Vector3 side = Vector3.Cross(local.normalized, Vector3.up);
                // Links to bodies on the swarm's own team are gold; all others are purple. Alpha
                // is .6 for both.
                Color color = target.teamComponent.teamIndex == teamFilter.teamIndex ? DoctrineVFX.Gold : new Color(.7f, .035f, 1f);
                color.a = .6f;
                links[i].startColor = links[i].endColor = color;
                for (int s = 0; s < 16; s++) {
                    float u = s / 15f;
                    // sin(uπ) is zero at both ends, so the link is pinned to the swarm and the
                    // target while bulging up .5 and wiggling sideways in the middle.
                    linkPoints[s] = local * u + (Vector3.up * .5f + side * Mathf.Sin(u * 7f - t * 5f) * .3f) * Mathf.Sin(u * Mathf.PI);
                }
                links[i].SetPositions(linkPoints);
            }
        }

        /// <summary>
        /// Keeps targets as a nearest-first list of up to 12 visible non-neutral bodies in range,
        /// built by insertion into a fixed array. If teamFilter is missing, every slot is left
        /// empty.
        /// </summary>
        void SelectTargets() {
            for (int i = 0; i < LinkCount; i++) {
                targets[i] = null;
            }
            if (!teamFilter) {
                return;
            }
            foreach (CharacterBody body in CharacterBody.readOnlyInstancesList) {
                if (!body || !body.healthComponent || !body.healthComponent.alive || !body.teamComponent || body.teamComponent.teamIndex == TeamIndex.Neutral) {
                    continue;
                }
                float distance = (body.corePosition - transform.position).sqrMagnitude;
                // Once all slots are full, a body no nearer than the current farthest is skipped
                // before the costlier line-of-sight cast.
                if (distance > Plugin.SwarmRadius.Value * Plugin.SwarmRadius.Value || targets[LinkCount - 1] && distance >= (targets[LinkCount - 1].corePosition - transform.position).sqrMagnitude) {
                    continue;
                }
                if (!Combat.Visible(transform.position, body.corePosition)) {
                    continue;
                }
                for (int i = 0; i < LinkCount; i++) {
                    if (targets[i] && distance >= (targets[i].corePosition - transform.position).sqrMagnitude) {
                        continue;
                    }
                    // Shifting later entries down one slot drops the farthest body to make room.
                    for (int o = LinkCount - 1; o > i; o--) {
                        targets[o] = targets[o - 1];
                    }
                    targets[i] = body;
                    break;
                }
            }
        }
    }
}
