/*
 * Pure rules that decide whether a Raptor and a player share an area and whether a computed path
 * is worth following.
 */
using BepInEx.Configuration;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

namespace LethalRaptor;

/// <summary>Pure area-equality rule for player-search outside allowance.</summary>
internal static class RaptorOutdoorRules
{
    /// <summary>
    /// Example: Raptor outside (true) and player not in the factory (false) differ, so they share
    /// an area.
    /// </summary>
    internal static bool IsInSameArea(bool raptorOutside, bool playerInsideFactory) => raptorOutside != playerInsideFactory;
    /// <summary>
    /// Needs at least two corners and a finite length of at least minMetres.
    /// </summary>
    internal static bool IsUsefulLocalPath(float pathMetres, int corners, float minMetres) =>
        corners >= 2 && pathMetres >= minMetres && !float.IsNaN(pathMetres) && !float.IsInfinity(pathMetres);
}
