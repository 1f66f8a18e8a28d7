using RoR2;
using UnityEngine;
using Xunit;

public class SmokeTests : World
{
    [Fact]
    public void PrimaryHitsTheEnemyAhead()
    {
        StartRun();
        var enemy = Spawn(TeamIndex.Monster, new Vector3(0, 1, 20));
        float before = enemy.healthComponent.health;
        StandInGame.AimAt(enemy.corePosition);
        Press(() => Input.primary = true);
        Assert.Equal(before - 12f * 3.8f, enemy.healthComponent.health, 2);
    }
}
