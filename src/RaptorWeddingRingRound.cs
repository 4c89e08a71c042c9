/*
 * Allows one claim per round: the first TryClaim records the raptor, item and player as the
 * winner, and later claims fail until the state resets. Refresh resets it when StartOfRound's
 * instance or map seed changes, or whenever the ship phase is active. As a result, nothing is
 * claimed or matched during the ship phase.
 */
using UnityEngine;

namespace LethalRaptor;

internal static class RaptorWeddingRingRound
{
    private static StartOfRound _session;
    private static int _seed;
    private static bool _used;
    private static ulong _winnerRaptor, _winnerItem, _winnerPlayer;

    private static void Refresh()
    {
        var round = StartOfRound.Instance;
        if (!ReferenceEquals(round, _session) ||
            (round != null && round.randomMapSeed != _seed) ||
            (round != null && round.inShipPhase))
        {
            _session = round;
            _seed = round != null ? round.randomMapSeed : 0;
            _used = false;
            // ulong.MaxValue marks that no winner is recorded.
            _winnerRaptor = _winnerItem = _winnerPlayer = ulong.MaxValue;
        }
    }

    internal static bool TryClaim(ulong raptor, ulong item, ulong player)
    {
        Refresh();
        if (_session == null || _session.inShipPhase || _used) return false;
        _used = true;
        _winnerRaptor = raptor; _winnerItem = item; _winnerPlayer = player;
        return true;
    }

    internal static bool Matches(ulong raptor, ulong player)
    {
        Refresh();
        // The item id is stored but plays no part in matching.
        return _used && _winnerRaptor == raptor && _winnerPlayer == player;
    }
}
