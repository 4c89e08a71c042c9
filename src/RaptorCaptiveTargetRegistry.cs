using System.Collections.Generic;
using GameNetcodeStuff;

namespace LethalRaptor;

/// <summary>
/// Which players are swallowed, across every live raptor's stomach. Each stomach reports its roster
/// with Refresh and leaves with Forget. A change of the combined roster clears the turret and
/// modded-enemy locks that still point at a captive.
/// </summary>
internal static class RaptorCaptiveTargetRegistry
{
    private static readonly Dictionary<RaptorStomach, HashSet<ulong>> Rosters = new();
    private static readonly HashSet<ulong> Swallowed = new();
    /// <summary>
    /// Players the ship teleporter took out on this client before the owner's roster caught up.
    /// A mark ends once no stomach lists that player any more.
    /// </summary>
    private static readonly HashSet<ulong> TeleportedOut = new();

    internal static bool HasCaptives => Swallowed.Count > 0;

    internal static bool IsSwallowed(PlayerControllerB? player) =>
        player != null && Swallowed.Contains(player.playerClientId);

    internal static void Refresh(RaptorStomach? stomach)
    {
        if (stomach == null) return;
        var ids = new HashSet<ulong>();
        foreach (var captive in stomach.Roster()) ids.Add(captive.Id);
        Rosters[stomach] = ids;
        Rebuild();
    }

    internal static void Forget(RaptorStomach stomach)
    {
        if (Rosters.Remove(stomach)) Rebuild();
    }

    internal static void MarkLocallyTeleportedOut(ulong playerId)
    {
        TeleportedOut.Add(playerId);
        Rebuild();
    }

    /// <summary>
    /// Runs every frame: the modded-enemy reconciliation and the 20 s rescan for enemy overrides
    /// loaded late.
    /// </summary>
    internal static void Pump()
    {
        RaptorModdedEnemyCompatibility.Pump();
        RaptorCaptiveTargetingProtection.ScanForLateLoadedEnemyOverrides();
    }

    private static void Rebuild()
    {
        var listed = new HashSet<ulong>();
        foreach (var roster in Rosters.Values) listed.UnionWith(roster);
        TeleportedOut.IntersectWith(listed);
        listed.ExceptWith(TeleportedOut);
        if (listed.SetEquals(Swallowed)) return;
        Swallowed.Clear();
        Swallowed.UnionWith(listed);
        RaptorTurretTargetingProtection.ClearStaleTargetsOnRosterChange();
        RaptorModdedEnemyCompatibility.OnCaptiveRosterChanged();
    }
}
