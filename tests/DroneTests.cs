// The drone equipment: deploying, the Invigorated buff, the locked slot 0 and the target hints.
using System.Linq;
using DoctrineMod;
using RoR2;
using UnityEngine;
using Xunit;

public class DroneTests : World
{
    /// <summary>
    /// The errors are joined before base.Dispose so the world is torn down even when the assertion
    /// that follows fails; an engine error logged anywhere in the test then fails it.
    /// </summary>
    public override void Dispose() { var e = string.Join("\n", StandInEngine.Errors); base.Dispose(); Assert.Equal("", e); }

    static bool Invigorated(CharacterBody body) => body.HasBuff(Plugin.Invigorated);
    EquipmentIndex Slot(Inventory inventory, uint slot) => inventory.GetEquipment(slot).equipmentIndex;
    static EquipmentIndex Drones => Plugin.DroneEquipment.equipmentIndex;
    /// <summary>
    /// Any equipment index other than the drones; tests write it into a slot and read the slot back
    /// to see whether the write took.
    /// </summary>
    const EquipmentIndex Other = (EquipmentIndex)7;

    [Fact]
    public void DeployOnTheAimedAllyInvigoratesItForDroneDurationAndRechargesIn8s()
    {
        StartRun();
        var ally = Spawn(TeamIndex.Player, new Vector3(4, 1, 10), true);
        StandInGame.AimAt(ally.corePosition);
        Press(() => Input.equipment = true, 0f);
        Assert.True(Invigorated(ally));
        Assert.False(Invigorated(player));
        // One deployment object exists, and its target is the aimed ally.
        Assert.Same(ally, Assert.Single(Object.FindObjectsOfType<DroneDeployment>()).target);
        Assert.Equal(0, player.equipmentSlot.stock);
        // Advancing 7.9 s and then 0.2 s more brackets 8 s from both sides: buff on and stock 0 at
        // 7.9 s, buff off and stock 1 at 8.1 s.
        StandInEngine.Advance(7.9f);
        Assert.True(Invigorated(ally));
        Assert.Equal(0, player.equipmentSlot.stock);
        StandInEngine.Advance(.2f);
        Assert.False(Invigorated(ally));
        Assert.Equal(1, player.equipmentSlot.stock);
    }

    // No ally aimed at (or one past 55 m): the owner, 12 s. Infused: every living allied player and the owner, 10 s.
    [Theory]
    [InlineData("nobody", 12f)]
    [InlineData("far", 12f)]
    [InlineData("infused", 10f)]
    public void DeployReachesItsTargetsAndSetsTheRecharge(string aim, float recharge)
    {
        StartRun();
        var near = Spawn(TeamIndex.Player, new Vector3(4, 1, 10), true);
        var far = Spawn(TeamIndex.Player, new Vector3(0, 1, 60), true);
        // The third ally is killed below so the test can show that a dead player is not
        // invigorated, even when Infuse reaches every player.
        var dead = Spawn(TeamIndex.Player, new Vector3(-4, 1, 10), true);
        var minion = Spawn(TeamIndex.Player, new Vector3(-8, 1, 10));
        dead.healthComponent.TakeDamage(new DamageInfo { damage = 1000f });
        // For "far" the aim rests on the ally 60 m off, past the 55 m reach; otherwise it points
        // at empty air 30 m up, so no ally is aimed at.
        StandInGame.AimAt(aim == "far" ? far.corePosition : new Vector3(0, 30, 10));
        bool infused = aim == "infused";
        Press(() => { Input.equipment = true; Input.secondary = infused; }, 0f);
        // The owner is always invigorated, near and far only when infused, and never the dead
        // player or the minion that was spawned without the last argument.
        Assert.Equal(new[] { true, infused, infused, false, false }, new[] { player, near, far, dead, minion }.Select(Invigorated));
        // There is one deployment per invigorated body: owner, near and far when infused make 3,
        // and the owner alone makes 1.
        Assert.Equal(infused ? 3 : 1, Object.FindObjectsOfType<DroneDeployment>().Length);
        // Infuse starts with 2 charges, and only the infused deploy spends one.
        Assert.Equal(infused ? 1 : 2, player.skillLocator.secondary.stock);
        // The recharge has only just started, so the timer sits within 0.1 s below its full value.
        Assert.InRange(player.equipmentSlot.cooldownTimer, recharge - .1f, recharge);
    }

    // The second deploy's 9 s replace what is left of the first one's 20 s (11.9 s).
    [Fact]
    public void ASecondDeployResetsTheBuffInsteadOfStacking()
    {
        Plugin.DroneDuration.Value = 20f;
        StartRun();
        var ally = Spawn(TeamIndex.Player, new Vector3(4, 1, 10), true);
        StandInGame.AimAt(ally.corePosition);
        // 8.1 s is just past the 8 s recharge, so the second press finds a charge while 11.9 s of
        // the first buff remain.
        Press(() => Input.equipment = true, 8.1f);
        Plugin.DroneDuration.Value = 9f;
        Press(() => Input.equipment = true, 8.8f);
        // Even at 8.8 s into the new buff there is one stack, not two.
        Assert.Equal(1, ally.GetBuffCount(Plugin.Invigorated));
        StandInEngine.Advance(.2f);
        // At 9 s the buff is gone, although the first deploy alone would still have 2.9 s left.
        Assert.False(Invigorated(ally));
    }

    // Attack speed 1 + base 1 × bonus 1; heals 110 × 0.05 × 0.5 = 2.75 every 0.5 s.
    [Fact]
    public void InvigoratedRaisesAttackSpeedAndHealsEveryHalfSecond()
    {
        StartRun();
        var ally = Spawn(TeamIndex.Player, new Vector3(4, 1, 10), true);
        // 110 health minus 60 leaves 50, so the heals have room to show.
        ally.healthComponent.TakeDamage(new DamageInfo { damage = 60f });
        StandInGame.AimAt(ally.corePosition);
        Press(() => Input.equipment = true, 2f);
        // Attack speed doubles while invigorated.
        Assert.Equal(2f, ally.attackSpeed);
        // Over 2 s at one heal per 0.5 s, 4 ticks of 2.75 bring 50 up to 61.
        Assert.Equal(50f + 4 * 2.75f, ally.healthComponent.health, 3);
        StandInEngine.Advance(6.5f);
        // 2 s plus 6.5 s is past the 8 s buff, so attack speed is back to 1.
        Assert.Equal(1f, ally.attackSpeed);
    }

    [Fact]
    public void ADeadOwnerFailsToActivate()
    {
        StartRun();
        player.healthComponent.TakeDamage(new DamageInfo { damage = 1000f });
        // Activation fails on a dead owner, and the stock and buff stay as they were.
        Assert.False(player.equipmentSlot.ExecuteIfReady());
        Assert.Equal(1, player.equipmentSlot.stock);
        Assert.False(Invigorated(player));
    }

    // Slot 0 of Doctrine's inventory keeps the drones, also while the master has no body; other slots and characters change.
    [Theory]
    [InlineData(true, 0u, false, false)]
    [InlineData(true, 0u, true, false)]
    [InlineData(true, 1u, false, true)]
    [InlineData(false, 0u, false, true)]
    public void OnlyDoctrinesSlotZeroIsLocked(bool doctrine, uint slot, bool bodyless, bool changed)
    {
        StartRun();
        var inventory = (doctrine ? player : Spawn(TeamIndex.Player, new Vector3(4, 1, 0), true)).inventory;
        // Destroying the player's body leaves the inventory captured above; the Step lets the
        // destroy take effect before the write.
        if (bodyless) { Object.Destroy(player.gameObject); StandInEngine.Step(); }
        var location = new EquipmentLocation { slot = slot };
        // The write goes through the ordinary SetEquipmentIndex path, so the lock has to refuse it
        // there.
        inventory.SetEquipmentIndex(Other, ref location);
        Assert.Equal(changed ? Other : Drones, Slot(inventory, slot));
        // Whatever the row, Doctrine's slot 0 still holds the drones afterwards.
        if (doctrine) Assert.Equal(Drones, Slot(inventory, 0));
    }

    // A pickup that would go into Doctrine's slot 0 stays in the world; with a free slot 1 or for another body it is taken.
    [Theory]
    [InlineData(true, false, -1)]
    [InlineData(true, true, 1)]
    [InlineData(false, false, 0)]
    public void PickupsDoNotReplaceTheDrones(bool doctrine, bool freeSlot, int taken)
    {
        StartRun();
        var body = doctrine ? player : Spawn(TeamIndex.Player, new Vector3(4, 1, 0), true);
        var free = new EquipmentLocation { slot = 1 };
        // Setting slot 1 to None gives Doctrine a free second slot to receive the pickup.
        if (freeSlot) body.inventory.SetEquipmentIndex(EquipmentIndex.None, ref free);
        var pickup = new GameObject("Pickup").AddComponent<GenericPickupController>();
        pickup.equipmentIndex = Other;
        // taken is the slot the pickup should land in, and -1 means it is refused; a grant and the
        // notification both happen only when it is taken.
        Assert.Equal(taken >= 0, pickup.AttemptGrant(body));
        Assert.Equal(taken >= 0, pickup.notified);
        StandInEngine.Step();
        // A taken pickup is destroyed after the Step and so converts to false; a refused one is
        // still alive.
        Assert.Equal(taken < 0, (bool)pickup);
        if (taken >= 0) Assert.Equal(Other, Slot(body.inventory, (uint)taken));
        else Assert.Equal(Time.time, pickup.waitStartTime, 1);
        if (doctrine) Assert.Equal(Drones, Slot(body.inventory, 0));
    }

    // While charged the aimed ally is marked; with Infuse held every allied player (not other allies); none once used.
    [Fact]
    public void HintsMarkTheAimedAllyOrEveryAlliedPlayerWhileCharged()
    {
        StartRun();
        var aimed = Spawn(TeamIndex.Player, new Vector3(4, 1, 10), true);
        var other = Spawn(TeamIndex.Player, new Vector3(-4, 1, 10), true);
        var minion = Spawn(TeamIndex.Player, new Vector3(-8, 1, 10));
        // The body's single sprite colour, or the default colour when it has no mark.
        Color Mark(CharacterBody body) => body.GetComponentsInChildren<SpriteRenderer>().Select(r => r.color).SingleOrDefault();
        StandInGame.AimAt(aimed.corePosition);
        // One Step lets the hints update for the new aim.
        StandInEngine.Step();
        // Only the aimed ally gets the warm mark; the other ally and the minion get none.
        Assert.Equal(new[] { new Color(1f, .8f, .3f, 1f), default, default }, new[] { aimed, other, minion }.Select(Mark));
        Input.secondary = true;
        StandInEngine.Advance(.1f);
        // With Infuse held, both allied players get a mark whose red is 1, and the minion stays
        // unmarked.
        Assert.Equal(new[] { 1f, 1f, 0f }, new[] { aimed, other, minion }.Select(b => Mark(b).r));
        // The other player's mark has green 0.15, so it differs from the aimed ally's 0.8.
        Assert.Equal(.15f, Mark(other).g, 3);
        Press(() => Input.equipment = true, .1f);
        // After the drones are used, no body carries a mark; new Color[3] is three default
        // colours.
        Assert.Equal(new Color[3], new[] { aimed, other, minion }.Select(Mark));
    }
}
