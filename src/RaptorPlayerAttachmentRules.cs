/*
 * Decides which renderers and UI components on a player should be hidden, using a slash-separated
 * transform path and case-insensitive name checks. A path segment matching a protected name blocks
 * hiding outright. Otherwise, a segment naming an appearance branch or a floating tag makes the
 * object hideable. Renderer checks also spare the primary body and held items, and UI checks apply
 * only to the listed visual component types.
 */
using System;

namespace LethalRaptor;

internal static class RaptorPlayerAttachmentRules
{
    /// <summary>
    /// "PlayerCosmetics/Hat" is hidden unless it is the body or a held item.
    /// "Player/PlayerUsernameCanvas/Text" is not hidden, because the protected exact match wins
    /// even though "Username" would tag it.
    /// </summary>
    internal static bool ShouldHideRenderer(string relativePath, bool isPrimaryBody, bool isHeldItem) =>
        !isPrimaryBody && !isHeldItem && !Protected(relativePath) &&
        (HasAppearanceBranch(relativePath) || HasIndependentTag(relativePath));

    internal static bool ShouldHideUi(string relativePath, string componentType) =>
        !Protected(relativePath) && IsVisualUiType(componentType) &&
        (HasAppearanceBranch(relativePath) || HasIndependentTag(relativePath));

    /// <summary>
    /// Compares full type names exactly, ignoring case, so a subclass or a type in another
    /// namespace does not match.
    /// </summary>
    internal static bool IsVisualUiType(string componentType) =>
        componentType.Equals("UnityEngine.Canvas", StringComparison.OrdinalIgnoreCase) ||
        componentType.Equals("UnityEngine.CanvasGroup", StringComparison.OrdinalIgnoreCase) ||
        componentType.Equals("TMPro.TextMeshProUGUI", StringComparison.OrdinalIgnoreCase) ||
        componentType.Equals("TMPro.TextMeshPro", StringComparison.OrdinalIgnoreCase) ||
        componentType.Equals("UnityEngine.UI.Text", StringComparison.OrdinalIgnoreCase);

    internal static bool HasAppearanceBranch(string path)
    {
        foreach (var part in Parts(path))
            if (Eq(part, "ScavengerModel") || Eq(part, "PlayerCosmetics") ||
                Eq(part, "CharacterCosmetics") || Eq(part, "Cosmetics") ||
                Eq(part, "Accessories") || Eq(part, "PlayerAccessories") ||
                Eq(part, "Wearables") || Eq(part, "CharacterAccessories"))
                return true;
        return false;
    }

    internal static bool HasIndependentTag(string path)
    {
        // Mixes substring tests, which catch names like PlayerNameTag_01, with exact tests for
        // names that must match whole.
        foreach (var part in Parts(path))
            if (Contains(part, "Username") || Contains(part, "Nameplate") ||
                Contains(part, "NameTag") || Contains(part, "Name_Tag") || Contains(part, "Billboard") ||
                Eq(part, "BetaBadge") || Eq(part, "LevelSticker") || Eq(part, "CopyHeldProp") || Eq(part, "ScanNode") ||
                Contains(part, "FloatingLabel") || Contains(part, "FloatingText") ||
                Contains(part, "PlayerBadge") || Contains(part, "PlayerRank")) return true;
        return false;
    }

    internal static bool Protected(string path)
    {
        // Substring entries such as Camera and Audio protect any segment containing them, for
        // example MainCamera or VoiceAudioSource.
        foreach (var part in Parts(path))
            if (Eq(part, "PlayerUsernameCanvas") || Eq(part, "MapDot") ||
                Eq(part, "MapDirectionIndicator") || Eq(part, "IngamePlayerHUD") || Eq(part, "HUD") ||
                Eq(part, "QuickMenu") || Eq(part, "PlayerList") || Eq(part, "PlayerItemHolder") ||
                Eq(part, "FirstPersonItemHolder") || Eq(part, "LocalVisor") ||
                Eq(part, "VisorCamera") || Contains(part, "Camera") || Contains(part, "Inventory") ||
                Contains(part, "Voice") || Contains(part, "Audio") || Contains(part, "Teleporter") ||
                Contains(part, "BeamUp") || Contains(part, "ItemHolder") || Contains(part, "ScreenUI")) return true;
        return false;
    }
    /// <summary>
    /// A null path becomes one empty segment, which matches no rule, so every check on it returns
    /// false.
    /// </summary>
    static string[] Parts(string? path) => (path ?? "").Split('/');
    static bool Eq(string value, string expected) => value.Equals(expected, StringComparison.OrdinalIgnoreCase);

    static bool Contains(string value, string expected) =>
        value.IndexOf(expected, StringComparison.OrdinalIgnoreCase) >= 0;
}
