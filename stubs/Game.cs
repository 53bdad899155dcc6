// Stand-in for the game's own scripts, doing the plain version of their work in one process.
using System;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public enum CauseOfDeath { Unknown, Crushing, Blast, Mauling, Abandoned }
public interface IHittable { bool Hit(int force, Vector3 hitDirection, PlayerControllerB playerWhoHit); }
public class SelectableLevel { public string sceneName; }

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour, IHittable
    {
        public bool isPlayerDead, isInElevator, isInHangarShipRoom;
        public int health = 100;
        public CauseOfDeath causeOfDeath;
        public Collider[] nearByPlayers = new Collider[4];
        public Renderer thisPlayerModel;

        void Awake() => thisPlayerModel = gameObject.AddComponent<Renderer>();
        public void ConnectClientToPlayerObject() => (IsOwner, StartOfRound.Instance.localPlayerController) = (true, this);
        public bool AllowPlayerDeath() => true;
        public void ResetFallGravity() { }
        public void TeleportPlayer(Vector3 pos) => transform.position = pos;
        bool IHittable.Hit(int force, Vector3 hitDirection, PlayerControllerB playerWhoHit) { DamagePlayer(force); return true; }
        public void DamagePlayer(int damageNumber) { if ((health -= damageNumber) <= 0) KillPlayer(Vector3.zero); }

        public void KillPlayer(Vector3 bodyVelocity, bool spawnBody = true, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown)
        {
            if (IsOwner && !isPlayerDead && AllowPlayerDeath()) KillPlayerClientRpc(Array.IndexOf(StartOfRound.Instance.allPlayerScripts, this), (int)causeOfDeath);
        }

        // Run on each client.
        void KillPlayerClientRpc(int playerId, int causeOfDeath)
        {
            var round = StartOfRound.Instance;
            var player = round.allPlayerScripts[playerId];
            (player.isPlayerDead, player.causeOfDeath) = (true, (CauseOfDeath)causeOfDeath);
            if (--round.livingPlayers > 0) return;
            round.allPlayersDead = true;
            HUDManager.Instance.gameOverAnimator.SetTrigger("allPlayersDead");
            round.SetSpectateCameraToGameOverMode(true, round.localPlayerController);
            round.ShipLeave();
        }

        void Update()
        {
            if (!IsOwner) return;
            var overlapping = Physics.OverlapSphereNonAlloc(transform.position, 0.75f, nearByPlayers, StartOfRound.Instance.playersMask);
            for (var i = 0; i < overlapping; i++)
                if (nearByPlayers[i].gameObject != gameObject) transform.position += (transform.position - nearByPlayers[i].transform.position).normalized * Time.deltaTime;
        }
    }
}

// The ship stands at its position.
public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance => FindObjectOfType<StartOfRound>();
    public PlayerControllerB[] allPlayerScripts;
    public PlayerControllerB localPlayerController;
    public SelectableLevel currentLevel;
    public bool inShipPhase = true, allPlayersDead, shipIsLeaving, spectatingGameOver;
    public int livingPlayers, playersMask = 1 << 3;
    public void ShipLeave() => shipIsLeaving = true;
    public void SetSpectateCameraToGameOverMode(bool enableGameOver, PlayerControllerB localPlayer) => spectatingGameOver = enableGameOver;
    void OnPlayerDC(int playerObjectNumber, ulong clientId) => livingPlayers -= allPlayerScripts[playerObjectNumber].isPlayerDead ? 0 : 1;
    public void ForcePlayerIntoShip() => (localPlayerController.transform.position, localPlayerController.isInElevator, localPlayerController.isInHangarShipRoom) = (transform.position, true, true);

    public void ReviveDeadPlayers()
    {
        var wasDead = localPlayerController.isPlayerDead;
        foreach (var player in allPlayerScripts) (player.isPlayerDead, player.health) = (false, 100);
        (livingPlayers, allPlayersDead) = (allPlayerScripts.Length, false);
        if (!wasDead) return;
        HUDManager.Instance.gameOverAnimator.SetTrigger("revive");
        SetSpectateCameraToGameOverMode(false, localPlayerController);
    }
}

public class HUDManager : NetworkBehaviour
{
    public static HUDManager Instance => FindObjectOfType<HUDManager>();
    public Animator gameOverAnimator = new();
    public int credits = 1000;
    public void ApplyPenalty(int playersDead, int bodiesInsured) => credits -= 200 * playersDead - 120 * bodiesInsured;
}

static class Reach
{
    internal static void Hurt(Vector3 at, PlayerControllerB by, Action<PlayerControllerB> hurt)
    {
        var near = new Collider[16];
        for (int i = 0, count = Physics.OverlapSphereNonAlloc(at, 5, near, ~0); i < count; i++)
            if (near[i].TryGetComponent<PlayerControllerB>(out var player)) { if (player != by) hurt(player); }
            else near[i].GetComponent<EnemyAI>()?.HitEnemyOnLocalClient(1, Vector3.zero, by);
    }

    internal static void Blast(Vector3 at) => Hurt(at, null, player => player.KillPlayer(Vector3.zero, true, CauseOfDeath.Blast));
    internal static void Kill(Collider other, CauseOfDeath cause) => other.GetComponent<PlayerControllerB>()?.KillPlayer(Vector3.zero, true, cause);
}

public class EnemyAI : NetworkBehaviour
{
    public int enemyHP = 3;
    public virtual bool PlayerIsTargetable(PlayerControllerB playerScript) => !playerScript.isPlayerDead;
    public void HitEnemyOnLocalClient(int force, Vector3 hitDirection, PlayerControllerB playerWhoHit) => enemyHP -= force;
}

public class PumaAI : EnemyAI { public override bool PlayerIsTargetable(PlayerControllerB playerScript) => !playerScript.isPlayerDead; }

public class Turret : NetworkBehaviour
{
    public PlayerControllerB CheckForPlayersInLineOfSight(float radius = 2f, bool angleRangeCheck = false) =>
        Physics.Raycast(new Ray(transform.position, transform.forward), out var hit, 30, StartOfRound.Instance.playersMask, QueryTriggerInteraction.Ignore) ? hit.collider.GetComponent<PlayerControllerB>() : null;
}

public class SpikeRoofTrap : NetworkBehaviour { public void Update() { if (Physics.Raycast(transform.position, Vector3.down, out var hit, 10, StartOfRound.Instance.playersMask, QueryTriggerInteraction.Ignore)) Reach.Kill(hit.collider, CauseOfDeath.Crushing); } }

public class Landmine : NetworkBehaviour
{
    bool pressed;
    public void OnTriggerEnter(Collider other) => pressed = true;
    public void OnTriggerExit(Collider other) { if (pressed) Reach.Blast(transform.position); }
}

public class CompanyMonsterCollisionDetect : MonoBehaviour { public void OnTriggerEnter(Collider other) => Reach.Kill(other, CauseOfDeath.Mauling); }
public class VehicleCollisionTrigger : MonoBehaviour { public VehicleController mainScript; public void OnTriggerEnter(Collider other) => Reach.Kill(other, CauseOfDeath.Crushing); }
public class VehicleController : NetworkBehaviour { public PlayerControllerB currentDriver; public void DestroyCar() => Reach.Blast(transform.position); }
public class GameNetworkManager : MonoBehaviour { void Start() { } }
public class GrabbableObject : NetworkBehaviour { public PlayerControllerB playerHeldBy; }

public class ShotgunItem : GrabbableObject { public void ShootGun(Vector3 shotgunPosition, Vector3 shotgunForward) => Reach.Hurt(shotgunPosition + shotgunForward * 5, playerHeldBy, player => player.DamagePlayer(50)); }

public class StunGrenadeItem : GrabbableObject
{
    PlayerControllerB playerThrownBy;
    public void ExplodeStunGrenade(bool destroy = false) => Reach.Blast(transform.position);
}

public class OutOfBoundsTrigger : MonoBehaviour
{
    public bool disableWhenRoundStarts;
    public void OnTriggerEnter(Collider other) { if (other.GetComponent<PlayerControllerB>() == StartOfRound.Instance.localPlayerController) StartOfRound.Instance.ForcePlayerIntoShip(); }
}

public class ElevatorAnimationEvents : MonoBehaviour { public void ElevatorFullyRunning() { if (StartOfRound.Instance.localPlayerController is { isPlayerDead: false, isInElevator: false } player) player.KillPlayer(Vector3.zero, false, CauseOfDeath.Abandoned); } }

public class UnlockableSuit : NetworkBehaviour { public static void SwitchSuitForPlayer(PlayerControllerB player, int suitID, bool playAudio = true) => player.thisPlayerModel.material = new(); }
