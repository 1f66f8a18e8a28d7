// The secondary Infuse: holding it readies an infusion, the next skill spends one of its two charges.
using System.Linq;
using DoctrineMod;
using RoR2;
using UnityEngine;
using Xunit;

public class InfuseTests : World
{
    /// <summary>
    /// Returns the first transform with that name in the scene, or null when none exists.
    /// </summary>
    static Transform Named(string name) => Object.FindObjectsOfType<Transform>().FirstOrDefault(t => t.name == name);
    GenericSkill Secondary => player.skillLocator.secondary;

    static CharacterBody Tough(TeamIndex team, Vector3 position)
    {
        // Level 20 keeps these enemies alive through the shot's 120 damage, so the damage can be
        // read from the health that remains.
        var body = StandInGame.Spawn(Commando, team, position);
        body.level = 20;
        StandInEngine.Step();
        return body;
    }

    /// <summary>
    /// Holds the secondary and runs the given time, which readies an infusion while a charge
    /// remains.
    /// </summary>
    static void Hold(float seconds = .1f) { Input.secondary = true; StandInEngine.Advance(seconds); }

    // Presses the primary for one frame pass while the secondary stays held.
    static void Fire(float after = .85f) { Input.primary = true; StandInEngine.Advance(.05f); Input.primary = false; StandInEngine.Advance(after); }

    [Fact]
    public void HoldingTheSecondaryInfusesUntilReleased()
    {
        StartRun();
        var controller = player.GetComponent<DoctrineController>();
        var renderers = player.modelLocator.modelTransform.GetComponent<CharacterModel>().baseRendererInfos.Select(i => i.renderer).ToArray();
        Hold();
        // The infusion runs on its own state machine, named "Infusion", apart from the body's.
        Assert.IsType<InfuseState>(EntityStateMachine.FindByCustomName(player.gameObject, "Infusion").state);
        Assert.True(controller.SelectionHeld && Infusion.Ready(player) && player.HasBuff(Plugin.Infused) && player.GetComponent<InfuseGlow>());
        var rings = Named("DoctrineHeldInfusion");
        // The held infusion is drawn as three rings.
        Assert.Equal(3, rings.GetComponentsInChildren<LineRenderer>().Length);
        // At the muzzle as it was when the glow moved; the pose turns the hand later in the frame.
        Assert.True(Vector3.Distance(DoctrineVFX.Muzzle(player).position, rings.position) < .15f);
        Assert.Equal(player.corePosition, Named("DoctrineInfusedBodyAura").position);
        Assert.NotEmpty(renderers);
        // While infused, every model renderer gets an overlay material after its own.
        Assert.All(renderers, r => Assert.Equal(new[] { "DoctrineMaterial", "DoctrineInfusedBodyOverlay" }, r.sharedMaterials.Select(m => m.name)));
        // Holding uses no charge; only the next skill spends one.
        Assert.Equal(2, Secondary.stock);

        Input.secondary = false;
        StandInEngine.Advance(.1f);
        // Releasing the secondary clears the selection, the readiness, the buff and the glow
        // together.
        Assert.False(controller.SelectionHeld || Infusion.Ready(player) || player.HasBuff(Plugin.Infused) || player.GetComponent<InfuseGlow>());
        Assert.Null(Named("DoctrineHeldInfusion"));
        Assert.Null(Named("DoctrineInfusedBodyAura"));
        // Release also takes the overlay off again, leaving only the base material.
        Assert.All(renderers, r => Assert.Equal(new[] { "DoctrineMaterial" }, r.sharedMaterials.Select(m => m.name)));
    }

    [Fact]
    public void AnInfusedShotPiercesTheWallHittingEveryEnemyInItsRadiusAndHealingAllies()
    {
        StartRun();
        // The box at z = 10 stands between the shooter and every target, so anything hit beyond it
        // shows the shot piercing.
        StandInGame.AddBox(new Vector3(0, 2, 10), new Vector3(12, 4, .5f));
        var near = Tough(TeamIndex.Monster, new Vector3(4, 1, 20));    // 4 m off the ray: inside 4.5 + its .5 radius
        var far = Tough(TeamIndex.Monster, new Vector3(0, 1, 70));     // falloff: 1 - .5 × (70 - 40) / 60 = .75
        var wide = Tough(TeamIndex.Monster, new Vector3(5.5f, 1, 30)); // outside the radius
        var ally = Spawn(TeamIndex.Player, new Vector3(0, 1, 40));
        ally.healthComponent.health -= 60f;
        float full = near.healthComponent.health, allyBefore = ally.healthComponent.health;
        Input.aimOrigin = new Vector3(0, 1, 0);
        StandInGame.AimAt(far.corePosition);
        Hold();
        Input.primary = true;
        StandInEngine.Step();
        // The single trace makes three impacts.
        Assert.Single(Object.FindObjectsOfType<InfusedPiercingTrace>());
        Assert.Equal(3, Object.FindObjectsOfType<PiercingImpact>().Length);
        Input.primary = false;
        StandInEngine.Advance(.5f);

        // Damage 12 × coefficient 10 = 120.
        Assert.Equal(full - 12f * 10f, near.healthComponent.health, 2);
        Assert.Equal(full - 12f * 10f * .75f, far.healthComponent.health, 2);
        Assert.Equal(full, wide.healthComponent.health);
        // The ally on the ray is healed 12 × 2 × 1.8 = 43.2.
        Assert.Equal(allyBefore + 12f * 2f * 1.8f, ally.healthComponent.health, 2);
        // One shot spends one of the two charges and adds one stack of the spent marker.
        Assert.Equal(1, Secondary.stock);
        Assert.Equal(1, player.GetBuffCount(Plugin.InfusionSpent));
    }

    [Fact]
    public void WithNoChargeLeftHoldingDoesNothingAndEachChargeRechargesInEightSeconds()
    {
        StartRun();
        StandInGame.AddBox(new Vector3(0, 2, 10), new Vector3(12, 4, .5f));
        var enemy = Spawn(TeamIndex.Monster, new Vector3(0, 1, 20));
        float full = enemy.healthComponent.health;
        // Aiming straight up makes these shots hit nothing, so they only spend charges.
        Input.aimDirection = Vector3.up;
        Hold();
        Fire(0f);
        // The first charge's recharge is timed from this moment.
        float spent = Time.time;
        StandInEngine.Advance(.85f);
        Fire(.1f);
        Assert.Equal(0, Secondary.stock);
        Assert.False(Infusion.Ready(player) || player.HasBuff(Plugin.Infused) || player.GetComponent<InfuseGlow>());

        Input.secondary = false;
        StandInEngine.Advance(.1f);
        Hold();
        // With no charge left, holding the secondary does not select an infusion.
        Assert.False(player.GetComponent<DoctrineController>().SelectionHeld);
        StandInGame.AimAt(enemy.corePosition);
        Fire();
        // Without an infusion the shot is stopped by the wall at z = 10 and the enemy keeps full
        // health.
        Assert.Equal(full, enemy.healthComponent.health);
        Assert.Equal(2, player.GetBuffCount(Plugin.InfusionSpent));

        Input.secondary = false;
        // Charges come back one at a time: the first at 8 s after the first spend, the second 8 s
        // after that, at 16 s.
        StandInEngine.Advance(spent + 7.9f - Time.time);
        Assert.Equal(0, Secondary.stock);
        StandInEngine.Advance(.2f);
        Assert.Equal(1, Secondary.stock);
        StandInEngine.Advance(7.7f);
        Assert.Equal(1, Secondary.stock);
        StandInEngine.Advance(.2f);
        Assert.Equal(2, Secondary.stock);
    }

    [Theory]
    [InlineData("primary")]
    [InlineData("utility")]
    [InlineData("equipment")]
    public void EachInfusedSkillSpendsOneCharge(string skill)
    {
        StartRun();
        Input.aimDirection = Vector3.up;
        Hold();
        if (skill == "primary") Input.primary = true;
        if (skill == "utility") Input.utility = true;
        if (skill == "equipment") Input.equipment = true;
        StandInEngine.Advance(.05f);
        // All three inputs are released after one short press, so each case fires its skill once.
        Input.primary = Input.utility = Input.equipment = false;
        StandInEngine.Advance(1f);
        // Whichever skill is used, exactly one charge is spent.
        Assert.Equal(1, Secondary.stock);
        Assert.Equal(1, player.GetBuffCount(Plugin.InfusionSpent));
    }
}
