/*
 * Fixes the aim ray and the infusion decision when a skill state begins, sends both across the
 * network, and lets the server recheck them. It also provides the state that marks the infusion
 * selection as held while the secondary button is down.
 */
using EntityStates;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace DoctrineMod
{
    public abstract class DoctrineState : BaseSkillState
    {
        protected bool infused; protected Ray castRay; private bool serialized;
        public override void OnEnter()
        {
            base.OnEnter();
            // The local machine captures the aim and readiness only when they did not arrive by
            // deserialization.
            if (!serialized) { castRay = GetAimRay(); infused = Infusion.Ready(characterBody); }
            // The server accepts a received infused flag only while the secondary still has stock;
            // otherwise it reads readiness locally.
            if (NetworkServer.active) infused = serialized ? infused && characterBody.skillLocator.secondary.stock > 0 : Infusion.Ready(characterBody);
        }
        /// <summary>
        /// A charge is spent only when the state began infused.
        /// </summary>
        protected void Consume() { if (infused) Infusion.Consume(characterBody); }
        public override void OnSerialize(NetworkWriter writer)
        { base.OnSerialize(writer); writer.Write(castRay.origin); writer.Write(castRay.direction); writer.Write(infused); }
        public override void OnDeserialize(NetworkReader reader)
        { base.OnDeserialize(reader); castRay = new Ray(reader.ReadVector3(), reader.ReadVector3()); infused = reader.ReadBoolean(); serialized = true; }
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Skill;
    }

    public sealed class InfuseState : BaseSkillState
    {
        public override void OnEnter()
        {
            base.OnEnter();
            DoctrineController controller = characterBody.GetComponent<DoctrineController>();
            // SelectionHeld lets Infusion.Ready answer on machines without authority, which cannot
            // read this body's input.
            if (controller) controller.SelectionHeld = true;
            DoctrineVFX.BeginInfuse(characterBody);
        }
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // Releasing the secondary ends the selection on the authority.
            if (isAuthority && !inputBank.skill2.down) outer.SetNextStateToMain();
        }
        public override void OnExit()
        {
            DoctrineController controller = characterBody.GetComponent<DoctrineController>();
            // The flag is cleared however the state ends, including interruptions.
            if (controller) controller.SelectionHeld = false;
            base.OnExit();
        }
        /// <summary>
        /// Any priority lets other skills cut in while infusion is being held.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Any;
    }
}
