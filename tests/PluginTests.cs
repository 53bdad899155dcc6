using System;
using System.IO;
using System.Linq;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using Xunit;

// Harmony's patches and the stand-ins' scene are global to the process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CompanyGhosts.Tests;

// Plugin is loaded once, as the loader does; each test starts in a hosted lobby landed at the Company.
public class PluginTests
{
    static readonly StringWriter Log = new();
    /// <summary>
    /// Settings and log as they stood right after load, before any test changed them.
    /// </summary>
    static readonly string Loaded;
    readonly NetworkManager network;
    StartOfRound round;
    PlayerControllerB me, other;

    static PluginTests()
    {
        Directory.CreateDirectory("BepInEx/config");
        // Return delay 75 lies above the allowed range, so it loads as 60, while opacity 40 is
        // kept.
        File.WriteAllText("BepInEx/config/CompanyGhosts.cfg", "[General]\nReturn delay = 75\nGhost opacity = 40\n");
        Console.SetOut(Log);
        Add<Plugin>();
        Loaded = $"{Plugin.ReturnDelay.Value} {Plugin.Opacity.Value} {Plugin.CountAsDead.Value} {Plugin.LeftBehind.Value} {Plugin.NoPenalties.Value} {Log}";
    }

    public PluginTests() => network = Start(true);

    /// <summary>
    /// Clearing first means the setting changes below happen with no NetworkManager present.
    /// </summary>
    NetworkManager Start(bool server)
    {
        Scene.Clear();
        Plugin.ReturnDelay.Value = 0;
        Plugin.CountAsDead.Value = Plugin.LeftBehind.Value = Plugin.NoPenalties.Value = true;
        var network = Add<NetworkManager>();
        (network.IsServer, network.IsListening) = (server, true);
        Add<HUDManager>();
        round = Add<StartOfRound>();
        // Three apart, beyond the 1.25 reach of the stub's shove check, so neither moves unless a
        // test moves it.
        round.allPlayerScripts = [me = Body<PlayerControllerB>(new(0, 0, 20)), other = Body<PlayerControllerB>(new(3, 0, 20))];
        (round.livingPlayers, round.inShipPhase, round.currentLevel) = (2, false, new SelectableLevel { sceneName = "CompanyBuilding" });
        me.ConnectClientToPlayerObject();
        // The stub's KillPlayer acts only for an owner, so this lets the other player die here
        // too.
        other.IsOwner = true;
        return network;
    }

    static T Add<T>() where T : Component, new() => new GameObject(typeof(T).Name).AddComponent<T>();

    /// <summary>
    /// Layer 3 matches the stub's playersMask of 1 &lt;&lt; 3, so player raycasts and overlaps find
    /// the body.
    /// </summary>
    static T Body<T>(Vector3 at) where T : Component, new()
    {
        var body = new GameObject(typeof(T).Name) { layer = 3 };
        body.AddComponent<Collider>().transform.position = at;
        return body.AddComponent<T>();
    }

    static Collider Touch(PlayerControllerB player) => player.GetComponent<Collider>();
    static void Maul(PlayerControllerB player) => Add<CompanyMonsterCollisionDetect>().OnTriggerEnter(Touch(player));

    void Haunt()
    {
        Maul(me);
        Scene.Run(0);
    }

    [Fact]
    public void LoadsClampedSettingsAndAppliesEveryPatch()
    {
        // Worked: 75 clamped to 60, opacity 40, the three flags at their default True, and an
        // empty log after the trailing space, so loading logged nothing.
        Assert.Equal("60 40 True True True ", Loaded);
        Assert.Equal(27, new Harmony("CompanyGhosts").GetPatchedMethods().Count());
    }

    [Fact]
    public void ListsOneHiddenLobbyKey()
    {
        Add<GameNetworkManager>();
        Add<GameNetworkManager>();
        Scene.Run(0);
        var key = Assert.Single(network.NetworkConfig.Prefabs);
        Assert.Equal(("CompanyGhosts", false, HideFlags.HideAndDontSave), (key.name, key.activeSelf, key.hideFlags));
        Assert.Equal(3619516422u, AccessTools.Field(typeof(NetworkObject), "GlobalObjectIdHash").GetValue(key.GetComponent<NetworkObject>()));
        // Inactive, the manager is no longer found by the stub's Singleton lookup, so the third
        // start must log the error.
        network.gameObject.SetActive(false);
        Add<GameNetworkManager>();
        Scene.Run(0);
        Assert.Contains("[Error  :CompanyGhosts] Couldn't require the mod", Log.ToString());
    }

    [Fact]
    public void HostSendsItsRulesToEachGuestAndGuestsPlayByThem()
    {
        network.ConnectedClientsIds.Add(5);
        network.CustomMessagingManager.Receive("CompanyGhosts.Rules", 5, []);
        Plugin.ReturnDelay.Value = 2;
        // One answer to the request and one resend after the delay changed, both only to client 5,
        // seven bytes each.
        Assert.Equal([[5], [5]], network.CustomMessagingManager.Sent.Select(m => m.To));
        Assert.Equal([0, 0, 0, 0, 1, 1, 1, 0, 0, 0, 64, 1, 1, 1], network.CustomMessagingManager.Sent.SelectMany(m => m.Bytes));

        var guest = Start(false).CustomMessagingManager;
        Assert.Equal(("CompanyGhosts.Rules", 0ul, 0), Assert.Single(guest.Sent.Select(m => (m.Name, Assert.Single(m.To), m.Bytes.Length))));
        guest.Receive("CompanyGhosts.Rules", 0, [0, 0, 160, 64, 0, 0, 1]);
        // The guest's own setting is overridden while the host's rules apply, so the delay stays
        // 5.
        Plugin.ReturnDelay.Value = 1;
        Assert.Equal((5f, false, false, true), (Rules.ReturnDelay, Rules.CountAsDead, Rules.LeftBehind, Rules.NoPenalties));
        // Once not listening, Rules falls back to the local settings: delay 2 and CountAsDead as
        // Start set it.
        NetworkManager.Singleton.IsListening = false;
        Plugin.ReturnDelay.Value = 2;
        Assert.Equal((2f, true), (Rules.ReturnDelay, Rules.CountAsDead));
    }

    [Fact]
    public void DeathAtTheCompanyRisesAfterTheDelayAndBeforeLandingStays()
    {
        Plugin.ReturnDelay.Value = 3;
        Maul(me);
        // 2.9 s of a 3 s delay leaves the player dead; the next 0.2 s brings the total to 3.1 s.
        Scene.Run(2.9f);
        Assert.True(me.isPlayerDead);
        Scene.Run(0.2f);
        Assert.Equal((false, true, Vector3.zero, 0.4f), (me.isPlayerDead, me.isInElevator, me.transform.position, me.thisPlayerModel.material.color.a));
        round.inShipPhase = true;
        Maul(other);
        Scene.Run(5);
        Assert.Equal((true, null), (other.isPlayerDead, other.GetComponent<Ghost>()));
    }

    [Fact]
    public void GhostCannotDieAndIsPutBackInTheShip()
    {
        Haunt();
        me.transform.position = new(0, 0, 20);
        me.DamagePlayer(500);
        Assert.Equal((false, Vector3.zero), (me.isPlayerDead, me.transform.position));
    }

    [Theory, InlineData(true), InlineData(false)]
    public void GhostsCountAsDeadOnlyWhenSetAndLeavingKeepsTheCountRight(bool countAsDead)
    {
        Plugin.CountAsDead.Value = countAsDead;
        Haunt();
        Maul(other);
        // With CountAsDead the ghost no longer counts, so the other's death empties the count and
        // the stub ends the day.
        Assert.Equal((countAsDead, countAsDead), (round.allPlayersDead, round.shipIsLeaving));
        AccessTools.Method(typeof(StartOfRound), "OnPlayerDC").Invoke(round, [0, 0ul]);
        Assert.Equal((0, null), (round.livingPlayers, me.GetComponent<Ghost>()));
    }

    [Fact]
    public void AbandonedGhostStaysWhereItWasLeftAndDiesOfItsFirstCause()
    {
        Haunt();
        me.transform.position = new(5, 0, 5);
        round.ShipLeave();
        // Falling out of bounds after the ship leaves must not pull the ghost aboard but leave it
        // where it was.
        me.transform.position = new(5, -50, 5);
        Add<OutOfBoundsTrigger>().OnTriggerEnter(Touch(me));
        Assert.Equal((new Vector3(5, 0, 5), false), (me.transform.position, me.isInElevator));
        Add<ElevatorAnimationEvents>().ElevatorFullyRunning();
        // The departure kills it with Mauling, its first cause, not Abandoned.
        Assert.Equal((true, CauseOfDeath.Mauling, 1), (me.isPlayerDead, me.causeOfDeath, round.livingPlayers));
    }

    [Fact]
    public void GhostNotLeftBehindLeavesAliveInTheShip()
    {
        Plugin.LeftBehind.Value = false;
        Haunt();
        (me.transform.position, me.isInElevator) = (new(5, 0, 5), false);
        round.ShipLeave();
        Add<ElevatorAnimationEvents>().ElevatorFullyRunning();
        Assert.Equal((false, true), (me.isPlayerDead, me.isInElevator));
    }

    [Fact]
    public void EnemiesTargetOnlyTheLiving()
    {
        Haunt();
        foreach (var enemy in new EnemyAI[] { Add<EnemyAI>(), Add<PumaAI>() })
            Assert.Equal((false, true), (enemy.PlayerIsTargetable(me), enemy.PlayerIsTargetable(other)));
    }

    [Fact]
    public void TurretsAndSpikeTrapsSeePastGhosts()
    {
        Haunt();
        var turret = Add<Turret>();
        (turret.transform.position, other.transform.position) = (new(0, 0, -5), new(0, 0, 5));
        Assert.Same(other, turret.CheckForPlayersInLineOfSight());
        (Add<SpikeRoofTrap>().transform.position, other.transform.position) = (new(0, 3, 0), new(0, -3, 0));
        Scene.Run(0);
        Assert.True(other.isPlayerDead);
    }

    [Fact]
    public void LandminesAndTheCompanyMonsterIgnoreGhosts()
    {
        Haunt();
        var mine = Add<Landmine>();
        other.transform.position = new(0, 0, 2);
        // Neither the ghost's step on with the other's step off, nor the reverse, may set the mine
        // off.
        mine.OnTriggerEnter(Touch(me));
        mine.OnTriggerExit(Touch(other));
        mine.OnTriggerEnter(Touch(other));
        mine.OnTriggerExit(Touch(me));
        me.transform.position = new(0, 0, 9);
        Maul(me);
        Assert.Equal((false, new Vector3(0, 0, 9)), (other.isPlayerDead, me.transform.position));
        // Only the other's own press and release blasts; at 2 from the mine it lies within the
        // radius of 5, while the ghost at 9 does not.
        mine.OnTriggerExit(Touch(other));
        Assert.True(other.isPlayerDead);
    }

    [Theory, InlineData(true), InlineData(false)]
    public void GhostsHurtNobody(bool ghost)
    {
        if (ghost) Haunt();
        (me.transform.position, other.transform.position) = (Vector3.zero, new(0, 0, 2));
        // Every deed is done by me as hitter, shooter, thrower, holder or driver; the thrown
        // grenade is held by the other and only thrown by me.
        var (enemy, gun, thrown, held, bumper) = (Body<EnemyAI>(new(0, 0, 3)), Add<ShotgunItem>(), Add<StunGrenadeItem>(), Add<StunGrenadeItem>(), Add<VehicleCollisionTrigger>());
        (gun.playerHeldBy, thrown.playerHeldBy, held.playerHeldBy, bumper.mainScript) = (me, other, me, Add<VehicleController>());
        bumper.mainScript.currentDriver = me;
        AccessTools.Field(typeof(StunGrenadeItem), "playerThrownBy").SetValue(thrown, me);
        // The shot centres 5 ahead at z = 5, reaching the other at 3 and the enemy at 2; the
        // blasts at the origin reach both within 5.
        foreach (var deed in new Action[] { () => ((IHittable)other).Hit(30, Vector3.zero, me), () => enemy.HitEnemyOnLocalClient(1, Vector3.zero, me),
            () => gun.ShootGun(Vector3.zero, new(0, 0, 1)), () => thrown.ExplodeStunGrenade(), () => held.ExplodeStunGrenade(), bumper.mainScript.DestroyCar,
            () => bumper.OnTriggerEnter(Touch(other)) })
        {
            (other.isPlayerDead, other.health, enemy.enemyHP) = (false, 100, 3);
            deed();
            Assert.Equal(ghost, !other.isPlayerDead && other.health == 100 && enemy.enemyHP == 3);
        }
    }

    [Theory, InlineData("CompanyBuilding", true, 1000), InlineData("Level1", true, 720), InlineData("CompanyBuilding", false, 720)]
    public void NoFineAtTheCompany(string level, bool noPenalties, int credits)
    {
        (Plugin.NoPenalties.Value, round.currentLevel.sceneName) = (noPenalties, level);
        // Worked: 200 × 2 − 120 × 1 = 280 off 1000 gives 720; at the Company with NoPenalties the
        // 1000 stays.
        HUDManager.Instance.ApplyPenalty(2, 1);
        Assert.Equal(credits, HUDManager.Instance.credits);
    }

    [Theory, InlineData(true), InlineData(false)]
    public void GhostsShoveNoOne(bool ghost)
    {
        if (ghost) Haunt();
        (me.transform.position, other.transform.position) = (Vector3.zero, new(0, 0, 1));
        Scene.Run(0.5f);
        Assert.Equal(ghost, me.transform.position.Equals(Vector3.zero) && other.transform.position.Equals(new Vector3(0, 0, 1)));
    }

    [Fact]
    public void NewSuitKeepsAGhostFaded()
    {
        Haunt();
        // The stub's suit swap gives a fresh material with alpha 1, so the fade must be reapplied.
        UnlockableSuit.SwitchSuitForPlayer(me, 1);
        Assert.Equal(0.4f, me.thisPlayerModel.material.color.a);
    }

    [Fact]
    public void DayEndLaysGhostsAndLiftsTheirGameOver()
    {
        Haunt();
        Maul(other);
        // A ghost is not dead, so the stub's own check would skip the revive trigger; the test
        // still expects it.
        round.ReviveDeadPlayers();
        Assert.Equal((1f, null, false), (me.thisPlayerModel.material.color.a, me.GetComponent<Ghost>(), round.spectatingGameOver));
        Assert.Equal(["allPlayersDead", "revive"], HUDManager.Instance.gameOverAnimator.triggers);
    }

    static int NothingToMatch() => 7;

    [Fact]
    public void TranspilerThatFindsNoMatchLeavesTheMethodAsItWas()
    {
        // Runs the plug-in's NoShoving transpiler on a method lacking what it looks for.
        new Harmony("Tests").Patch(AccessTools.Method(typeof(PluginTests), nameof(NothingToMatch)), transpiler: new HarmonyMethod(typeof(Plugin), "NoShoving"));
        Assert.Contains("Couldn't apply walking through ghosts, so it's off", Log.ToString());
        Assert.Equal(7, NothingToMatch());
    }
}
