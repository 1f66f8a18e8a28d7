// The utility Momentum: the dash and infused flight, the shroud, contact damage and burns, afterimages.
using System.Collections.Generic;
using System.Linq;
using DoctrineMod;
using RoR2;
using UnityEngine;
using Xunit;

public class MomentumTests : World
{
    readonly List<DamageReport> reports = new List<DamageReport>();

    public MomentumTests() { GlobalEventManager.onServerDamageDealt += reports.Add; }
    public override void Dispose() { var e = string.Join("\n", StandInEngine.Errors); base.Dispose(); Assert.Equal("", e); }

    bool Dashing => EntityStateMachine.FindByCustomName(player.gameObject, "Body").state is MomentumState;
    float Contact(CharacterBody body) => reports.Where(r => r.victimBody == body && r.damageInfo.procCoefficient == .3f).Sum(r => r.damageInfo.damage);
    bool Burning(CharacterBody body) => body.GetComponent<DotController>() is DotController dot && dot.HasDotActive(DotController.DotIndex.Burn);

    // Presses utility for one fixed step, then runs frames until the dash ends.
    void DashToEnd()
    {
        Input.utility = true;
        StandInEngine.Advance(.02f);
        Input.utility = false;
        while (Dashing) StandInEngine.Step();
    }

    // 5 × 7 m/s = 35 m/s for 1.9 s = 66.5 m, then 40% of 35 m/s kept with gravity back on.
    [Theory]
    [InlineData(0f, 0f, 1f)]
    [InlineData(1f, 1f, 0f)]
    public void DashMovesAlongMoveInputOrFlattenedAim(float moveX, float endX, float endZ)
    {
        StartRun();
        Input.move = new Vector3(moveX, 0, 0);
        Input.aimDirection = new Vector3(0, -.5f, 1);
        Input.utility = true;
        StandInEngine.Advance(.5f);
        Assert.True(Dashing);
        Assert.Equal(0f, player.characterMotor.gravityScale);
        Assert.Equal(new Vector3(endX, 0, endZ) * 35f, player.characterMotor.velocity);
        Input.utility = false;
        while (Dashing) StandInEngine.Step();
        Assert.Equal(66.5f, Vector3.Dot(player.transform.position, new Vector3(endX, 0, endZ)), 1);
        Assert.Equal(new Vector3(endX, 0, endZ) * 14f, player.characterMotor.velocity);
        Assert.Equal(1f, player.characterMotor.gravityScale);
    }

    // Primary ends the dash and the shot lands; so does a second utility press after release (the first one held does not).
    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void DashEndsEarlyOnPrimaryOrASecondUtilityPress(bool primary)
    {
        StartRun();
        var enemy = Spawn(TeamIndex.Monster, new Vector3(0, 1, 30));
        StandInGame.AimAt(enemy.corePosition);
        Press(() => Input.utility = true, .25f);
        Assert.True(Dashing);
        if (primary) Input.primary = true; else Input.utility = true;
        StandInEngine.Step();
        Assert.False(Dashing);
        Assert.Equal(14f, player.characterMotor.velocity.magnitude, 3);
        Assert.Equal(1f, player.characterMotor.gravityScale);
        Assert.False(player.HasBuff(Plugin.Shrouded));
        Assert.Equal(primary ? 110f - 12f * 3.8f : 110f, enemy.healthComponent.health, 2);
    }

    // With Infuse held: 4 s at 35 m/s along the aim's pitch; jump lifts the heading to at least .6 up.
    [Fact]
    public void InfusedFlightFollowsAimPitchAndRisesOnJump()
    {
        StartRun();
        Input.secondary = true;
        StandInEngine.Advance(.1f);
        Input.aimDirection = new Vector3(0, .5f, Mathf.Sqrt(.75f));
        Input.utility = true;
        StandInEngine.Advance(.05f);
        Input.utility = Input.secondary = false;
        StandInEngine.Advance(1f);
        Assert.Equal(1, player.skillLocator.secondary.stock);
        Assert.Equal(17.5f, player.characterMotor.velocity.y, 3);
        Assert.True(player.transform.position.y > 15f);
        Input.aimDirection = Vector3.forward;
        Input.jump = true;
        StandInEngine.Advance(.1f);
        Assert.Equal(35f * .6f / Mathf.Sqrt(1.36f), player.characterMotor.velocity.y, 3);
        StandInEngine.Advance(2.7f);
        Assert.True(Dashing);
        StandInEngine.Advance(.2f);
        Assert.False(Dashing);
    }

    [Fact]
    public void ShroudCutsDamageTakenOnlyWhileDashing()
    {
        StartRun();
        Press(() => Input.utility = true);
        Assert.True(player.HasBuff(Plugin.Shrouded));
        player.healthComponent.TakeDamage(new DamageInfo { damage = 100f });
        Assert.Equal(70f, player.healthComponent.health, 3);
        while (Dashing) StandInEngine.Step();
        Assert.False(player.HasBuff(Plugin.Shrouded));
        player.healthComponent.TakeDamage(new DamageInfo { damage = 50f });
        Assert.Equal(20f, player.healthComponent.health, 3);
    }

    // Each 0.2 s tick: 12 damage × 2 per second × 0.2 = 4.8; the 7 m segments ending at 14.7, 21.7 and 28.7 m pass within 5.5 m.
    [Fact]
    public void ContactDamagesAndBurnsEnemiesOnThePath()
    {
        StartRun();
        var enemy = Spawn(TeamIndex.Monster, new Vector3(0, 1, 20));
        DashToEnd();
        var hits = reports.Where(r => r.victimBody == enemy && r.damageInfo.procCoefficient == .3f).ToList();
        Assert.Equal(3, hits.Count);
        Assert.All(hits, r => { Assert.Equal(4.8f, r.damageInfo.damage, 3); Assert.Equal(player, r.attackerBody); });
        Assert.True(Burning(enemy));
    }

    // Within 5 m plus the target's radius (capped at 2.5) of the path, unless a wall is between or it is an ally.
    [Theory]
    [InlineData(TeamIndex.Monster, .5f, 5.4f, false, true)]
    [InlineData(TeamIndex.Monster, .5f, 5.6f, false, false)]
    [InlineData(TeamIndex.Monster, 4f, 7.4f, false, true)]
    [InlineData(TeamIndex.Monster, 4f, 7.6f, false, false)]
    [InlineData(TeamIndex.Monster, .5f, 3f, true, false)]
    [InlineData(TeamIndex.Player, .5f, 2f, false, false)]
    public void ContactReachesEnemiesInRangeAndInSight(TeamIndex team, float radius, float side, bool wall, bool touched)
    {
        StartRun();
        var target = Spawn(team, new Vector3(side, 1, 30));
        target.radius = radius;
        if (wall) StandInGame.AddBox(new Vector3(side / 2, 2, 30), new Vector3(.2f, 4, 30));
        DashToEnd();
        Assert.Equal(touched, Contact(target) > 0f);
        Assert.Equal(touched, Burning(target));
    }

    // The last echo is left at 1.88 s and lasts 0.48 s: a target reaching the end point soon after is burned, later not.
    [Theory]
    [InlineData(.2f, true)]
    [InlineData(.6f, false)]
    public void EchoesBurnWithoutContactDamageForAWhileAfter(float delay, bool burned)
    {
        StartRun();
        var enemy = Spawn(TeamIndex.Monster, new Vector3(60, 1, 0));
        DashToEnd();
        StandInEngine.Advance(delay);
        enemy.transform.position = player.transform.position;
        StandInEngine.Advance(.5f);
        Assert.Equal(burned, Burning(enemy));
        Assert.Equal(0f, Contact(enemy));
    }

    [Fact]
    public void AfterimagesAreLeftAlongTheDashAndFade()
    {
        StartRun();
        Input.utility = true;
        StandInEngine.Advance(.5f);
        var images = Object.FindObjectsOfType<Afterimage>().Select(a => a.GetComponentInChildren<MeshRenderer>()).OrderBy(r => r.transform.position.z).ToArray();
        Assert.Equal(2, images.Length);
        // 0.21 s apart at 35 m/s, within one 0.02 s fixed step; the older copy is fainter.
        Assert.InRange(images[1].transform.position.z - images[0].transform.position.z, 35f * .21f - .7f, 35f * .21f + .7f);
        var block = new MaterialPropertyBlock();
        float Alpha(MeshRenderer image) { image.GetPropertyBlock(block); return block.GetColor("_Color").a; }
        Assert.True(Alpha(images[0]) < Alpha(images[1]));
        Assert.True(images[0].GetComponent<MeshFilter>().sharedMesh.vertexCount > 0);
        Input.utility = false;
        while (Dashing) StandInEngine.Step();
        StandInEngine.Advance(.5f);
        Assert.Empty(Object.FindObjectsOfType<Afterimage>());
    }

    // A dash that does not move keeps an enemy 2 m away in contact for 1.9 s (and 0.48 s of echoes).
    [Fact]
    public void BurnIsRenewedAtMostEvery0_6s()
    {
        Plugin.DashSpeed.Value = 0f;
        Plugin.MomentumBurnDuration.Value = .5f;
        StartRun();
        var enemy = Spawn(TeamIndex.Monster, new Vector3(2, 1, 0));
        DashToEnd();
        StandInEngine.Advance(1.5f);
        var burns = reports.Where(r => r.victimBody == enemy && r.damageInfo.procCoefficient == 0f).Select(r => r.damageInfo.damage).ToList();
        // Contact ticks run from 0.2 to 2.2 s; at most one burn per 0.6 s gives 4 burns of 2 ticks each.
        Assert.Equal(8, burns.Count);
    }
}
