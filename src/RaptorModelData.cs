/*
 * Reads the LRAPTOR1 binary format into rest-pose nodes, skinned Unity meshes and sampled
 * animation clips, checking every count and index as it reads. Load reads in a fixed order:
 * header, three counts, nodes, meshes with their vertices, bones and submeshes, then clips. It
 * rejects trailing bytes, an unexpected body mesh that RaptorCheekIsolation cannot take, and a
 * missing required clip. Count, ReadText, V3 and ReadPose are the only readers, and Count's upper
 * bound also serves as an index check.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Text;
using BepInEx;
using GameNetcodeStuff;
using HarmonyLib;
using LethalLib.Modules;
using Unity.Netcode;
using UnityEngine;
using Object = UnityEngine.Object;

namespace LethalRaptor;

internal sealed class RaptorModelData
{
    /// <summary>
    /// Parent is an index into Nodes, or -1 for a root; Rest is the node's rest pose.
    /// </summary>
    internal sealed class Node { public string Name = ""; public int Parent; public Pose Rest; }
    /// <summary>
    /// Bones maps each bone slot of the mesh to a node index; Materials holds one name per submesh.
    /// </summary>
    internal sealed class Skin { public Mesh Mesh; public int Node; public int[] Bones = System.Array.Empty<int>(); public string[] Materials = System.Array.Empty<string>(); }
    /// <summary>
    /// Poses holds Frames × node-count poses, read one after another.
    /// </summary>
    internal sealed class Clip { public string Name = ""; public float Duration; public int Frames; public Pose[] Poses = System.Array.Empty<Pose>(); }
    internal struct Pose { public Vector3 Position; public Quaternion Rotation; public Vector3 Scale; }
    internal Node[] Nodes = System.Array.Empty<Node>();
    internal Skin[] Skins = System.Array.Empty<Skin>();
    /// <summary>
    /// Keys compare ordinally, and a duplicate clip name makes Load throw through Dictionary.Add.
    /// </summary>
    internal Dictionary<string, Clip> Clips = new Dictionary<string, Clip>(StringComparer.Ordinal);

    /// <summary>
    /// Reads an int32 and accepts values from 0 to max inclusive. Passing max = n - 1 makes it an
    /// index check: with 4 bones, a bone index must be 0..3. When n is 0, max is -1 and every read
    /// throws.
    /// </summary>
    private static int Count(BinaryReader r, int max, string label)
    {
        int n = r.ReadInt32(); if (n < 0 || n > max) throw new InvalidDataException("Invalid " + label + " count: " + n); return n;
    }
    /// <summary>
    /// Length-prefixed UTF-8 of at most 1024 bytes; a short read at the end of the stream throws
    /// instead of returning a truncated name.
    /// </summary>
    private static string ReadText(BinaryReader r) { int n = Count(r, 1024, "string"); byte[] b = r.ReadBytes(n); if (b.Length != n) throw new EndOfStreamException(); return Encoding.UTF8.GetString(b); }
    private static Vector3 V3(BinaryReader r) => new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
    private static Pose ReadPose(BinaryReader r) => new Pose { Position = V3(r), Rotation = new Quaternion(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle()), Scale = V3(r) };

    /// <summary>
    /// The BinaryReader disposes the caller's stream when Load returns or throws.
    /// </summary>
    internal static RaptorModelData Load(Stream modelStream)
    {
        using BinaryReader r = new BinaryReader(modelStream);
        if (Encoding.ASCII.GetString(r.ReadBytes(8)) != "LRAPTOR1") throw new InvalidDataException("Invalid raptor model header.");
        int nodeCount = Count(r, 512, "node"), meshCount = Count(r, 32, "mesh"), clipCount = Count(r, 128, "clip");
        RaptorModelData model = new RaptorModelData { Nodes = new Node[nodeCount], Skins = new Skin[meshCount] };
        for (int i = 0; i < nodeCount; i++)
        {
            Node n = new Node { Name = ReadText(r), Parent = r.ReadInt32(), Rest = ReadPose(r) };
            // Parents must come before their children, so node 0 is always a root and node 5 may
            // name a parent from -1 to 4; this rules out cycles.
            if (n.Parent >= i || n.Parent < -1) throw new InvalidDataException("Invalid node hierarchy.");
            model.Nodes[i] = n;
        }
        for (int mi = 0; mi < meshCount; mi++)
        {
            // The mesh's own node index is read before its counts.
            string name = ReadText(r); Skin skin = new Skin { Node = Count(r, nodeCount - 1, "mesh node") };
            // The bone count is capped at nodeCount, since each bone is a node.
            int vc = Count(r, 500000, "vertex"), bc = Count(r, nodeCount, "bone"), mc = Count(r, 32, "material");
            Vector3[] vertices = new Vector3[vc]; Vector3[] normals = new Vector3[vc]; Vector2[] uvs = new Vector2[vc]; BoneWeight[] weights = new BoneWeight[vc];
            for (int v = 0; v < vc; v++)
            {
                vertices[v] = V3(r); normals[v] = V3(r); uvs[v] = new Vector2(r.ReadSingle(), r.ReadSingle());
                // Each of the four bone indices must lie in 0..bc-1; the weights are used as
                // stored, without normalising.
                weights[v] = new BoneWeight
                {
                    boneIndex0 = Count(r, bc - 1, "bone index"), boneIndex1 = Count(r, bc - 1, "bone index"), boneIndex2 = Count(r, bc - 1, "bone index"), boneIndex3 = Count(r, bc - 1, "bone index"),
                    weight0 = r.ReadSingle(), weight1 = r.ReadSingle(), weight2 = r.ReadSingle(), weight3 = r.ReadSingle()
                };
            }
            skin.Bones = new int[bc]; Matrix4x4[] bind = new Matrix4x4[bc];
            for (int b = 0; b < bc; b++)
            {
                skin.Bones[b] = Count(r, nodeCount - 1, "bone node");
                Vector3 a = V3(r), bb = V3(r), c = V3(r), d = V3(r);
                // Matrix4x4's Vector4 constructor takes columns, so a, bb and c become the linear
                // columns and d the translation, with the bottom row fixed at 0,0,0,1.
                bind[b] = new Matrix4x4(new Vector4(a.x, a.y, a.z, 0), new Vector4(bb.x, bb.y, bb.z, 0), new Vector4(c.x, c.y, c.z, 0), new Vector4(d.x, d.y, d.z, 1));
            }
            // 32-bit indices are used because vertex counts may reach 500000, which is beyond the
            // 16-bit index range.
            Mesh mesh = new Mesh { name = name, indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
            mesh.vertices = vertices; mesh.normals = normals; mesh.uv = uvs; mesh.boneWeights = weights; mesh.bindposes = bind; mesh.subMeshCount = mc;
            skin.Materials = new string[mc];
            for (int sm = 0; sm < mc; sm++)
            {
                skin.Materials[sm] = ReadText(r); int ic = Count(r, 1500000, "triangle index"); if (ic % 3 != 0) throw new InvalidDataException("Nontriangular mesh.");
                // Every triangle index must name an existing vertex. Bounds are not computed per
                // submesh; one RecalculateBounds call follows once all submeshes are set.
                int[] tris = new int[ic]; for (int q = 0; q < ic; q++) tris[q] = Count(r, vc - 1, "vertex index"); mesh.SetTriangles(tris, sm, false);
            }
            mesh.RecalculateBounds();
            // Tangents are derived from the normals and UVs already assigned.
            mesh.RecalculateTangents();
            skin.Mesh = mesh; model.Skins[mi] = skin;
        }
        for (int ci = 0; ci < clipCount; ci++)
        {
            Clip clip = new Clip { Name = ReadText(r), Duration = r.ReadSingle(), Frames = Count(r, 6000, "frame") };
            // The negated comparison also rejects a NaN duration; a clip needs at least two
            // frames.
            if (!(clip.Duration > 0) || clip.Frames < 2) throw new InvalidDataException("Invalid animation duration.");
            // checked throws OverflowException if Frames × nodeCount exceeds the int range,
            // instead of allocating an array of the wrong size.
            clip.Poses = new Pose[checked(clip.Frames * nodeCount)]; for (int p = 0; p < clip.Poses.Length; p++) clip.Poses[p] = ReadPose(r);
            model.Clips.Add(clip.Name, clip);
        }
        // The stream must end exactly after the last clip.
        if (r.BaseStream.Position != r.BaseStream.Length) throw new InvalidDataException("Unexpected data after model.");
        // The first mesh is the body. It is accepted as it is only with this exact vertex count
        // and these five material names in this order. Otherwise it is passed to
        // RaptorCheekIsolation.TryInstall, and the load fails only if that returns false.
        Skin body = model.Skins[0];
        if (body.Mesh.vertexCount != 52755 || body.Materials.Length != 5 || body.Materials[0] != "Raptor_Skin" || body.Materials[1] != "Mouth_Interior" || body.Materials[2] != "Raptor_MainEyes" || body.Materials[3] != "Raptor_Cheeks" || body.Materials[4] != "Raptor_Sapsucker_Belly")
        {
            if (!RaptorCheekIsolation.TryInstall(body)) throw new InvalidDataException("Unexpected raptor body topology/material mapping.");
        }
        // Each of these clip names must be present, or the load fails.
        foreach (string required in new[] { "Idle_Loop", "Walk_Creepy", "Run_Creepy", "Rage_Start", "Death_Flop", "Claw_Swipe_Combo" })
            if (!model.Clips.ContainsKey(required)) throw new InvalidDataException("Missing animation: " + required);
        return model;
    }
}
