// The host's part: loads the plug-in as the loader does, then plays a hosted day at the Company.
using System;
using CompanyGhosts;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

// The plug-in goes in first, as under the loader, so its patches are in place before any game
// object below is made.
new GameObject("BepInEx").AddComponent<Plugin>();
var network = new GameObject("NetworkManager").AddComponent<NetworkManager>();
(network.IsServer, network.IsListening) = (true, true);
new GameObject("GameNetworkManager").AddComponent<GameNetworkManager>();
new GameObject("HUDManager").AddComponent<HUDManager>();
var round = new GameObject("Ship").AddComponent<StartOfRound>();
// Players 2 apart at z = 20, beyond the 1.25 reach of the shove check in Update.
round.allPlayerScripts = [Player(0), Player(2)];
(round.livingPlayers, round.inShipPhase, round.currentLevel) = (2, false, new SelectableLevel { sceneName = "CompanyBuilding" });
var me = round.allPlayerScripts[0];
me.ConnectClientToPlayerObject();
Scene.Run(0.1f);
new GameObject("Monster").AddComponent<CompanyMonsterCollisionDetect>().OnTriggerEnter(me.GetComponent<Collider>());
Print("killed");
// 31 frames of 0.1 s make 3.1 s of game time before the next report.
for (var i = 0; i < 31; i++) Scene.Run(0.1f);
Print("after 3.1s");
round.ShipLeave();
// Kills the local player as abandoned only if alive and outside the elevator, per the stub.
new GameObject("Elevator").AddComponent<ElevatorAnimationEvents>().ElevatorFullyRunning();
Print("ship gone");
round.ReviveDeadPlayers();
Print("day over");

static PlayerControllerB Player(float x)
{
    var body = new GameObject("Player") { layer = 3 };
    body.AddComponent<Collider>().transform.position = new Vector3(x, 0, 20);
    return body.AddComponent<PlayerControllerB>();
}

void Print(string step) => Console.WriteLine($"{step,-10} dead={me.isPlayerDead} cause={me.causeOfDeath} ghost={me.GetComponent<Ghost>() != null} " +
    $"inShip={me.isInElevator} opacity={me.thisPlayerModel.material.color.a}");
