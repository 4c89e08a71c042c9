using System;

namespace LethalRaptor;

/// <summary>
/// Accepts a body whose five authored materials were exported in another order: the submeshes are
/// put back into the order the rest of the code indexes (skin, mouth, eyes, cheeks, sapsucker belly),
/// so the cheeks keep a submesh of their own. Any other layout is refused.
/// </summary>
internal static class RaptorCheekIsolation
{
    private static readonly string[] Order = { "Raptor_Skin", "Mouth_Interior", "Raptor_MainEyes", "Raptor_Cheeks", "Raptor_Sapsucker_Belly" };

    internal static bool TryInstall(RaptorModelData.Skin body)
    {
        var mesh = body.Mesh;
        if (mesh == null || mesh.vertexCount != 52755 || body.Materials.Length != Order.Length || mesh.subMeshCount != Order.Length) return false;
        var source = new int[Order.Length];
        for (int i = 0; i < Order.Length; i++)
        {
            source[i] = Array.IndexOf(body.Materials, Order[i]);
            if (source[i] < 0) return false;
        }
        var triangles = new int[Order.Length][];
        for (int i = 0; i < Order.Length; i++) triangles[i] = mesh.GetTriangles(source[i]);
        for (int i = 0; i < Order.Length; i++) mesh.SetTriangles(triangles[i], i);
        body.Materials = (string[])Order.Clone();
        RaptorPlugin.Log.LogInfo("[Model] body submeshes reordered to the authored material order");
        return true;
    }
}
