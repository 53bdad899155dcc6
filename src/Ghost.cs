using System.Linq;
using GameNetcodeStuff;
using UnityEngine;

namespace CompanyGhosts;

// A player who died at the Company, risen on the ship after the return delay until it is laid.
internal class Ghost : MonoBehaviour
{
    internal CauseOfDeath DiedOf;
    internal bool Risen, Abandoned;
    internal Vector3 LeftAt;

    PlayerControllerB _player;
    float _waited;
    bool _countedAlive;

    void Awake()
    {
        _player = GetComponent<PlayerControllerB>();
        DiedOf = _player.causeOfDeath;
    }

    void Update()
    {
        // Read as it waits, so the host's rules reach a ghost on its way too.
        if (Risen || (_waited += Time.deltaTime) < Rules.ReturnDelay) return;
        _player.isPlayerDead = false;
        _player.health = 100;
        Fade();
        if (_player.IsOwner) StartOfRound.Instance.ForcePlayerIntoShip();
        Risen = true;
        if (!Rules.CountAsDead) CountAlive();
    }

    internal void Fade() => SetOpacity(Plugin.Opacity.Value / 100f);

    void SetOpacity(float alpha)
    {
        var body = _player.thisPlayerModel.material;
        var color = body.color;
        color.a = alpha;
        body.color = color;
    }

    // Its death lowered the count; it is raised once at most.
    internal void CountAlive()
    {
        if (_countedAlive) return;
        _countedAlive = true;
        StartOfRound.Instance.livingPlayers++;
    }

    // Counted alive, so that its real death once the ship has gone counts once, not twice.
    internal void Abandon()
    {
        Abandoned = true;
        LeftAt = transform.position;
        _player.isInElevator = _player.isInHangarShipRoom = false;
        CountAlive();
    }

    internal void Lay()
    {
        SetOpacity(1);
        Destroy(this);
    }

    internal static bool Is(PlayerControllerB player) =>
        player != null && !player.isPlayerDead && player.TryGetComponent<Ghost>(out var ghost) && ghost.Risen;

    internal static bool Protects(PlayerControllerB player) => Is(player) && !player.GetComponent<Ghost>().Abandoned;

    internal static bool Any => StartOfRound.Instance.allPlayerScripts.Any(Is);

    internal static bool IsCompany(SelectableLevel level) => level != null && level.sceneName == "CompanyBuilding";

    internal static bool AtTheCompany() => !StartOfRound.Instance.inShipPhase && IsCompany(StartOfRound.Instance.currentLevel);

    // The ghosts' colliders are off for this call alone, so the ray goes on past them.
    internal static bool RaycastPast(Ray ray, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
    {
        var hidden = StartOfRound.Instance.allPlayerScripts.Where(Is).Select(p => p.GetComponent<Collider>()).Where(c => c != null && c.enabled).ToList();
        hidden.ForEach(c => c.enabled = false);
        try { return Physics.Raycast(ray, out hitInfo, maxDistance, layerMask, queryTriggerInteraction); }
        finally { hidden.ForEach(c => c.enabled = true); }
    }

    internal static bool RaycastPast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
        RaycastPast(new Ray(origin, direction), out hitInfo, maxDistance, layerMask, queryTriggerInteraction);
}
