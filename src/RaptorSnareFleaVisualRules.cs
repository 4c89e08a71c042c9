/*
 * Decides whether a renderer under a Snare Flea may be copied as artwork by RaptorSnareFleaVisual.
 * It needs a mesh and a material, must not be on layer 14 or on the MapRadar layer when that layer
 * exists, and no hierarchy segment may contain a map, scan or radar marker name, ignoring case.
 */
namespace LethalRaptor;

internal static class RaptorSnareFleaVisualRules
{
    internal static bool IsArtwork(string hierarchyPath, int sourceLayer, int mapRadarLayer,
        bool hasMesh, bool hasMaterial)
    {
        if (!hasMesh || !hasMaterial || sourceLayer == 14 ||
            (mapRadarLayer >= 0 && sourceLayer == mapRadarLayer)) return false;
        // An empty path has no segments to check and is refused.
        if (string.IsNullOrEmpty(hierarchyPath)) return false;
        foreach (var segment in hierarchyPath.Split('/'))
        {
            if (segment.IndexOf("MapDot", System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                segment.IndexOf("ScanNode", System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                segment.IndexOf("RadarMarker", System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                segment.IndexOf("RadarIcon", System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                segment.IndexOf("MapRadar", System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                segment.IndexOf("MapIcon", System.StringComparison.OrdinalIgnoreCase) >= 0) return false;
        }
        return true;
    }
}
