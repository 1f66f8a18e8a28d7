// Playing together: the test plays the peers in turn (NetworkServer.active true on the server, false on a
// client); StandInGame.Deliver carries the states the local player's body sent to its copy on another peer.
using System.Linq;
using DoctrineMod;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

public class NetworkTests : World
{
    CharacterBody enemy, copy;

    // The player before a wall with an enemy behind it, and the player's body as another peer sees it: a
    // Doctrine body without authority, standing aside and aiming ahead, away from the enemy.
    void Setup()
    {
        StartRun();
        StandInGame.AddBox(new Vector3(0, 2, 10), new Vector3(12, 4, .5f));
        enemy = StandInGame.Spawn(Commando, TeamIndex.Monster, new Vector3(0, 1, 20));
        enemy.level = 20;
        copy = StandInGame.Spawn(Plugin.BodyPrefab, TeamIndex.Player, new Vector3(20, 1, 0), true);
        StandInEngine.Step();
        StandInGame.AimAt(enemy.corePosition);
    }

    // On the player's client: holds the secondary (when infusing) and fires the primary once.
    static void Shoot(bool infusing)
    {
        NetworkServer.active = false;
        Input.secondary = infusing;
        StandInEngine.Advance(.1f);
        Input.primary = true;
        StandInEngine.Advance(.05f);
        Input.primary = Input.secondary = false;
    }

    static void OnServerDeliverTo(CharacterBody copy)
    {
        NetworkServer.active = true;
        StandInGame.Deliver(copy);
        StandInEngine.Advance(.1f);
    }

    [Fact]
    public void TheServerShootsAlongTheSentRayWithTheSentInfusion()
    {
        Setup();
        float full = enemy.healthComponent.health;
        Shoot(true);
        Assert.Equal(full, enemy.healthComponent.health);
        OnServerDeliverTo(copy);
        Assert.Equal(full - 12f * 10f, enemy.healthComponent.health, 2);
        Assert.Equal(1, copy.skillLocator.secondary.stock);
        Assert.Equal(1, copy.GetBuffCount(Plugin.InfusionSpent));
    }

    // A claim counts only while the copy's secondary has stock; a shot sent uninfused stays so even where
    // the copy still shows the selection held.
    [Theory]
    [InlineData(true, 0, false)]
    [InlineData(false, 2, true)]
    public void TheServerRejectsAnInfusionWithoutStockOrClaim(bool infusing, int copyStock, bool copySelection)
    {
        Setup();
        float full = enemy.healthComponent.health;
        Shoot(infusing);
        copy.skillLocator.secondary.stock = copyStock;
        copy.GetComponent<DoctrineController>().SelectionHeld = copySelection;
        OnServerDeliverTo(copy);
        Assert.Equal(full, enemy.healthComponent.health);
        Assert.Equal(copyStock, copy.skillLocator.secondary.stock);
        Assert.Equal(0, copy.GetBuffCount(Plugin.InfusionSpent));
    }

    // Another player's body on this client: each replicated InfusionSpent stack costs one charge, once.
    [Fact]
    public void EachSpentStackDeductsOneChargeOnceOnAClient()
    {
        Setup();
        NetworkServer.active = false;
        copy.AddBuff(Plugin.InfusionSpent);
        StandInEngine.Advance(.5f);
        Assert.Equal(1, copy.skillLocator.secondary.stock);
        copy.AddBuff(Plugin.InfusionSpent);
        StandInEngine.Advance(.5f);
        Assert.Equal(0, copy.skillLocator.secondary.stock);
    }

    // The client's own infused shot already took its charge; the server's stack for it takes no second one.
    [Fact]
    public void TheStackForAPredictedShotDeductsNothingMore()
    {
        Setup();
        Shoot(true);
        Assert.Equal(1, player.skillLocator.secondary.stock);
        player.AddBuff(Plugin.InfusionSpent);
        StandInEngine.Advance(.5f);
        Assert.Equal(1, player.skillLocator.secondary.stock);
    }

    // 800 credit stacks are 8 s of recharge: a charge at once on the client's own body, none on another's.
    [Theory]
    [InlineData(true, 2)]
    [InlineData(false, 1)]
    public void TheClientsOwnRechargeFollowsTheCreditStacks(bool own, int stock)
    {
        Setup();
        var body = own ? player : copy;
        body.skillLocator.secondary.stock = 1;
        NetworkServer.active = false;
        body.SetBuffCount(Plugin.InfuseCredit.buffIndex, 800);
        StandInEngine.Step();
        Assert.Equal(stock, body.skillLocator.secondary.stock);
    }

    [Fact]
    public void OnAClientNothingIsDealtHealedOrSpawnedButBroadcastEffectsShow()
    {
        Setup();
        var ally = StandInGame.Spawn(Commando, TeamIndex.Player, new Vector3(0, 1, 5));
        StandInEngine.Step();
        ally.healthComponent.health -= 60f;
        float enemyHealth = enemy.healthComponent.health, allyHealth = ally.healthComponent.health;
        NetworkServer.active = false;
        Input.secondary = Input.primary = true;
        StandInEngine.Advance(.05f);
        Assert.Empty(Object.FindObjectsOfType<DoctrineCombatEffect>());
        Press(() => Input.special = true, 1f);
        // The server's swarm at the enemy and the ally's drone buff, as they reach this client.
        Object.Instantiate(Plugin.SwarmPrefab, enemy.corePosition, Quaternion.identity).SetActive(true);
        ally.AddTimedBuff(Plugin.Invigorated, 5f);
        StandInEngine.Advance(2f);
        Assert.Equal(enemyHealth, enemy.healthComponent.health);
        Assert.Equal(allyHealth, ally.healthComponent.health);
        Assert.Single(Object.FindObjectsOfType<Swarm>());

        // The server's infused shot and one of its impacts, as they reach this client.
        var shot = new EffectData { origin = player.corePosition, start = enemy.corePosition, genericBool = true };
        shot.SetNetworkedObjectReference(player.gameObject);
        EffectManager.SpawnEffect(Plugin.CombatEffect, shot, false);
        EffectManager.SpawnEffect(Plugin.CombatEffect, new EffectData { origin = enemy.corePosition, genericUInt = 1, genericBool = true }, false);
        StandInEngine.Step();
        Assert.Single(Object.FindObjectsOfType<ScepterTrail>());
        Assert.Single(Object.FindObjectsOfType<InfusedPiercingTrace>());
        Assert.Single(Object.FindObjectsOfType<PiercingImpact>());
    }
}
