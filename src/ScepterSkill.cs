/*
 * Defines the scepter shot, drone deployment, momentum dash or flight, and a two-step deliverance
 * ultimate with an aiming phase and a release. Most build on DoctrineState, so each reads the aim
 * ray and infused flag fixed at entry and spends a charge through Consume. Damage, healing,
 * spawning and buffs run on the server, while the authority drives movement and ends each state.
 * ScepterSkillDef gates the primary on the controller's NextShotTime, which ScepterState sets.
 */
using R2API;
using EntityStates;
using RoR2;
using RoR2.Skills;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace DoctrineMod
{
    public sealed class ScepterSkillDef : SkillDef
    {
        private bool Recovered(GenericSkill skill)
        { DoctrineController controller = skill.GetComponent<DoctrineController>(); return !controller || Time.time >= controller.NextShotTime; }
        public override bool IsReady(GenericSkill skill) => Recovered(skill) && base.IsReady(skill);
        public override bool CanExecute(GenericSkill skill) => Recovered(skill) && base.CanExecute(skill);
    }

    public sealed class ScepterState : DoctrineState
    {
        private float duration;
        /// <summary>
        /// Cadence is shots per second, attackSpeed/ShotInterval. Above a soft cap it eases toward
        /// 8 instead of growing linearly. With ShotInterval 0.5, the soft cap is 4. Attack speed 1
        /// gives cadence 2 and a 0.5 s shot, while attack speed 4 gives raw cadence 8, eased to
        /// about 6.53, for roughly 0.153 s.
        /// </summary>
        internal static float ShotDuration(float attackSpeed)
        {
            float cadence = Mathf.Max(.01f, attackSpeed) / Mathf.Max(.01f, Plugin.ShotInterval.Value);
            const float Soft = 4f, Max = 8f;
            float softCap = Mathf.Min(Soft, 2f / Mathf.Max(.01f, Plugin.ShotInterval.Value));
            if (cadence > softCap) cadence = softCap + (Max - softCap) * (1 - Mathf.Exp(-(cadence - softCap) / (Max - softCap)));
            return 1 / cadence;
        }
        public override void OnEnter()
        {
            base.OnEnter();
            duration = ShotDuration(attackSpeedStat);
            DoctrineController controller = characterBody.GetComponent<DoctrineController>();
            // Setting NextShotTime makes ScepterSkillDef refuse to fire again until this shot's
            // duration has passed.
            if (controller) { controller.NextShotTime = Time.time + duration; controller.LastShotTime = Time.time; }
            Consume(); StartAimMode(duration + .5f);
            PlayAnimation("Gesture, Additive", "FirePistol, Right");
            DoctrinePose.Play(characterBody, DoctrineGesture.Primary, Mathf.Min(duration, .24f), castRay.direction);
            // An infused shot is drawn straight out to 2000 units. A plain shot ends where
            // Combat.EndPoint stops it.
            Vector3 end = infused ? castRay.GetPoint(2000f) : Combat.EndPoint(castRay, Mathf.Infinity);
            // A non-finite end point falls back to the 2000-unit point.
            if (float.IsInfinity(end.x) || float.IsInfinity(end.y) || float.IsInfinity(end.z) || float.IsNaN(end.x)) end = castRay.GetPoint(2000f);
            // Infused shots use the wider infused hit and healing radii.
            List<CharacterBody> targets = Combat.Aimed(characterBody, castRay, Mathf.Infinity,
                infused ? Plugin.InfusedRadius.Value : Plugin.PrimaryRadius.Value, false, infused,
                infused ? Plugin.InfusedHealingRadius.Value : Plugin.PrimaryHealingRadius.Value);
            int results = 0;
            // Hits are resolved only on the server, inside the scope that BeginShot opens for this
            // shot.
            if (NetworkServer.active) using (LifeCircuit.BeginShot(characterBody))
                foreach (CharacterBody target in targets) {
                    bool healed = Combat.Allied(characterBody, target);
                    // Allies are healed, and only healing above zero counts. Infused healing is
                    // 1.8 times stronger. Enemy damage is scaled by distance falloff from the ray
                    // origin.
                    bool hit = healed
                        ? LifeCircuit.Heal(characterBody, target, damageStat
                            * Plugin.HealCoefficient.Value * (infused ? 1.8f : 1f)) > 0
                        : Combat.Hit(characterBody, target, damageStat
                            * (infused ? Plugin.InfusedDamage.Value : Plugin.ScepterDamage.Value)
                            * Combat.Falloff(Vector3.Distance(castRay.origin, target.corePosition)), infused ? 2f : 1f, RollCrit());
                    // results is a bitmask: 1 for damage, 2 for healing, and 3 for both.
                    if (hit) { results |= healed ? 2 : 1; DoctrineVFX.Impact(target.corePosition, castRay.direction, infused, healed); }
                    Plugin.Trace("Scepter hit " + target.name + " allied=" + Combat.Allied(characterBody, target) + " infused=" + infused);
                    // A plain shot stops at the first target in the list; an infused shot pierces
                    // all of them.
                    if (!infused) break;
                }
            if (NetworkServer.active) DoctrineVFX.ShotResult(characterBody, end, infused, results);
        }
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // The authority returns to the main state once the shot duration has passed.
            if (isAuthority && fixedAge >= duration) outer.SetNextStateToMain();
        }
    }

    public sealed class DronesState : DoctrineState
    {
        /// <summary>
        /// The base cast time is scaled down by attack speed, so attack speed 2 gives 0.15 s.
        /// </summary>
        internal const float CastTime = .3f;
        public override void OnEnter()
        {
            base.OnEnter(); Consume(); StartAimMode(CastTime + .2f);
            // Drones are deployed only on the server, using the ray and infused flag fixed at
            // entry.
            if (NetworkServer.active) DroneEquipmentActions.Deploy(characterBody, castRay, infused);
            Art.Pulse(characterBody.corePosition, 2f, new Color(1, .7f, .18f));
        }
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (isAuthority && fixedAge >= CastTime / attackSpeedStat) outer.SetNextStateToMain();
        }
    }

    public sealed class MomentumState : DoctrineState
    {
        /// <summary>
        /// horizontal is the dash heading. oldGravity and changed allow OnExit to restore gravity.
        /// utilityReleased gates cancelling with the utility button.
        /// </summary>
        private float duration, oldGravity; private bool changed, utilityReleased; private Vector3 horizontal; private MomentumDamage contact;
        public override void OnEnter()
        {
            base.OnEnter();
            Consume(); duration = infused ? Plugin.FlightDuration.Value : Plugin.DashDuration.Value;
            DoctrineAudio.Play(DoctrineSound.Momentum, characterBody.corePosition);
            DoctrinePose.Play(characterBody, DoctrineGesture.Momentum, duration, castRay.direction);
            // The heading starts from move input flattened to the ground plane. With no input, it
            // uses the aim direction instead.
            horizontal = inputBank.moveVector; horizontal.y = 0; if (horizontal.sqrMagnitude < .01f) horizontal = castRay.direction;
            horizontal.y = 0; horizontal.Normalize();
            // Gravity is removed only on the authority, and the old scale is kept so OnExit can
            // restore it.
            if (characterMotor && isAuthority) { oldGravity = characterMotor.gravityScale; characterMotor.gravityScale = 0; changed = true; characterMotor.Motor.ForceUnground(.1f); }
            // The server adds Shrouded for the full duration and starts contact damage.
            if (NetworkServer.active) { characterBody.AddTimedBuff(Plugin.Shrouded, duration); contact = characterBody.gameObject.AddComponent<MomentumDamage>(); contact.Begin(characterBody); }
            Art.Pulse(characterBody.corePosition, 1.5f, new Color(1f, .03f, .4f));
            Plugin.Trace("Momentum infused=" + infused);
        }
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // The utility must be released before a new press can cancel, so the press that
            // started the dash does not end it.
            if (!inputBank.skill3.down) utilityReleased = true;
            if (isAuthority && (inputBank.skill1.justPressed || (utilityReleased && inputBank.skill3.justPressed)))
            { bool attack = inputBank.skill1.justPressed; outer.SetNextStateToMain(); if (attack) characterBody.skillLocator.primary.ExecuteIfReady(); return; }
            if (characterMotor && isAuthority) { Vector3 desired = inputBank.moveVector.sqrMagnitude > .01f ? inputBank.moveVector : inputBank.aimDirection;
                // The heading turns toward input at up to 720° per second, which is 14.4° per 0.02
                // s step.
                desired.y = 0; if (desired.sqrMagnitude > .01f) horizontal = Vector3.RotateTowards(horizontal, desired.normalized, 720 * Mathf.Deg2Rad * Time.fixedDeltaTime, 0f).normalized;
                Vector3 movement = horizontal;
                // Infused flight is three-dimensional. Pitch comes from the aim, and holding jump
                // forces at least 0.6 upward before normalising.
                if (infused) { movement = inputBank.moveVector.sqrMagnitude > .01f ? inputBank.moveVector : inputBank.aimDirection;
                    movement.y = inputBank.aimDirection.y; if (inputBank.jump.down) movement.y = Mathf.Max(.6f, movement.y); movement.Normalize(); }
                characterMotor.velocity = movement * moveSpeedStat * (infused ? Plugin.FlightSpeed.Value : Plugin.DashSpeed.Value); }
            if (isAuthority && fixedAge >= duration) outer.SetNextStateToMain();
        }
        public override void OnExit()
        {
            if (contact) contact.Stop();
            DoctrinePose.EndMomentum(characterBody);
            // Gravity is restored and 40% of the velocity is kept so the body does not stop dead.
            if (changed && characterMotor) { characterMotor.gravityScale = oldGravity; characterMotor.velocity *= .4f; }
            // Shrouded is cleared early if the state ends before its timer does.
            if (NetworkServer.active && characterBody) characterBody.ClearTimedBuffs(Plugin.Shrouded);
            base.OnExit();
        }
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;
    }

    public sealed class DeliveranceAimState : BaseSkillState
    {
        private GameObject preview;
        private bool released;
        public override void OnEnter()
        {
            base.OnEnter();
            // Aim mode is refreshed every fixed step while the button is held.
            StartAimMode(2f);
            // Only the authority with graphics builds the placement preview.
            if (isAuthority && !Application.isBatchMode) {
                preview = new GameObject("DeliverancePlacementPreview");
                preview.AddComponent<DeliverancePlacementPreview>();
                UpdatePreview();
            }
        }
        private void UpdatePreview()
        {
            if (!preview) return;
            Ray ray = GetAimRay();
            preview.transform.SetPositionAndRotation(Combat.DeliverancePosition(ray), Quaternion.LookRotation(ray.direction));
        }
        public override void Update()
        {
            base.Update();
            UpdatePreview();
        }
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            StartAimMode(1f);
            // Releasing the special advances to the actual deployment.
            if (isAuthority && !inputBank.skill4.down) {
                released = true;
                outer.SetNextState(new DeliveranceState());
            }
        }
        public override void OnExit()
        {
            if (preview) Object.Destroy(preview);
            // If aiming ends any other way, one special charge is given back.
            if (isAuthority && !released && skillLocator && skillLocator.special)
                skillLocator.special.AddOneStock();
            base.OnExit();
        }
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;
    }

    public sealed class DeliverancePlacementPreview : MonoBehaviour
    {
        private Transform[] drones;
        private LineRenderer ring;
        private void Start()
        {
            // Three drones orbit 120° apart at radius 0.7, turning 1.5 radians per second.
            drones = new Transform[3];
            for (int i = 0; i < drones.Length; i++) {
                drones[i] = Art.MakeDrone().transform;
                drones[i].SetParent(transform, false);
                drones[i].localScale = Vector3.one * .35f;
            }
            SoftGlow.Create(transform, new Color(.72f, .55f, 1f, .65f), Vector2.one * .85f, true);
            ring = DoctrineVFX.Line(transform, new Color(.8f, .65f, 1f, .85f), .035f, 48, true);
        }
        private void Update()
        {
            if (drones == null) return;
            for (int i = 0; i < drones.Length; i++) {
                float angle = Time.time * 1.5f + i * Mathf.PI * 2f / 3f;
                drones[i].localPosition = new Vector3(Mathf.Cos(angle), Mathf.Sin(angle), 0) * .7f;
                drones[i].localRotation = Quaternion.Euler(0, 0, angle * Mathf.Rad2Deg);
            }
            // The ring is redrawn each frame so it follows the preview.
            DoctrineVFX.Circle(ring, 0.95f, 0, 0f);
        }
    }

    public sealed class DeliveranceState : DoctrineState
    {
        private float tick;
        public override void OnEnter()
        {
            base.OnEnter();
            DoctrineAudio.Play(DoctrineSound.Deliverance, characterBody.corePosition);
            DoctrineAudio.PlayUltimateVoice(characterBody.corePosition);
            DoctrinePose.Play(characterBody, DoctrineGesture.Ultimate, .9f, castRay.direction);
            if (NetworkServer.active) {
                // The swarm travels level: the aim is flattened to the horizontal plane, and a
                // straight vertical aim, which has no heading, falls back to world forward.
                Vector3 flat = castRay.direction; flat.y = 0;
                flat = flat.sqrMagnitude > .001f ? flat.normalized : Vector3.forward;
                Vector3 position = Combat.DeliverancePosition(castRay);
                // The swarm is initialized and activated before NetworkServer.Spawn, so clients
                // receive it already configured.
                GameObject swarm = Object.Instantiate(Plugin.SwarmPrefab, position, Quaternion.LookRotation(flat));
                Swarm component = swarm.GetComponent<Swarm>();
                component.Initialize(characterBody, flat);
                swarm.SetActive(true);
                NetworkServer.Spawn(swarm);
            }
            Plugin.Trace("Deliverance deployed at aimed position");
        }
        public override void FixedUpdate()
        {
            // The release lasts 0.45 s whatever the attack speed.
            base.FixedUpdate(); tick += Time.fixedDeltaTime;
            if (isAuthority && tick >= .45f) outer.SetNextStateToMain();
        }
    }
}
