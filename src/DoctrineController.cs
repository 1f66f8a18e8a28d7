/*
 * Turns the secondary skill's stock into a pool of infusion charges, converts credit into recharge
 * time for the secondary and special skills, and draws a charge meter for the local player. The
 * server records each spent charge as one more InfusionSpent buff stack and queues credit as
 * hundredths of a second in two credit buffs. Every fixed step, the server and the owning client
 * compare those buff counts with their own tallies and deduct stock or run recharge for the
 * difference. The server also keeps the Infused buff in step with Infusion.Ready. Skill states
 * reach this through Infusion.Ready and Infusion.Consume.
 */
using R2API;
using UnityEngine;
using UnityEngine.Networking;
using RoR2;
using RoR2.Skills;

namespace DoctrineMod
{
    public sealed class DoctrineController : MonoBehaviour
    {
        /// <summary>
        /// NextShotTime is the earliest Time.time the scepter may fire again, and LastShotTime is
        /// when it last fired; both are set by ScepterState. SelectionHeld is set by InfuseState
        /// while the secondary is held. HitUntil is an unscaledTime deadline for the hit marker,
        /// and HitHealing picks its gold colour.
        /// </summary>
        internal float LastShotTime = -100f; internal bool SelectionHeld; internal float NextShotTime;
        internal float HitUntil; internal bool HitHealing;
        /// <summary>
        /// accountedUses counts the InfusionSpent stacks that have already been matched by a stock
        /// deduction on this machine.
        /// </summary>
        private CharacterBody body; private GenericSkill infuse; private int accountedUses;
        /// <summary>
        /// The credit fields hold the credit buff counts already turned into recharge. The pending
        /// values hold server-side credit in seconds that has not yet been flushed into whole buff
        /// stacks.
        /// </summary>
        private int infuseCredit, ultimateCredit; private float pendingInfuse, pendingUltimate;
        private GUIStyle countStyle;
        private void Awake()
        {
            body = GetComponent<CharacterBody>(); infuse = body.skillLocator.secondary;
            // The hint component is added only when there is a graphics device, so batch-mode
            // servers skip it.
            if (!Application.isBatchMode) gameObject.AddComponent<DroneTargetHints>();
        }

        private void FixedUpdate()
        {
            if (!body || !infuse || !body.healthComponent.alive) return;
            // On a client, this loop catches up on deductions for uses spent elsewhere. A local
            // Consume has already called AccountUse, so when the buff later replicates, spent
            // equals accountedUses and no stock is deducted twice. For example, a buff count of 3
            // with 1 accounted runs AccountUse twice.
            int spent = body.GetBuffCount(Plugin.InfusionSpent);
            while (spent > accountedUses) AccountUse();
            // Flush runs before Apply, so credit queued on the server becomes recharge in the same
            // step.
            if (NetworkServer.active) { Flush(Plugin.InfuseCredit, ref pendingInfuse); Flush(Plugin.UltimateCredit, ref pendingUltimate); }
            // Only the server and the owning client run recharge; other clients just see the
            // replicated stock.
            if (NetworkServer.active || Util.HasEffectiveAuthority(gameObject))
            {
                Apply(Plugin.InfuseCredit, infuse, ref infuseCredit);
                Apply(Plugin.UltimateCredit, body.skillLocator.special, ref ultimateCredit);
            }
            // This restores the infuse glow whenever the body should show it but the glow
            // component is gone.
            if (!Application.isBatchMode && DoctrineVFX.InfuseVisible(body) && !GetComponent<InfuseGlow>())
                DoctrineVFX.BeginInfuse(body);
            if (NetworkServer.active)
            {
                // The server mirrors readiness into the Infused buff so that other machines can
                // see it.
                bool ready = Infusion.Ready(body);
                if (ready && !body.HasBuff(Plugin.Infused)) body.AddBuff(Plugin.Infused);
                if (!ready && body.HasBuff(Plugin.Infused)) body.RemoveBuff(Plugin.Infused);
            }
        }
        internal void AccountUse()
        {
            // Each counted use removes exactly one secondary charge.
            accountedUses++; if (infuse) infuse.DeductStock(1);
        }
        /// <summary>
        /// Credit is accepted only on the server. Each share is the amount times a percentage
        /// setting, capped by its limit. For example, amount 2 with PassiveInfuse at 25 adds 0.5 s
        /// of pending infuse recharge.
        /// </summary>
        internal void Credit(float amount, float infuseLimit = float.PositiveInfinity, float ultimateLimit = float.PositiveInfinity)
        {
            if (!NetworkServer.active) return;
            pendingInfuse += Mathf.Min(infuseLimit, amount * Plugin.PassiveInfuse.Value / 100f);
            pendingUltimate += Mathf.Min(ultimateLimit, amount * Plugin.PassiveUltimate.Value / 100f);
        }
        private void Flush(BuffDef buff, ref float pending)
        {
            // Only whole hundredths are granted and the remainder carries over. A pending value of
            // 0.537 grants 53 stacks and keeps about 0.007.
            int grant = Mathf.FloorToInt(pending * 100f); if (grant <= 0) return;
            // The grant is clamped so that count plus grant cannot pass int.MaxValue.
            int count = body.GetBuffCount(buff); grant = Mathf.Min(grant, int.MaxValue - count);
            if (grant > 0) { body.SetBuffCount(buff.buffIndex, count + grant); pending -= grant / 100f; }
        }
        private void Apply(BuffDef buff, GenericSkill skill, ref int accounted)
        {
            // accounted is always updated, so credit that arrives while the skill is full is
            // dropped rather than banked.
            int count = body.GetBuffCount(buff); int extra = count - accounted; accounted = count;
            // Each new stack is 0.01 s of recharge, so 50 new stacks recharge the skill by 0.5 s.
            if (extra > 0 && skill && skill.stock < skill.maxStock) skill.RunRecharge(extra / 100f);
        }
        internal bool HUDVisible()
            => Plugin.ShowHUD.Value && Run.instance && !PauseManager.PauseScreenIsOpen() && !PauseManager.isPaused && body && body.isPlayerControlled
                && body.healthComponent.alive && Util.HasEffectiveAuthority(gameObject) && infuse;

        private void OnGUI()
        {
            if (!HUDVisible()) return;
            countStyle ??= new GUIStyle(GUI.skin.label)
                { alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold };
            // The HUD scales with screen height relative to 1080, clamped to 0.65–2, then
            // multiplied by the HUDScale setting. A 2160-pixel-high screen at scale 1 gives 2.
            float size = Mathf.Clamp(Screen.height / 1080f, .65f, 2f) * Plugin.HUDScale.Value;
            float cx = Screen.width * .5f, cy = Screen.height * .5f + Plugin.HUDOffset.Value * size;
            int stock = infuse.stock, max = infuse.maxStock;
            // More than 24 charges draws one continuous bar instead of separate pips.
            int segments = max <= 24 ? max : 0;
            bool ready = Infusion.Ready(body);
            float gap = 6 * size;
            // Each pip is 190/segments − 6 wide, clamped to 3–19 before scaling. Twelve charges
            // give about 9.8, and five charges give 19.
            float segment = Mathf.Min(19f, Mathf.Max(3f, 190f / Mathf.Max(1, segments) - 6f)) * size;
            float width = segments > 0 ? segments * segment + (segments - 1) * gap : 190f * size;
            Color pink = new Color(1f, .08f, .43f, .85f), dim = new Color(.65f, .2f, .36f, .55f);
            if (segments == 0) {
                Fill(new Rect(cx - width / 2f, cy, width, 7f * size), dim);
                // The continuous bar fills by stock/max, and Max(1, max) prevents division by
                // zero.
                Fill(new Rect(cx - width / 2f, cy, width * Mathf.Clamp01(stock / (float)Mathf.Max(1, max)), 7f * size), pink); }
            for (int i = 0; i < segments; i++) {
                Rect rect = new Rect(cx - width / 2f + i * (segment + gap), cy, segment, 7f * size);
                // The outline of charged pips brightens while infusion is ready.
                Fill(new Rect(rect.x - 1f * size, rect.y - 1f * size, rect.width + 2f * size, rect.height + 2f * size),
                    ready && i < stock ? new Color(1f, .85f, .92f, .85f) : dim);
                Fill(rect, i < stock ? pink : new Color(.05f, .02f, .035f, .65f));
            }
            // Stock text and recharge bar below the pips.
            countStyle.fontSize = Mathf.RoundToInt(10 * size);
            countStyle.normal.textColor = new Color(.95f, .86f, .91f, .85f);
            GUI.Label(new Rect(cx - width / 2f, cy + 9f * size, width, 15f * size),
                stock + " / " + max, countStyle);
            // Recharge progress is 1 − remaining/interval. The interval is floored at 0.01 so a
            // zero interval cannot divide by zero.
            if (stock < max) {
                float remaining = infuse.cooldownRemaining;
                float interval = Mathf.Max(.01f, infuse.GetFinalRechargeInterval());
                Fill(new Rect(cx - 40f * size, cy + 27f * size, 80f * size, 2f * size), new Color(.18f, .08f, .13f, .5f));
                Fill(new Rect(cx - 40f * size, cy + 27f * size, 80f * size * Mathf.Clamp01(1f - remaining / interval), 2f * size), pink);
                GUI.Label(new Rect(cx - 45f * size, cy + 30f * size, 90f * size, 14f * size),
                    remaining.ToString("0.0") + "s", countStyle);
            }
            if (Time.unscaledTime < HitUntil) {
                const float radius = 10f; float arm = 5f * size;
                Color color = HitHealing ? DoctrineVFX.Gold : Color.white;
                // The hit marker fades out over its last 0.16 s, so 0.08 s left gives half alpha.
                color.a = Mathf.Clamp01((HitUntil - Time.unscaledTime) / .16f);
                // The crosshair marker sits at the true screen centre, ignoring the HUD offset.
                float y = Screen.height * .5f;
                Fill(new Rect(cx - radius * size - arm, y - 1f * size, arm, 2f * size), color);
                Fill(new Rect(cx + radius * size, y - 1f * size, arm, 2f * size), color);
                Fill(new Rect(cx - 1f * size, y - radius * size - arm, 2f * size, arm), color);
                Fill(new Rect(cx - 1f * size, y + radius * size, 2f * size, arm), color);
            }
            GUI.color = Color.white;
        }
        /// <summary>
        /// Fill resets GUI.color after drawing, so later GUI calls are not tinted.
        /// </summary>
        private static void Fill(Rect rect, Color color) { GUI.color = color; GUI.DrawTexture(rect, Texture2D.whiteTexture); GUI.color = Color.white; }
    }

    internal static class Infusion
    {
        internal static bool Ready(CharacterBody body)
        {
            if (!body || !body.inputBank || body.skillLocator.secondary.stock <= 0) return false;
            if (Util.HasEffectiveAuthority(body.gameObject)) return body.inputBank.skill2.down;
            DoctrineController controller = body.GetComponent<DoctrineController>();
            return controller && controller.SelectionHeld;
        }
        internal static void Consume(CharacterBody body)
        {
            if (NetworkServer.active) { body.AddBuff(Plugin.InfusionSpent); body.RemoveBuff(Plugin.Infused); }
            if (NetworkServer.active || Util.HasEffectiveAuthority(body.gameObject)) {
                DoctrineController controller = body.GetComponent<DoctrineController>();
                if (controller) controller.AccountUse();
                else body.skillLocator.secondary.DeductStock(1);
            }
        }
    }
}
