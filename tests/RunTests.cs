// A run with Doctrine: what its body starts with, the Infuse HUD, and the primary Scepter shot.
using System.Collections.Generic;
using System.Linq;
using DoctrineMod;
using RoR2;
using UnityEngine;
using Xunit;

public class RunTests : World
{
    const float Shot = 12f * 3.8f; // level 1 damage × ScepterDamageCoefficient

    // A level 1 Commando (110 health) whose centre is level with the player's aim origin (0, 1.5, 0).
    internal static CharacterBody Target(TeamIndex team, float x, float z) => Spawn(team, new Vector3(x, 1.5f, z));

    // Aims straight ahead at the given distance and fires one shot.
    internal static void Fire(float z = 20f)
    {
        StandInGame.AimAt(new Vector3(0, 1.5f, z));
        Input.primary = true;
        StandInEngine.Advance(.05f);
        Input.primary = false;
    }

    [Fact]
    public void DoctrineStartsWithItsPartsAndEveryBodyWithTheDroneVisual()
    {
        StartRun();
        var enemy = Spawn(TeamIndex.Monster, new Vector3(0, 1, 20));
        Assert.NotNull(player.GetComponent<DoctrineController>());
        Assert.NotNull(player.GetComponent<DroneTargetHints>());
        Assert.NotNull(player.GetComponent<DroneVisual>());
        Assert.Equal(Plugin.DroneEquipment.equipmentIndex, player.inventory.GetEquipment(0).equipmentIndex);
        Assert.NotNull(enemy.GetComponent<DroneVisual>());
        Assert.Null(enemy.GetComponent<DoctrineController>());
        Assert.Equal(EquipmentIndex.None, enemy.inventory.GetEquipment(0).equipmentIndex);
        Assert.Empty(StandInEngine.Errors);
    }

    static string[] Texts() => StandInEngine.Drawn.Where(d => d.text != null).Select(d => d.text).ToArray();
    static int PinkPips() => StandInEngine.Drawn.Count(d => d.rect.width == 19 && d.rect.height == 7 && d.color.g == .08f);

    [Fact]
    public void HudShowsChargesBelowTheCrosshairAndTheRechargeWhenOneIsMissing()
    {
        StartRun();
        // Two 19 px pips 6 px apart, 58 px below the centre; the count 9 px under them.
        Assert.Contains(StandInEngine.Drawn, d => d.text == "2 / 2" && d.rect.Equals(new Rect(938, 607, 44, 15)));
        Assert.Equal(new[] { "2 / 2" }, Texts());
        Assert.Equal(2, PinkPips());
        player.skillLocator.secondary.DeductStock(1);
        StandInEngine.Advance(2f);
        Assert.Equal(new[] { "1 / 2", "6.0s" }, Texts());
        Assert.Equal(1, PinkPips());
        // The recharge bar is a quarter full after 2 of 8 seconds.
        Assert.Contains(StandInEngine.Drawn, d => d.rect.x == 920 && d.rect.y == 625 && Mathf.Abs(d.rect.width - 20) < .01f);
        player.healthComponent.TakeDamage(new DamageInfo { damage = 1000f });
        StandInEngine.Step();
        Assert.Empty(StandInEngine.Drawn);
    }

    public class HiddenHud : World
    {
        public HiddenHud() : base(settings: "[Controls]\nShowInfuseHUD = false\n") { }

        [Fact]
        public void ShowInfuseHudFalseHidesIt()
        {
            StartRun();
            StandInEngine.Advance(.5f);
            Assert.Empty(StandInEngine.Drawn);
        }
    }

    [Fact]
    public void ScepterShotHitsTheEnemyWithTrailFlashAndHitMarker()
    {
        StartRun();
        var enemy = Target(TeamIndex.Monster, 0, 20);
        Fire();
        Assert.Equal(110f - Shot, enemy.healthComponent.health, 3);
        // The trail runs from the scepter's tip (at the hand) to 2000 m ahead, with a small flash at the tip.
        var trail = Object.FindObjectsOfType<ScepterTrail>().Single();
        Assert.True(Vector3.Distance(trail.from, player.corePosition) < 1f);
        Assert.Equal(2000f, trail.to.z, 0);
        Assert.Contains(Object.FindObjectsOfType<EnergyBurst>(), b => b.transform.position.Equals(trail.from) && b.radius == .12f);
        // The white hit marker's left arm, 10 px left of the centre.
        Assert.Contains(StandInEngine.Drawn, d => d.rect.Equals(new Rect(945, 539, 5, 2)) && d.color.r == 1f && d.color.b == 1f);
        Assert.Empty(StandInEngine.Errors);
    }

    [Fact]
    public void ScepterShotHealsTheAllyByDamageTimesHealCoefficientWithAGoldMarker()
    {
        StartRun();
        var ally = Target(TeamIndex.Player, 0, 20);
        ally.healthComponent.TakeDamage(new DamageInfo { damage = 60f });
        Fire();
        Assert.Equal(50f + 12f * 2f, ally.healthComponent.health, 3);
        Assert.Contains(StandInEngine.Drawn, d => d.rect.Equals(new Rect(945, 539, 5, 2)) && d.color.r == 1f && d.color.g == .7f && d.color.b == .13f);
    }

    // Full damage to FalloffStart (40 m), then linear down to MinimumDamageMultiplier (0.5) at FalloffEnd (100 m) and beyond.
    [Theory]
    [InlineData(10f, 1f)]
    [InlineData(40f, 1f)]
    [InlineData(70f, .75f)]
    [InlineData(100f, .5f)]
    [InlineData(150f, .5f)]
    public void DamageFallsOffWithDistance(float distance, float multiplier)
    {
        StartRun();
        var enemy = Target(TeamIndex.Monster, 0, distance);
        Fire(distance);
        Assert.Equal(110f - Shot * multiplier, enemy.healthComponent.health, 3);
    }

    public class FalloffStartBeyondEnd : World
    {
        public FalloffStartBeyondEnd() : base(settings: "[Balance]\nFalloffStart = 80\nFalloffEnd = 30\n") { }

        // The end is held 1 m past the start: full damage to 80 m, 0.5 from 81 m.
        [Theory]
        [InlineData(60f, 1f)]
        [InlineData(80.5f, .75f)]
        [InlineData(100f, .5f)]
        public void FalloffEndsOneMetrePastItsStart(float distance, float multiplier)
        {
            StartRun();
            var enemy = Target(TeamIndex.Monster, 0, distance);
            Fire(distance);
            Assert.Equal(110f - Shot * multiplier, enemy.healthComponent.health, 3);
        }
    }

    // Only the first body along the aim is hit, and a wall in front stops the shot (the trail ends at it).
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void ShotStopsAtTheFirstEnemyOrAWall(bool wall)
    {
        StartRun();
        var first = wall ? null : Target(TeamIndex.Monster, 0, 10);
        if (wall) StandInGame.AddBox(new Vector3(0, 2, 10), new Vector3(4, 4, .5f));
        var second = Target(TeamIndex.Monster, 0, 20);
        Fire();
        Assert.Equal(110f, second.healthComponent.health);
        if (first) Assert.Equal(110f - Shot, first.healthComponent.health, 3);
        else Assert.Equal(9.75f, Object.FindObjectsOfType<ScepterTrail>().Single().to.z, 3);
    }

    // Beside the aim an enemy is hit within PrimaryHitRadius + its radius (1.5 + 0.5 m),
    // an ally is healed within PrimaryHealingRadius + its radius (2 + 0.5 m).
    [Theory]
    [InlineData(TeamIndex.Monster, 1.9f, -Shot)]
    [InlineData(TeamIndex.Monster, 2.1f, 0f)]
    [InlineData(TeamIndex.Player, 2.4f, 24f)]
    [InlineData(TeamIndex.Player, 2.6f, 0f)]
    public void ShotReachesBesideTheAimOnlyWithinItsRadius(TeamIndex team, float offset, float change)
    {
        StartRun();
        var body = Target(team, offset, 20);
        body.healthComponent.TakeDamage(new DamageInfo { damage = 60f });
        Fire();
        Assert.Equal(50f + change, body.healthComponent.health, 3);
    }

    // Held primary fires every ShotDuration: 0.8 s / attack speed (ShotInterval), above the soft cap of
    // 2 / 0.8 = 2.5 shots a second easing toward 8: attack speed 8 gives 2.5 + 5.5 (1 - e^(-7.5 / 5.5)) = 6.59 a second.
    [Theory]
    [InlineData(1f, .8f)]
    [InlineData(8f, .1517f)]
    public void HeldPrimaryFiresAtTheShotCadence(float attackSpeed, float period)
    {
        StartRun();
        player.baseAttackSpeed = attackSpeed;
        player.RecalculateStats();
        var enemy = Target(TeamIndex.Monster, 0, 20);
        enemy.level = 100; enemy.RecalculateStats(); enemy.healthComponent.health = enemy.maxHealth;
        var shots = new List<float>();
        GlobalEventManager.onServerDamageDealt += report => shots.Add(Time.time);
        StandInGame.AimAt(enemy.corePosition);
        Input.primary = true;
        StandInEngine.Advance(2f);
        // Shots start on 0.02 s physics steps, so each one waits for the first step at or after its time.
        Assert.All(shots.Zip(shots.Skip(1), (a, b) => b - a), gap => Assert.InRange(gap, period, period + .021f));
        Assert.True(shots.Count >= 3);
    }
}
