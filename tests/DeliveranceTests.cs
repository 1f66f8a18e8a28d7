using System.Collections.Generic;
using System.Linq;
using DoctrineMod;
using EntityStates;
using RoR2;
using RoR2.UI;
using UnityEngine;
using Xunit;

public class DeliveranceTests : World
{
    // The enemy the example uses: a commando at level 20, 737 maximum health.
    static CharacterBody Enemy(Vector3 position, TeamIndex team = TeamIndex.Monster)
    {
        var body = StandInGame.Spawn(Commando, team, position);
        body.level = 20;
        StandInEngine.Step();
        return body;
    }

    static T[] All<T>() where T : Object => Object.FindObjectsOfType<T>();

    // Aims along the given direction from the player's aim origin, holds the special, then releases it.
    void Cast(Vector3 direction, float hold = .3f)
    {
        StandInGame.AimAt(player.inputBank.aimOrigin + direction);
        Input.special = true;
        StandInEngine.Advance(hold);
        Input.special = false;
        StandInEngine.Advance(.05f);
    }

    [Fact]
    public void HoldingTheSpecialShowsThePreviewBeforeTheWallAndReleasingCasts()
    {
        StartRun();
        StandInGame.AddBox(new Vector3(0, 1, 8), new Vector3(10, 4, .5f));
        StandInGame.AimAt(player.inputBank.aimOrigin + Vector3.forward);
        Input.special = true;
        StandInEngine.Advance(.3f);
        // The .65 sphere stops at the wall's face (7.75), then backs off .05: z = 7.75 - .65 - .05.
        var preview = Assert.Single(All<DeliverancePlacementPreview>());
        Assert.Equal(7.05f, preview.transform.position.z, 3);
        Assert.Empty(All<Swarm>());
        Assert.Equal(0, player.skillLocator.special.stock);

        Input.special = false;
        StandInEngine.Advance(.05f);
        Assert.Empty(All<DeliverancePlacementPreview>());
        var swarm = Assert.Single(All<Swarm>());
        Assert.Equal(player, swarm.owner);
        Assert.IsType<DeliveranceState>(EntityStateMachine.FindByCustomName(player.gameObject, "Weapon").state);
    }

    [Fact]
    public void WithoutAWallThePreviewSitsAtTheCastRange()
    {
        StartRun();
        StandInGame.AimAt(player.inputBank.aimOrigin + Vector3.forward);
        Input.special = true;
        StandInEngine.Advance(.3f);
        Assert.Equal(player.inputBank.aimOrigin.z + 12f, Assert.Single(All<DeliverancePlacementPreview>()).transform.position.z, 3);
    }

    [Theory]
    [InlineData(false, 0)]
    [InlineData(true, 1)]
    public void LeavingTheAimWithoutReleasingRefundsTheCharge(bool interrupted, int stock)
    {
        StartRun();
        StandInGame.AimAt(player.inputBank.aimOrigin + Vector3.forward);
        Input.special = true;
        StandInEngine.Advance(.3f);
        // A stun takes the weapon machine out of the aim, as the game's stun state does.
        if (interrupted) EntityStateMachine.FindByCustomName(player.gameObject, "Weapon").SetInterruptState(new Idle(), InterruptPriority.Stun);
        else Input.special = false;
        StandInEngine.Advance(.1f);
        Assert.Equal(stock, player.skillLocator.special.stock);
        Assert.Empty(All<DeliverancePlacementPreview>());
        Assert.Equal(interrupted ? 0 : 1, All<Swarm>().Length);
    }

    [Fact]
    public void SwarmHealsAndShieldsAlliesAndHurtsEnemiesInRangeEveryTenthOfASecondUntilItEnds()
    {
        StartRun();
        // The swarm goes from z 12 to 37.2; both stay within its 14 m radius all along.
        var ally = Spawn(TeamIndex.Player, new Vector3(2, 1, 24));
        Enemy(new Vector3(0, 1, 24));
        var far = Enemy(new Vector3(0, 1, 60));
        ally.healthComponent.health = 20f;
        var hits = new List<float>();
        GlobalEventManager.onServerDamageDealt += r => { if (r.damageInfo.inflictor && r.damageInfo.inflictor.GetComponent<Swarm>()) hits.Add(r.damageInfo.damage); };
        Cast(Vector3.forward);
        var swarm = Assert.Single(All<Swarm>());
        Vector3 start = swarm.transform.position;
        StandInEngine.Advance(1f);
        // It travels along the aim at 3.6 m/s.
        Assert.Equal(3.6f, swarm.transform.position.z - start.z, 1);
        StandInEngine.Advance(7f);

        Assert.Empty(All<Swarm>());
        // 7 s of pulses at .1 s: each deals 12 damage × 3 × .1 to the enemy in range, none to the one 60 m off.
        Assert.Equal(70, hits.Count);
        Assert.All(hits, h => Assert.Equal(12f * 3f * .1f, h, 3));
        Assert.Equal(far.maxHealth, far.healthComponent.health);
        // The ally (110 maximum) gets 110 × .04 × .1 health and 110 × .05 × .1 barrier a pulse.
        Assert.Equal(20f + 70 * 110f * .04f * .1f, ally.healthComponent.health, 2);
        Assert.Equal(70 * 110f * .05f * .1f, ally.healthComponent.barrier, 2);
    }

    [Fact]
    public void SwarmBuildsItsLookAndTheOrbitingDronesFlyOutAndHideForItsLifetime()
    {
        StartRun();
        var orbit = player.modelLocator.modelTransform.GetComponent<OrbitingDrones>();
        var drones = orbit.GetComponentsInChildren<Transform>(true).Where(t => t.name == "DoctrineWingDrone" && t.parent == orbit.transform).ToList();
        Assert.NotEmpty(drones);
        Cast(Vector3.forward);
        StandInEngine.Step();
        var swarm = Assert.Single(All<Swarm>());
        Assert.NotNull(swarm.GetComponent<SwarmVisual>());
        Assert.NotNull(swarm.GetComponent<NativeSwarmRange>());
        Assert.Single(All<SwarmLaunch>());
        Assert.All(drones, d => Assert.False(d.gameObject.activeSelf));
        StandInEngine.Advance(7.2f);
        Assert.Empty(All<Swarm>());
        Assert.All(drones, d => Assert.True(d.gameObject.activeSelf));
    }

    [Fact]
    public void SwarmBouncesOffAWall()
    {
        StartRun();
        StandInGame.AddBox(new Vector3(0, 1, 8), new Vector3(40, 4, .5f));
        Cast(new Vector3(1, 0, 1));
        var swarm = Assert.Single(All<Swarm>());
        StandInEngine.Advance(1f);
        // Reflected off the wall's face (normal -z): (1, 0, 1) turns into (1, 0, -1) and it moves back out.
        Assert.Equal(1, swarm.bounceCount);
        Assert.Equal(.7071f, swarm.direction.x, 3);
        Assert.Equal(-.7071f, swarm.direction.z, 3);
        Assert.True(swarm.transform.position.z < 7.75f - .65f - 2f);
    }

    [Theory]
    [InlineData(1f)]
    [InlineData(0f)]
    public void SwarmTravelsLevelWhenTheAimIsPitchedOrStraightUp(float forward)
    {
        StartRun();
        Cast(new Vector3(0, 1, forward));
        var swarm = Assert.Single(All<Swarm>());
        float height = swarm.transform.position.y;
        StandInEngine.Advance(1f);
        // A pitched aim keeps its heading alone; straight up has none, and the swarm goes world forward.
        Assert.Equal(0f, swarm.direction.y, 3);
        Assert.Equal(1f, swarm.direction.z, 3);
        Assert.Equal(height, swarm.transform.position.y, 3);
    }

    [Fact]
    public void SwarmSuppressesTheBossItHurtsAndTheBossBarShowsTheLoss()
    {
        StartRun();
        var boss = Enemy(new Vector3(0, 1, 24));
        var neutral = Enemy(new Vector3(2, 1, 24), TeamIndex.Neutral);
        StandInGame.MakeBoss(boss);
        StandInEngine.Step();
        Cast(Vector3.forward);
        StandInEngine.Advance(1f);
        // Pulses 3, 6 and 9 have suppressed by now.
        Assert.Equal(3, boss.GetBuffCount(Plugin.Suppressed));
        StandInEngine.Advance(7f);

        // 23 third pulses, held at ten stacks; a boss loses at most 20%: 737 × .8.
        Assert.Equal(10, boss.GetBuffCount(Plugin.Suppressed));
        Assert.Equal(737f * .8f, boss.maxHealth, 2);
        Assert.True(boss.healthComponent.health <= boss.maxHealth);
        Assert.Equal(0, neutral.GetBuffCount(Plugin.Suppressed));
        Assert.True(neutral.healthComponent.health < neutral.maxHealth);
        // The bar reads against the uncut maximum: health / (737 × .8) × .8.
        Assert.Equal(boss.healthComponent.health / 737f, boss.healthComponent.GetHealthBarValues().healthFraction, 3);
        // The boss bar's striped overlay covers the lost 20% at its right end.
        var marker = Assert.Single(All<BossSuppressionMarker>());
        Assert.Equal(.2f, marker.LostFraction, 3);
        var stripes = marker.GetComponentsInChildren<UnityEngine.UI.Image>(true).Single(i => i.name == "DoctrineSuppressedBossMaximum");
        Assert.True(stripes.gameObject.activeSelf);
        Assert.Equal(UnityEngine.UI.Image.Type.Tiled, stripes.type);
        Assert.Equal(.8f, stripes.rectTransform.anchorMin.x, 3);
    }

    [Theory]
    [InlineData("normal", 4, .2f)]
    [InlineData("normal", 12, .5f)]
    [InlineData("elite", 12, .3f)]
    [InlineData("champion", 12, .2f)]
    [InlineData("boss", 12, .2f)]
    public void SuppressionCutsMaximumHealthAndItsBarByTheClassCapPerTenStacks(string kind, int stacks, float cut)
    {
        StartRun();
        var enemy = Enemy(new Vector3(0, 1, 40));
        if (kind == "elite") enemy.isElite = true;
        if (kind == "champion") enemy.isChampion = true;
        if (kind == "boss") StandInGame.MakeBoss(enemy);
        for (int i = 0; i < stacks; i++) enemy.AddBuff(Plugin.Suppressed);
        StandInEngine.Step();
        Assert.Equal(737f * (1f - cut), enemy.maxHealth, 2);
        Assert.Equal(enemy.maxHealth, enemy.healthComponent.health, 2);
        // A full bar of the cut maximum shows the remaining share of the uncut one.
        Assert.Equal(1f - cut, enemy.healthComponent.GetHealthBarValues().healthFraction, 3);
    }
}
