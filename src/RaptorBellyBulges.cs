/*
 * Loads eight sparse belly-bulge blend shapes from an embedded sidecar onto the raptor body mesh
 * and animates them. Install must follow Belly_Size and returns shape indices in Names order;
 * Apply takes those indices and writes weights derived from fullness, living occupants and server
 * time, so callers passing the same time get the same bulge positions.
 */
using System;
using System.IO;
using System.Text;
using UnityEngine;

namespace LethalRaptor
{
    /// <summary>Eight authored stomach shape keys whose peaks roll around the
    /// belly on a 6-second cycle while living occupants are inside.</summary>
    internal static class RaptorBellyBulges
    {
        internal readonly static string[] Names = new string[] {
            "Belly_Bulge_L01", "Belly_Bulge_L02", "Belly_Bulge_L03", "Belly_Bulge_L04",
            "Belly_Bulge_R01", "Belly_Bulge_R02", "Belly_Bulge_R03", "Belly_Bulge_R04" };
        private const string ResourceName = "LethalRaptor.BellyBulges.blend";
        internal const double PeriodSeconds = 6.0;
        /// <summary>
        /// Authored position deltas are multiplied by this on install, so the shapes move three
        /// times as far as stored.
        /// </summary>
        internal const float VisibleDisplacementScale = 3f;

        internal static int[] Install(RaptorModelData data)
        {
            Mesh body = null;
            foreach (var skin in data.Skins)
            {
                if (skin.Mesh.name.StartsWith("Raptor_Body", StringComparison.Ordinal))
                {
                    if (body != null) { throw new InvalidDataException("Multiple Raptor body meshes"); }
                    body = skin.Mesh;
                }
            }
            if (body == null || body.GetBlendShapeIndex("Belly_Size") < 0)
            {
                throw new InvalidDataException("Install Belly_Size before Belly_Bulge_*.");
            }

            using (var stream = typeof(RaptorBellyBulges).Assembly.GetManifestResourceStream(ResourceName)
                ?? throw new InvalidDataException("The authored belly-bulge sidecar is missing."))
            using (var reader = new BinaryReader(stream))
            {
                if (Encoding.ASCII.GetString(reader.ReadBytes(8)) != "LRBULG01")
                {
                    throw new InvalidDataException("Invalid bulge sidecar header.");
                }
                int vertexCount = reader.ReadInt32();
                int shapeCount = reader.ReadInt32();
                // The header is 8 magic bytes then the vertex and shape counts; the shape count
                // must be exactly eight.
                if (vertexCount != body.vertexCount || shapeCount != Names.Length || vertexCount < 100)
                {
                    throw new InvalidDataException("Bulge sidecar does not match the rig mesh.");
                }
                var indices = new int[Names.Length];
                for (int shape = 0; shape < Names.Length; shape++)
                {
                    int affected = reader.ReadInt32();
                    // Each shape lists how many vertices it moves; anything from 25 up to half the
                    // mesh is accepted.
                    if (affected < 25 || affected > vertexCount / 2)
                    {
                        throw new InvalidDataException("Unexpected authored bulge coverage at " + Names[shape]);
                    }
                    if (body.GetBlendShapeIndex(Names[shape]) >= 0)
                    {
                        throw new InvalidDataException("Duplicate belly bulge shape: " + Names[shape]);
                    }
                    var deltaVertices = new Vector3[vertexCount];
                    var deltaNormals = new Vector3[vertexCount];
                    int previous = -1;
                    for (int entry = 0; entry < affected; entry++)
                    {
                        int vertex = reader.ReadInt32();
                        // Indices must strictly increase, which also rejects duplicates and
                        // negatives, since previous starts at -1.
                        if (vertex <= previous || vertex >= vertexCount)
                        {
                            throw new InvalidDataException("Bulge corner order mismatch.");
                        }
                        previous = vertex;
                        var position = ReadVector(reader);
                        var normal = ReadVector(reader);
                        // Limits apply before scaling: position delta up to 0.3 units (0.9 after
                        // the 3x scale), normal delta up to 10.
                        if (!Finite(position) || !Finite(normal) || position.sqrMagnitude > 0.09f ||
                            normal.sqrMagnitude > 100f)
                        {
                            throw new InvalidDataException("Invalid authored bulge delta: " + Names[shape]);
                        }
                        // Vertices not listed keep a zero delta.
                        deltaVertices[vertex] = position * VisibleDisplacementScale;
                        deltaNormals[vertex] = normal;
                    }
                    body.AddBlendShapeFrame(Names[shape], 100f, deltaVertices, deltaNormals, new Vector3[vertexCount]);
                    indices[shape] = body.GetBlendShapeIndex(Names[shape]);
                    if (indices[shape] < 0) { throw new InvalidDataException("Failed to install " + Names[shape]); }
                }
                if (stream.Position != stream.Length)
                {
                    throw new InvalidDataException("Trailing bulge sidecar bytes.");
                }
                RaptorPlugin.Log.LogInfo("[Belly] installed eight authored v1.33 rolling bulge shapes " +
                    "(" + PeriodSeconds + "-second independent overlay; rig-aware local displacement " +
                    VisibleDisplacementScale.ToString("0.0") + "x; 100x skin node + 1.7x visual scale).");
                return indices;
            }
        }

        internal static void Apply(SkinnedMeshRenderer body, int[] indices, float fullnessWeight,
            int livingOccupants, bool dead, double serverTime)
        {
            if (body == null || indices == null || indices.Length != Names.Length) { return; }
            // Fullness is expected on the 0–100 weight scale; values outside it clamp.
            double normalized = Mathf.Clamp01(fullnessWeight / 100f);
            // The bulges fade in over the first quarter of fullness.
            double ramp = Math.Max(0.0, Math.Min(1.0, normalized * 4.0));
            // Smoothstep on the ramp, so the fade has zero slope at both ends.
            double fill = ramp * ramp * (3.0 - 2.0 * ramp);
            // Amplitude rises from 0.5 to 1 times the smoothed fade as fullness grows: at fullness
            // 12.5, ramp 0.5, fill 0.5, amplitude 0.5 × 0.5625 ≈ 0.28; at 100 it is 1. Dead or
            // empty bellies give 0, which clears every shape.
            double amplitude = dead || livingOccupants <= 0 ? 0.0 : fill * (0.5 + 0.5 * normalized);
            double phase = serverTime % PeriodSeconds;
            // The C# remainder keeps the dividend's sign, so a time of -1 becomes 5.
            if (phase < 0.0) { phase += PeriodSeconds; }
            for (int shape = 0; shape < indices.Length; shape++)
            {
                // Left shapes roll forward, right shapes roll backward with an offset.
                bool right = shape >= 4;
                // phase × π/3 turns once per 6-second period; right shapes turn the other way and
                // lead by 0.9 rad.
                double offset = (right ? -1 : 1) * phase * Math.PI / 3.0 + (right ? 0.9 : 0.0);
                // The four shapes on each side sit a quarter turn apart: 0, π/2, π, 3π/2.
                double local = shape % 4 * Math.PI / 2.0;
                // Negative cosines clip to zero, so at most two neighbouring shapes per side are
                // raised; at phase 1.5 s the left offset is π/2, giving L02 full weight and the
                // other left shapes zero.
                double lobe = Math.Max(0.0, Math.Cos(offset - local));
                // Squaring the lobe narrows each peak.
                double weight = amplitude * lobe * lobe;
                if (indices[shape] >= 0) { body.SetBlendShapeWeight(indices[shape], (float)(100.0 * weight)); }
            }
        }

        private static Vector3 ReadVector(BinaryReader reader) =>
            new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
        private static bool Finite(Vector3 v) =>
            !float.IsNaN(v.x) && !float.IsInfinity(v.x) && !float.IsNaN(v.y) && !float.IsInfinity(v.y) &&
            !float.IsNaN(v.z) && !float.IsInfinity(v.z);
    }
}
