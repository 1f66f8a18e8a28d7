/*
 * A server-side component damages and burns enemies along the owner's path while it moves, and
 * near the recent points it passed, then removes itself when done. Begin starts the effect and
 * Stop ends the moving phase. FixedUpdate drops expired trail points, adds one every EchoSpacing
 * seconds while moving, and runs Pulse every TickInterval. Pulse tests each enemy against the
 * segment since the last pulse and against the trail points, and per-target timers limit how often
 * burns and impact effects repeat.
 */
using System.Collections.Generic;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
namespace DoctrineMod
{
    public sealed class MomentumDamage : MonoBehaviour
    {
        internal const float EchoLifetime = .48f;
        internal const float EchoSpacing = .14f;
        internal const float TickInterval = .2f;
        /// <summary>
        /// A trail point and its expiry time. With a 0.48 s lifetime and 0.14 s spacing, at most
        /// four are alive at once (added at 0, 0.14, 0.28 and 0.42).
        /// </summary>
        struct Echo { internal Vector3 point; internal float expires; }
        readonly List<Echo> echoes = new List<Echo>();
        /// <summary>
        /// Per-target times before which another burn (nextBurn) or another impact effect (burning)
        /// is skipped.
        /// </summary>
        readonly Dictionary<HealthComponent,float> nextBurn = new Dictionary<HealthComponent,float>();
        readonly Dictionary<HealthComponent,float> burning = new Dictionary<HealthComponent,float>();
        CharacterBody owner; bool moving; float tick; float echoTimer; Vector3 previous;
        /// <summary>
        /// Seeds previous with the start position so the first pulse measures the path from here,
        /// and drops an echo at the start.
        /// </summary>
        internal void Begin(CharacterBody body){ owner=body; moving=true; previous=body.corePosition; AddEcho(previous); }
        internal void Stop(){ moving=false; }
        void AddEcho(Vector3 point) { echoes.Add(new Echo { point=point, expires=Time.time+EchoLifetime }); }
        void FixedUpdate()
        {
            if(!NetworkServer.active || !owner || !owner.healthComponent || !owner.healthComponent.alive)
            { Destroy(this); return; }
            for(int i=echoes.Count-1;i>=0;--i) if(echoes[i].expires <= Time.time) echoes.RemoveAt(i);
            if(moving)
            {
                echoTimer += Time.fixedDeltaTime;
                // Subtracting the interval rather than zeroing keeps the leftover time, so the
                // spacing averages 0.14 s across uneven steps.
                if(echoTimer >= EchoSpacing) { echoTimer -= EchoSpacing; AddEcho(owner.corePosition); }
            }
            tick += Time.fixedDeltaTime;
            // previous is updated after Pulse, so each pulse covers the owner's movement since the
            // one before.
            if(tick >= TickInterval) { tick -= TickInterval; Pulse(); previous=owner.corePosition; }
            // After Stop, the component lingers until the last trail point expires, at most 0.48 s
            // later.
            if(!moving && echoes.Count == 0) Destroy(this);
        }
        static Vector3 Closest(Vector3 point, Vector3 a, Vector3 b)
        {
            // Projects point onto segment a-b and clamps it to the ends; a segment shorter than
            // 0.01, as when the owner stands still, returns a.
            Vector3 d = b-a; float t = d.sqrMagnitude>.0001f? Mathf.Clamp01(Vector3.Dot(point-a,d)/d.sqrMagnitude):0f;
            return a+d*t;
        }
        void Pulse()
        {
            float radius = Plugin.MomentumRadius.Value;
            foreach(CharacterBody body in CharacterBody.readOnlyInstancesList)
            {
                if(!body || body == owner || !body.teamComponent || Combat.Allied(owner, body) ||
                   !body.healthComponent || !body.healthComponent.alive) continue;
                Vector3 movingPoint = Closest(body.corePosition, previous, owner.corePosition);
                // Target size counts toward reach but is capped at 2.5; a body of radius 1 with
                // MomentumRadius 4 is hit within 5.
                float reach = radius + Mathf.Min(body.radius, 2.5f);
                bool movingHit = moving && (body.corePosition - movingPoint).sqrMagnitude <= reach * reach &&
                                 Combat.Visible(movingPoint, body.corePosition);
                bool echoHit = false;
                // Trail points are checked only when the moving segment missed, and a trail hit
                // burns but never deals direct damage.
                if(!movingHit) foreach(Echo echo in echoes)
                {
                    if((body.corePosition - echo.point).sqrMagnitude <= reach * reach &&
                       Combat.Visible(echo.point, body.corePosition)) { echoHit=true; break; }
                }
                if(!movingHit && !echoHit) continue;
                // Damage per tick is the per-second rate times 0.2 s, so owner damage 12 at a rate
                // of 3 gives 7.2.
                if(movingHit) Combat.Hit(owner,body,owner.damage*Plugin.MomentumDamagePerSecond.Value*TickInterval,.3f,owner.RollCrit());
                float burnAt;
                // Allows at most one burn per target every 0.6 s, however many pulses hit it.
                if(!nextBurn.TryGetValue(body.healthComponent, out burnAt) || Time.time >= burnAt)
                {
                    nextBurn[body.healthComponent] = Time.time + .6f;
                    InflictDotInfo info = new InflictDotInfo { victimObject=body.gameObject, attackerObject=owner.gameObject,
                        dotIndex=DotController.DotIndex.Burn, duration=Plugin.MomentumBurnDuration.Value, damageMultiplier=1f };
                    DotController.InflictDot(ref info);
                }
                float visualAt;
                // Plays the impact effect at most once per second per target.
                if(!burning.TryGetValue(body.healthComponent, out visualAt) || Time.time >= visualAt)
                {
                    burning[body.healthComponent]=Time.time+1f;
                    DoctrineVFX.Impact(body.corePosition,Vector3.up,true,false);
                }
            }
        }
    }
}
