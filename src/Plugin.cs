/*
 * Makes players who die at the Company come back as ghosts that creatures, turrets, spike traps,
 * landmines, the Company monster and shoving players ignore, and that cannot hurt or kill anyone
 * while firing a shotgun, setting off a stun grenade or driving. Awake binds the config, loads it
 * into Rules and applies every Harmony patch; the patches then read the settings from Rules. When
 * a client connects, a guest asks the host for its rules and overwrites its own Rules with the
 * reply, and the host pushes its rules again whenever its config changes. GhostsDoing is a static
 * flag that is raised only while a ghost's shotgun, grenade or car method runs, and that blocks
 * damage and kills for that time.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using Unity.Netcode;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace CompanyGhosts;

[BepInPlugin("CompanyGhosts", "CompanyGhosts", "1.0.0")]
[HarmonyPatch]
public class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// Set in Awake before any patch runs, so patches that log (SeePast, NoShoving, RequireInLobby)
    /// can use it.
    /// </summary>
    internal static ManualLogSource Log;
    /// <summary>
    /// These config entries are read only by Rules.UseOwn; the patches read the copies held in
    /// Rules, which on a guest are the host's values.
    /// </summary>
    internal static ConfigEntry<float> ReturnDelay;
    internal static ConfigEntry<bool> CountAsDead;
    internal static ConfigEntry<bool> LeftBehind;
    internal static ConfigEntry<bool> NoPenalties;
    internal static ConfigEntry<int> Opacity;

    /// <summary>
    /// Built once and kept across later GameNetworkManager.Start calls, so every call registers the
    /// same object.
    /// </summary>
    static GameObject _lobbyKey;

    void Awake()
    {
        Log = Logger;

        // Values outside 0–60 seconds are clamped by the acceptable range.
        ReturnDelay = Config.Bind("General", "Return delay", 3f,
            new ConfigDescription("Seconds between dying at the Company and coming back on the ship as a ghost.",
                new AcceptableValueRange<float>(0, 60)));
        Opacity = Config.Bind("General", "Ghost opacity", 60,
            new ConfigDescription("How visible ghosts are, from 0 (invisible) to 100 (as solid as the living).", new AcceptableValueRange<int>(0, 100)));
        CountAsDead = Config.Bind("General", "Ghosts count as dead", true,
            "Ghosts still count as dead, so they count towards the death penalty and the ship leaves if everyone still alive dies.");
        LeftBehind = Config.Bind("General", "Ghosts are left behind", true,
            "When the ship takes off, the ship and everything on it turns intangible to ghosts, so they stay at the Company and are lost. Off: ghosts always leave with the ship.");
        NoPenalties = Config.Bind("General", "No penalties at the Company", true,
            "Nobody is fined for dying or being lost at the Company, ghost or not.");

        // Rules must be filled before the patches go live, because patched code reads Rules
        // straight away.
        Rules.UseOwn();
        // Any config change goes through Rules.Changed, which a guest in a lobby ignores and a
        // host also sends to its guests.
        Config.SettingChanged += (_, _) => Rules.Changed();
        new Harmony("CompanyGhosts").PatchAll();
    }

    /// <summary>
    /// Runs after the local player object is connected, which is when the rules are exchanged.
    /// </summary>
    [HarmonyPostfix, HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.ConnectClientToPlayerObject))]
    static void InLobby() => Rules.Connected();

    /// <summary>
    /// Registers a hidden network prefab under a fixed id so that joining a lobby needs the mod; if
    /// this throws, the error is logged and players without the mod can still join.
    /// </summary>
    [HarmonyPostfix, HarmonyPatch(typeof(GameNetworkManager), "Start")]
    static void RequireInLobby()
    {
        try
        {
            if (_lobbyKey == null)
            {
                // HideAndDontSave keeps the object out of scenes and saves, and deactivating it
                // keeps it from ever acting as a live object.
                var key = new GameObject("CompanyGhosts") { hideFlags = HideFlags.HideAndDontSave };
                key.SetActive(false);
                using (var md5 = System.Security.Cryptography.MD5.Create())
                {
                    // The first four bytes of an MD5 hash of a fixed string give the same id on
                    // every machine, so host and guests register the same hash; it is set by
                    // reflection because the field isn't public.
                    var id = BitConverter.ToUInt32(md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes("CompanyGhosts")), 0);
                    AccessTools.Field(typeof(NetworkObject), "GlobalObjectIdHash").SetValue(key.AddComponent<NetworkObject>(), id);
                }
                _lobbyKey = key;
            }
            // The check stops a second registration when Start runs again.
            if (!NetworkManager.Singleton.NetworkConfig.Prefabs.Contains(_lobbyKey))
                NetworkManager.Singleton.AddNetworkPrefab(_lobbyKey);
        }
        catch (Exception e) { Log.LogError($"Couldn't require the mod in lobbies, so players without it can join: {e}"); }
    }

    /// <summary>
    /// Runs on every client after the kill RPC, and gives a dead player at the Company one Ghost
    /// component; a player who already has one isn't given another.
    /// </summary>
    [HarmonyPostfix, HarmonyPatch(typeof(PlayerControllerB), "KillPlayerClientRpc")]
    static void OnDeath(int playerId)
    {
        var player = StartOfRound.Instance.allPlayerScripts[playerId];
        if (player.isPlayerDead && Ghost.AtTheCompany() && !player.TryGetComponent<Ghost>(out _))
            player.gameObject.AddComponent<Ghost>();
    }

    /// <summary>
    /// Where Ghost.Protects holds for the player, the game is told this player may not die.
    /// </summary>
    [HarmonyPostfix, HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.AllowPlayerDeath))]
    static void Invulnerable(PlayerControllerB __instance, ref bool __result)
    {
        if (Ghost.Protects(__instance)) __result = false;
    }

    /// <summary>
    /// Only the owning client moves its player: when the player is protected, falling is reset and
    /// the player is put back into the ship instead of staying where the kill was refused.
    /// </summary>
    [HarmonyPostfix, HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.KillPlayer))]
    static void Unkillable(PlayerControllerB __instance)
    {
        if (!__instance.IsOwner || !Ghost.Protects(__instance)) return;
        __instance.ResetFallGravity();
        StartOfRound.Instance.ForcePlayerIntoShip();
    }

    [HarmonyPostfix, HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.ShipLeave))]
    static void TakingOff(StartOfRound __instance)
    {
        // With ghosts not left behind there is nothing to mark, and all risen ghosts leave with
        // the ship.
        if (!Rules.LeftBehind) return;
        foreach (var player in __instance.allPlayerScripts)
            if (player.TryGetComponent<Ghost>(out var ghost) && ghost.Risen) ghost.Abandon();
    }

    /// <summary>
    /// Once the ship is fully in the air, a risen local ghost that was abandoned is killed for real
    /// with its recorded cause of death, and one that wasn't is pulled into the ship if it is
    /// outside.
    /// </summary>
    [HarmonyPrefix, HarmonyPatch(typeof(ElevatorAnimationEvents), nameof(ElevatorAnimationEvents.ElevatorFullyRunning))]
    static void TakenOff()
    {
        var player = StartOfRound.Instance.localPlayerController;
        if (player == null || player.isPlayerDead || !player.TryGetComponent<Ghost>(out var ghost) || !ghost.Risen) return;
        if (ghost.Abandoned) player.KillPlayer(Vector3.zero, false, ghost.DiedOf);
        else if (!player.isInElevator)
        {
            player.ResetFallGravity();
            StartOfRound.Instance.ForcePlayerIntoShip();
        }
    }

    [HarmonyPrefix, HarmonyPatch(typeof(OutOfBoundsTrigger), nameof(OutOfBoundsTrigger.OnTriggerEnter))]
    static bool OutOfBounds(OutOfBoundsTrigger __instance, Collider other)
    {
        // Triggers marked disableWhenRoundStarts are left to the original code whenever the game
        // is not in the ship phase.
        if (__instance.disableWhenRoundStarts && !StartOfRound.Instance.inShipPhase) return true;
        if (!other.TryGetComponent<PlayerControllerB>(out var player) || player != StartOfRound.Instance.localPlayerController) return true;
        // Only an abandoned local ghost is handled here; it is sent back to LeftAt and the
        // original trigger is skipped.
        if (!player.TryGetComponent<Ghost>(out var ghost) || !ghost.Abandoned) return true;
        player.ResetFallGravity();
        player.TeleportPlayer(ghost.LeftAt);
        return false;
    }

    [HarmonyPostfix, HarmonyPatch(typeof(EnemyAI), nameof(EnemyAI.PlayerIsTargetable))]
    static void Untargetable(PlayerControllerB playerScript, ref bool __result)
    {
        if (Ghost.Is(playerScript)) __result = false;
    }

    /// <summary>
    /// PumaAI has its own PlayerIsTargetable, which the EnemyAI patch doesn't reach, so it gets the
    /// same postfix.
    /// </summary>
    [HarmonyPostfix, HarmonyPatch(typeof(PumaAI), nameof(PumaAI.PlayerIsTargetable))]
    static void UntargetableToPumas(PlayerControllerB playerScript, ref bool __result) =>
        Untargetable(playerScript, ref __result);

    /// <summary>
    /// Parameter types of the Raycast overload taking a Ray; they find both the call to replace and
    /// the Ghost.RaycastPast method with the same signature.
    /// </summary>
    static readonly System.Type[] toSeePast =
        { typeof(Ray), typeof(RaycastHit).MakeByRefType(), typeof(float), typeof(int), typeof(QueryTriggerInteraction) };

    // swaps Raycast for a call with the same signature that ignores ghosts
    [HarmonyTranspiler, HarmonyPatch(typeof(Turret), nameof(Turret.CheckForPlayersInLineOfSight))]
    static IEnumerable<CodeInstruction> TurretsSeePast(IEnumerable<CodeInstruction> code) =>
        SeePast(code, "turrets ignoring ghosts", toSeePast);

    [HarmonyTranspiler, HarmonyPatch(typeof(SpikeRoofTrap), nameof(SpikeRoofTrap.Update))]
    static IEnumerable<CodeInstruction> TrapsSeePast(IEnumerable<CodeInstruction> code) =>
        SeePast(code, "spike traps ignoring ghosts",
            typeof(Vector3), typeof(Vector3), typeof(RaycastHit).MakeByRefType(), typeof(float), typeof(int), typeof(QueryTriggerInteraction));

    /// <summary>
    /// Only the first matching call is replaced. The arguments already on the stack fit the new
    /// method because the parameter lists are the same; with no match, the code is returned
    /// unchanged and a warning is logged.
    /// </summary>
    static IEnumerable<CodeInstruction> SeePast(IEnumerable<CodeInstruction> code, string feature, params System.Type[] raycast)
    {
        var at = new CodeMatcher(code).MatchForward(false, new CodeMatch(OpCodes.Call, AccessTools.Method(typeof(Physics), nameof(Physics.Raycast), raycast)));
        if (at.IsInvalid) return Unchanged(at, feature);
        return at.SetOperandAndAdvance(AccessTools.Method(typeof(Ghost), nameof(Ghost.RaycastPast), raycast)).InstructionEnumeration();
    }

    /// <summary>
    /// Shared by every transpiler: logs which feature is off and returns the instructions
    /// unchanged.
    /// </summary>
    static IEnumerable<CodeInstruction> Unchanged(CodeMatcher matcher, string feature)
    {
        Log.LogWarning($"Couldn't apply {feature}, so it's off. The game or another mod may have changed that code.");
        return matcher.InstructionEnumeration();
    }

    // the landmine catching someone stepping on it is a collider on it, which
    // sees ghosts too
    [HarmonyPrefix, HarmonyPatch(typeof(Landmine), nameof(Landmine.OnTriggerEnter))]
    static bool SteppedOn(Collider other) => !Ghost.Is(other.GetComponent<PlayerControllerB>());

    /// <summary>
    /// Skipping exit too means a mine sees neither a ghost stepping on it nor a ghost stepping off.
    /// </summary>
    [HarmonyPrefix, HarmonyPatch(typeof(Landmine), nameof(Landmine.OnTriggerExit))]
    static bool SteppedOff(Collider other) => !Ghost.Is(other.GetComponent<PlayerControllerB>());

    /// <summary>
    /// The Company monster's grab trigger is skipped for ghosts.
    /// </summary>
    [HarmonyPrefix, HarmonyPatch(typeof(CompanyMonsterCollisionDetect), nameof(CompanyMonsterCollisionDetect.OnTriggerEnter))]
    static bool OutOfReach(Collider other) => !Ghost.Is(other.GetComponent<PlayerControllerB>());

    // being touched by a ghost isn't getting hit by it
    [HarmonyPrefix, HarmonyPatch(typeof(PlayerControllerB), "IHittable.Hit")]
    static bool HarmlessToPlayers(PlayerControllerB playerWhoHit, ref bool __result)
    {
        // Returning false skips the hit, and __result reports to the caller that nothing was hit.
        if (!Ghost.Is(playerWhoHit)) return true;
        __result = false;
        return false;
    }

    /// <summary>
    /// Blocks creature hits either from a ghost directly or during a ghost's shotgun, grenade or
    /// car destruction.
    /// </summary>
    [HarmonyPrefix, HarmonyPatch(typeof(EnemyAI), nameof(EnemyAI.HitEnemyOnLocalClient))]
    static bool HarmlessToCreatures(PlayerControllerB playerWhoHit) => !GhostsDoing.Active && !Ghost.Is(playerWhoHit);

    [HarmonyPrefix, HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.DamagePlayer))]
    static bool Unharmed() => !GhostsDoing.Active;

    [HarmonyPrefix, HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.KillPlayer))]
    static bool Spared() => !GhostsDoing.Active;

    /// <summary>
    /// Prefix raises Active when the ghost is the one acting, and Finalizer lowers it even if the
    /// method throws, so the flag cannot stay raised.
    /// </summary>
    [HarmonyPatch]
    static class GhostsDoing
    {
        static readonly System.Reflection.FieldInfo ThrownBy = AccessTools.Field(typeof(StunGrenadeItem), "playerThrownBy");
        internal static bool Active;

        static IEnumerable<System.Reflection.MethodBase> TargetMethods() => new[]
        {
            AccessTools.Method(typeof(ShotgunItem), nameof(ShotgunItem.ShootGun)),
            AccessTools.Method(typeof(StunGrenadeItem), nameof(StunGrenadeItem.ExplodeStunGrenade)),
            AccessTools.Method(typeof(VehicleController), nameof(VehicleController.DestroyCar))
        };

        static void Prefix(object __instance)
        {
            // A grenade uses its thrower, or its holder if it has no thrower; any other type gives
            // null.
            PlayerControllerB by = __instance is ShotgunItem gun ? gun.playerHeldBy :
                __instance is StunGrenadeItem grenade ? (PlayerControllerB)ThrownBy.GetValue(grenade) ?? grenade.playerHeldBy :
                __instance is VehicleController vehicle ? vehicle.currentDriver : null;
            Active = Ghost.Is(by);
        }

        static void Finalizer() => Active = false;
    }

    /// <summary>
    /// A car driven by a ghost doesn't run anyone over.
    /// </summary>
    [HarmonyPrefix, HarmonyPatch(typeof(VehicleCollisionTrigger), nameof(VehicleCollisionTrigger.OnTriggerEnter))]
    static bool RunOver(VehicleCollisionTrigger __instance) => !Ghost.Is(__instance.mainScript.currentDriver);

    /// <summary>
    /// Priority.First runs this before other prefixes, so they also see zero deaths; at the
    /// Company, with NoPenalties on, no fine is charged.
    /// </summary>
    [HarmonyPrefix, HarmonyPatch(typeof(HUDManager), nameof(HUDManager.ApplyPenalty)), HarmonyPriority(Priority.First)]
    static void Fine(ref int playersDead, ref int bodiesInsured)
    {
        if (!Rules.NoPenalties || !Ghost.IsCompany(StartOfRound.Instance.currentLevel)) return;
        playersDead = 0;
        bodiesInsured = 0;
    }

    [HarmonyTranspiler, HarmonyPatch(typeof(PlayerControllerB), "Update")]
    static IEnumerable<CodeInstruction> NoShoving(IEnumerable<CodeInstruction> code)
    {
        // Finds the 0.75-radius OverlapSphereNonAlloc over playersMask that fills nearByPlayers;
        // matching with true leaves the cursor on the call itself.
        var at = new CodeMatcher(code).MatchForward(true,
            new(OpCodes.Ldc_R4, 0.75f),
            new(OpCodes.Ldarg_0),
            new(OpCodes.Ldfld, AccessTools.Field(typeof(PlayerControllerB), nameof(PlayerControllerB.nearByPlayers))),
            new(OpCodes.Call),
            new(OpCodes.Ldfld, AccessTools.Field(typeof(StartOfRound), nameof(StartOfRound.playersMask))),
            new(OpCodes.Call, AccessTools.Method(typeof(Physics), nameof(Physics.OverlapSphereNonAlloc), new[] { typeof(Vector3), typeof(float), typeof(Collider[]), typeof(int) })));
        if (at.IsInvalid) return Unchanged(at, "walking through ghosts");
        // Insert puts ldarg_0 before the call and leaves the cursor on it; Advance(1) returns to
        // the call, which becomes Shovers, so `this` arrives as its extra last argument.
        return at.Insert(new CodeInstruction(OpCodes.Ldarg_0))
            .Advance(1)
            .SetOperandAndAdvance(AccessTools.Method(typeof(Plugin), nameof(Shovers)))
            .InstructionEnumeration();
    }

    /// <summary>
    /// With no ghosts it behaves like the original call; a ghost is pushed by nobody; otherwise
    /// ghost entries are removed and the rest moved to the front. For example, three hits with a
    /// ghost second keep results[0], copy results[2] into results[1] and return 2.
    /// </summary>
    static int Shovers(Vector3 position, float radius, Collider[] results, int mask, PlayerControllerB self)
    {
        if (!Ghost.Any) return Physics.OverlapSphereNonAlloc(position, radius, results, mask);
        if (Ghost.Is(self)) return 0;
        var players = Physics.OverlapSphereNonAlloc(position, radius, results, mask);
        var shovers = 0;
        for (var i = 0; i < players; i++)
            if (!Ghost.Is(results[i].GetComponent<PlayerControllerB>())) results[shovers++] = results[i];
        return shovers;
    }

    // changing suits remakes the body, clearing the opacity set on it
    [HarmonyPostfix, HarmonyPatch(typeof(UnlockableSuit), nameof(UnlockableSuit.SwitchSuitForPlayer))]
    static void SuitChanged(PlayerControllerB player)
    {
        // Fade is applied again to a risen ghost's new body.
        if (player.TryGetComponent<Ghost>(out var ghost) && ghost.Risen) ghost.Fade();
    }

    /// <summary>
    /// Records, before revival, whether everyone counted as dead while the local player was a ghost
    /// not marked dead; the result reaches DayOver through __state.
    /// </summary>
    [HarmonyPrefix, HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.ReviveDeadPlayers))]
    static void DayEnding(StartOfRound __instance, out bool __state)
    {
        var player = __instance.localPlayerController;
        __state = __instance.allPlayersDead && Ghost.Is(player) && !player.isPlayerDead;
    }

    [HarmonyPostfix, HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.ReviveDeadPlayers))]
    static void DayOver(StartOfRound __instance, bool __state)
    {
        // In that case the game-over animation gets its revive trigger and the spectate camera
        // leaves game-over mode for the local player.
        if (__state)
        {
            HUDManager.Instance.gameOverAnimator.SetTrigger("revive");
            __instance.SetSpectateCameraToGameOverMode(false, __instance.localPlayerController);
        }
        // Every ghost is laid to rest when the day's dead are revived.
        foreach (var player in __instance.allPlayerScripts)
            if (player.TryGetComponent<Ghost>(out var ghost)) ghost.Lay();
    }

    [HarmonyPrefix, HarmonyPatch(typeof(StartOfRound), "OnPlayerDC")]
    static void Disconnected(StartOfRound __instance, int playerObjectNumber)
    {
        // A risen ghost first calls CountAlive, then is laid to rest like any other.
        if (!__instance.allPlayerScripts[playerObjectNumber].TryGetComponent<Ghost>(out var ghost)) return;
        if (ghost.Risen) ghost.CountAlive();
        ghost.Lay();
    }
}

// The host's rules, used by everyone including the host; guests are sent them
// when they connect and whenever the host changes one.
internal static class Rules
{
    /// <summary>
    /// On the host these come from its own config; on a guest, Receive overwrites them with the
    /// host's values.
    /// </summary>
    internal static float ReturnDelay;
    internal static bool CountAsDead;
    internal static bool LeftBehind;
    internal static bool NoPenalties;

    internal static void UseOwn()
    {
        ReturnDelay = Plugin.ReturnDelay.Value;
        CountAsDead = Plugin.CountAsDead.Value;
        LeftBehind = Plugin.LeftBehind.Value;
        NoPenalties = Plugin.NoPenalties.Value;
    }

    /// <summary>
    /// One message name carries both a guest's empty request and the host's reply.
    /// </summary>
    const string Message = "CompanyGhosts.Rules";

    internal static void Connected()
    {
        var network = NetworkManager.Singleton;
        if (network.IsServer)
        {
            // The host answers each request by sending the rules only to the client that asked.
            UseOwn();
            network.CustomMessagingManager.RegisterNamedMessageHandler(
                Message, (guest, _) => Send(new[] { guest }));
            return;
        }

        // The handler is registered before the request goes out, so the host's reply has somewhere
        // to land.
        network.CustomMessagingManager.RegisterNamedMessageHandler(
            Message, (_, rules) => Receive(rules));
        using (var request = new FastBufferWriter(0, Unity.Collections.Allocator.Temp))
            network.CustomMessagingManager.SendNamedMessage(Message, NetworkManager.ServerClientId, request);
    }

    // changed at the main menu means the config; in a lobby, it means the host
    internal static void Changed()
    {
        var network = NetworkManager.Singleton;
        // A guest in a lobby keeps the host's rules; at the main menu, or as host, the config is
        // loaded again.
        if (network != null && network.IsListening && !network.IsServer) return;
        UseOwn();
        if (network != null && network.IsServer)
            Send(network.ConnectedClientsIds.Where(id => id != NetworkManager.ServerClientId).ToArray());
    }

    static void Send(ulong[] guests)
    {
        if (guests.Length == 0) return;
        // Seven bytes: four for the float and one for each of the three bools, written in the
        // order Receive reads them.
        using var rules = new FastBufferWriter(7, Unity.Collections.Allocator.Temp);
        rules.WriteValueSafe(in ReturnDelay);
        rules.WriteValueSafe(in CountAsDead);
        rules.WriteValueSafe(in LeftBehind);
        rules.WriteValueSafe(in NoPenalties);
        NetworkManager.Singleton.CustomMessagingManager.SendNamedMessage(Message, guests, rules);
    }

    static void Receive(FastBufferReader rules)
    {
        // Reads in exactly the order Send writes; any change to one needs the same change to the
        // other.
        rules.ReadValueSafe(out ReturnDelay);
        rules.ReadValueSafe(out CountAsDead);
        rules.ReadValueSafe(out LeftBehind);
        rules.ReadValueSafe(out NoPenalties);
    }
}
