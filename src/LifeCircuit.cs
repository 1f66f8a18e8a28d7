/*
 * Routes damage dealt and healing given into the attacker's or healer's DoctrineController, on the
 * server only. Credit drops any amount unless its owner passes IsDoctrine, is alive, and the
 * amount is positive and finite. While a BeginShot scope is open for the same owner, credits
 * collect in that scope and reach the controller in one call on Dispose. Otherwise they go to the
 * controller at once.
 */
using System;
using R2API;
using RoR2;
using UnityEngine;

namespace DoctrineMod;

internal static class LifeCircuit
{
    /// <summary>
    /// Scopes form a stack through previous, so nested shots must be disposed in reverse order of
    /// creation or activeShot is restored to the wrong scope.
    /// </summary>
    private sealed class ShotCredit : IDisposable
    {
        internal CharacterBody owner;
        internal float amount;
        private readonly ShotCredit previous;
        private bool disposed;
        internal ShotCredit(CharacterBody body) { owner = body; previous = activeShot; activeShot = this; }
        public void Dispose()
        {
            // A repeated Dispose stops here, so the collected sum is credited only once.
            if (disposed) return;
            disposed = true;
            activeShot = previous;
            if (owner && owner.healthComponent && owner.healthComponent.alive)
            {
                var controller = owner.GetComponent<DoctrineController>();
                if (controller) controller.Credit(amount, 1f, 2f);
            }
        }
    }
    private static ShotCredit activeShot;
    internal static IDisposable BeginShot(CharacterBody owner) => new ShotCredit(owner);
    internal static void DamageDealt(DamageReport report)
    {
        if (!UnityEngine.Networking.NetworkServer.active || report == null || !report.attackerBody || !report.victimBody || report.damageInfo.rejected || report.isFriendlyFire || report.attackerBody == report.victimBody) return;
        // Credit is capped by the victim's combined health before the hit, so 50 damage to a
        // victim with 30 left credits 30.
        Credit(report.attackerBody, Mathf.Min(Mathf.Max(0f, report.damageDealt), Mathf.Max(0f, report.combinedHealthBeforeDamage)));
    }
    internal static float Heal(CharacterBody owner, CharacterBody target, float amount)
    {
        if (!UnityEngine.Networking.NetworkServer.active || !target || !target.healthComponent || !target.healthComponent.alive || amount <= 0f) return 0f;
        float missing = Mathf.Max(0f, target.maxHealth - target.healthComponent.health);
        float healed = target.healthComponent.Heal(amount, default, true);
        // Only health that was missing counts: a target at 80 of 100 healed for 50 counts at most
        // 20.
        float counted = Mathf.Min(missing, Mathf.Max(0f, healed));
        // A non-allied target still gets the counted amount returned, but nothing is credited.
        if (owner && Combat.Allied(owner, target)) Credit(owner, counted);
        return counted;
    }
    private static void Credit(CharacterBody owner, float amount)
    {
        if (!owner || !DroneEquipmentActions.IsDoctrine(owner) || !owner.healthComponent || !owner.healthComponent.alive || amount <= 0f || float.IsNaN(amount) || float.IsInfinity(amount)) return;
        if (activeShot != null && activeShot.owner == owner) { activeShot.amount += amount; return; }
        var controller = owner.GetComponent<DoctrineController>();
        if (controller) controller.Credit(amount, float.PositiveInfinity, float.PositiveInfinity);
    }
}
