// The passive Life Circuit: damage Doctrine deals and health its skills restore speed up the Infuse (secondary)
// and ultimate (special) recharges by InfuseSecondsPer100 (0.5 s) and UltimateSecondsPer100 (1 s), paid in hundredths.
using RoR2;
using UnityEngine;
using Xunit;

public class LifeCircuitTests : World
{
    GenericSkill Infuse => player.skillLocator.secondary;
    GenericSkill Ultimate => player.skillLocator.special;
    float spentAt;

    // Starts the run and spends one Infuse and one ultimate charge, so both recharge.
    void StartSpent()
    {
        StartRun();
        Infuse.DeductStock(1); Ultimate.DeductStock(1);
        spentAt = Time.fixedTime;
    }

    // Seconds of recharge a skill gained beyond the time that passed since its charge was spent.
    float Gained(GenericSkill skill) => skill.GetFinalRechargeInterval() - skill.cooldownRemaining - (Time.fixedTime - spentAt);

    void Hit(CharacterBody victim, float damage, bool godMode = false)
    {
        victim.healthComponent.godMode = godMode;
        victim.healthComponent.TakeDamage(new DamageInfo { attacker = player.gameObject, damage = damage });
        StandInEngine.Step();
    }

    [Fact]
    public void DamageDealtSpeedsUpBothRecharges()
    {
        StartSpent();
        RunTests.Target(TeamIndex.Monster, 0, 20);
        RunTests.Fire();
        // 45.6 damage: 0.228 s and 0.456 s, paid in whole hundredths.
        Assert.Equal(.22f, Gained(Infuse), 3);
        Assert.Equal(.45f, Gained(Ultimate), 3);
    }

    // The enemy has 110 health and 40 barrier; credit stops at those 150. Friendly fire, self-damage and rejected hits count nothing.
    [Theory]
    [InlineData("enemy", 100f, .5f)]
    [InlineData("enemy", 500f, .75f)]
    [InlineData("ally", 100f, 0f)]
    [InlineData("self", 100f, 0f)]
    [InlineData("god", 100f, 0f)]
    public void OnlyRealDamageToAnotherTeamCountsUpToTheVictimsHealth(string victim, float damage, float infuse)
    {
        StartSpent();
        var enemy = Spawn(TeamIndex.Monster, new Vector3(0, 1, 20));
        enemy.healthComponent.AddBarrier(40f);
        Hit(victim == "ally" ? Spawn(TeamIndex.Player, new Vector3(4, 1, 0)) : victim == "self" ? player : enemy, damage, victim == "god");
        Assert.Equal(infuse, Gained(Infuse), 3);
        Assert.Equal(infuse * 2f, Gained(Ultimate), 3);
    }

    [Fact]
    public void HundredthsLeftOverAreCarriedToTheNextPayment()
    {
        StartSpent();
        var enemy = Spawn(TeamIndex.Monster, new Vector3(0, 1, 20));
        // 1.4 damage is 0.007 s of Infuse and 0.014 s of ultimate; three of them pay 0.02 s and 0.04 s.
        for (int i = 0; i < 3; i++) Hit(enemy, 1.4f);
        Assert.Equal(.02f, Gained(Infuse), 3);
        Assert.Equal(.04f, Gained(Ultimate), 3);
    }

    [Fact]
    public void NothingIsBankedAtFullStock()
    {
        StartRun();
        Hit(Spawn(TeamIndex.Monster, new Vector3(0, 1, 20)), 100f);
        StandInEngine.Advance(.1f);
        Infuse.DeductStock(1); Ultimate.DeductStock(1);
        spentAt = Time.fixedTime;
        StandInEngine.Advance(.5f);
        Assert.Equal(0f, Gained(Infuse), 3);
        Assert.Equal(0f, Gained(Ultimate), 3);
    }

    // The ally (level 100, 3377 health) is missing some health; only what is restored counts: the Scepter heals 24,
    // the drones 84.4 every 0.5 s (5% of its health per second).
    [Theory]
    [InlineData(false, 60f, .12f)]
    [InlineData(false, 10f, .05f)]
    [InlineData(true, 50f, .25f)]
    public void HealthRestoredToAnAllyCounts(bool drones, float missing, float infuse)
    {
        StartSpent();
        var ally = RunTests.Target(TeamIndex.Player, 0, 20);
        ally.level = 100; ally.RecalculateStats(); ally.healthComponent.health = ally.maxHealth - missing;
        if (drones)
        {
            StandInGame.AimAt(ally.corePosition);
            Press(() => Input.equipment = true, 1f);
        }
        else RunTests.Fire();
        Assert.Equal(infuse, Gained(Infuse), 3);
        Assert.Equal(infuse * 2f, Gained(Ultimate), 3);
    }

    // An infused shot pierces three enemies (120 damage on 110 health each, 330 in all): one payment, capped at
    // 1 s of Infuse and 2 s of ultimate instead of 1.65 s and 3.3 s.
    [Fact]
    public void OneShotPaysOnceUpToItsCaps()
    {
        StartSpent();
        for (int z = 10; z <= 30; z += 10) RunTests.Target(TeamIndex.Monster, 0, z);
        StandInGame.AimAt(new Vector3(0, 1.5f, 20));
        Input.secondary = true;
        StandInEngine.Advance(.1f);
        Input.primary = true;
        StandInEngine.Advance(.1f);
        Input.primary = Input.secondary = false;
        StandInEngine.Advance(.1f);
        Assert.Equal(0, Infuse.stock);
        Assert.Equal(1f, Gained(Infuse), 3);
        Assert.Equal(2f, Gained(Ultimate), 3);
    }
}
