/*
 * Adds an authored Belly_Axle blend shape to the raptor body mesh from an embedded binary payload,
 * and decides how strongly that shape is shown. Install must run after Belly_Size exists on the
 * same mesh; it validates the whole payload and throws InvalidDataException on any mismatch
 * instead of installing a partial shape. RaptorAxleRules maps an item name to eligibility, and a
 * stored eligible item plus a belly stage to the shape weight.
 */
using System;
using System.IO;
using System.Text;
using UnityEngine;

namespace LethalRaptor
{
    internal static class RaptorAxleMorph
    {
        internal const string Name = "Belly_Axle";
        private const string ResourceName = "LethalRaptor.BellyAxle.blend";

        /// <summary>
        /// Returns the new blend-shape index on the single mesh whose name starts with Raptor_Body;
        /// zero or several such meshes both throw.
        /// </summary>
        internal static int Install(RaptorModelData data)
        {
            Mesh body = null;
            foreach (var skin in data.Skins)
            {
                if (skin.Mesh.name.StartsWith("Raptor_Body", StringComparison.Ordinal))
                {
                    if (body != null) { throw new InvalidDataException("Multiple Raptor body meshes for Belly_Axle."); }
                    body = skin.Mesh;
                }
            }
            if (body == null || body.GetBlendShapeIndex("Belly_Size") < 0)
            {
                throw new InvalidDataException("Install Belly_Size before Belly_Axle.");
            }
            if (body.GetBlendShapeIndex(Name) >= 0) { throw new InvalidDataException("Duplicate Belly_Axle shape."); }

            using (var stream = typeof(RaptorAxleMorph).Assembly.GetManifestResourceStream(ResourceName)
                ?? throw new InvalidDataException("Missing authored Belly_Axle shape payload."))
            using (var reader = new BinaryReader(stream))
            {
                if (Encoding.ASCII.GetString(reader.ReadBytes(8)) != "LRAXLE01")
                {
                    throw new InvalidDataException("Invalid Belly_Axle payload header.");
                }
                // The payload is dense, one position and one normal delta per vertex, so it must
                // match the mesh exactly: 8 header bytes + 4 count bytes + 52755 × 24 = 1,266,132
                // bytes.
                int count = reader.ReadInt32();
                if (count != body.vertexCount || count != 52755)
                {
                    throw new InvalidDataException("Belly_Axle payload mismatch: " + count + " vs " + body.vertexCount + ".");
                }
                var deltaVertices = new Vector3[count];
                var deltaNormals = new Vector3[count];
                int entries = 0;
                for (int v = 0; v < count; v++)
                {
                    var position = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                    var normal = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                    // Position deltas are limited to 0.5 units and normal deltas to length 4;
                    // comparing squared magnitudes avoids a square root.
                    if (!Finite(position) || !Finite(normal) || position.sqrMagnitude > 0.25f || normal.sqrMagnitude > 16f)
                    {
                        throw new InvalidDataException("Invalid Belly_Axle delta at corner " + v);
                    }
                    if (position.sqrMagnitude > 1e-12f) { entries++; }
                    deltaVertices[v] = position;
                    deltaNormals[v] = normal;
                }
                // Leftover bytes or fewer than 500 moved vertices both count as a corrupt payload.
                if (stream.Position != stream.Length || entries < 500)
                {
                    throw new InvalidDataException("Belly_Axle data incomplete or empty.");
                }
                // A single frame at weight 100, so the runtime weight scales the delta linearly;
                // tangent deltas are all zero.
                body.AddBlendShapeFrame(Name, 100f, deltaVertices, deltaNormals, new Vector3[count]);
                int index = body.GetBlendShapeIndex(Name);
                if (index < 0) { throw new InvalidDataException("Failed to install Belly_Axle."); }
                RaptorPlugin.Log.LogInfo("[BellyAxle] installed authored shape: " + entries + " affected mesh corners "
                    + "at weight 100; shared body mesh preserved.");
                return index;
            }
        }

        private static bool Finite(Vector3 v) =>
            !float.IsNaN(v.x) && !float.IsInfinity(v.x) &&
            !float.IsNaN(v.y) && !float.IsInfinity(v.y) &&
            !float.IsNaN(v.z) && !float.IsInfinity(v.z);
    }

    internal static class RaptorAxleRules
    {
        internal static bool IsEligible(string itemName)
        {
            // Trimmed, case-insensitive match, so " shovel " qualifies; null never does.
            string name = itemName == null ? null : itemName.Trim();
            return string.Equals(name, "Large axle", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(name, "Stop sign", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(name, "Yield sign", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(name, "Shovel", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Stage 0 gives the full shape and each later stage removes 20, down to 40 at stage 3;
        /// stages past 3, negative stages or no stored eligible item give 0.
        /// </summary>
        internal static float Weight(bool hasStoredEligibleItem, int bellyStage)
        {
            if (!hasStoredEligibleItem) { return 0f; }
            switch (bellyStage)
            {
                case 0: return 100f;
                case 1: return 80f;
                case 2: return 60f;
                case 3: return 40f;
                default: return 0f;
            }
        }
    }
}
