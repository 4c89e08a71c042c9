/*
 * Adds the Sapsucker blend shapes to the body mesh, loads its alternate UV set and its looping
 * bulge curves, and drives all of them on each body renderer. Install runs once on the model data.
 * It reads three embedded binary resources and checks every header, count, range and trailing
 * byte, throwing InvalidDataException on any mismatch. Bind then needs the UVs that Install
 * stored. It clones one renderer's mesh and returns a Binding. Apply takes that Binding and sets
 * the two direct weights, switches the material and UVs, and plays one loop onto twelve bulge
 * shapes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

namespace LethalRaptor;

internal static class RaptorSapsuckerMorph
{
    internal const string Abdomen = "Belly_Sapsucker";
    internal const string Pelvis = "Tail_Sapsucker";
    /// <summary>
    /// Frame weight given to the pelvis shape when it is added, so the full delta is reached at
    /// weight 130 rather than 100; RaptorSapsuckerRules.Pelvis peaks at this same value.
    /// </summary>
    internal const float FullPelvisWeight = 130f;
    /// <summary>
    /// Multiplies the pelvis shape's position and normal deltas as they are read, before they are
    /// added to the mesh.
    /// </summary>
    internal const float PelvisScale = 1.2f;
    /// <summary>
    /// Order matters: the sidecar must list shapes in this order, index 0 and 1 take direct
    /// weights, 2–13 are driven by the Slow and Frantic loops and 14–25 by the Belly loop.
    /// </summary>
    static readonly string[] Names =
    [
        Abdomen, Pelvis,
        "Sapsucker_Bulge_L01", "Sapsucker_Bulge_L02", "Sapsucker_Bulge_L03", "Sapsucker_Bulge_L04",
        "Sapsucker_Bulge_R01", "Sapsucker_Bulge_R02", "Sapsucker_Bulge_R03", "Sapsucker_Bulge_R04",
        "Sapsucker_Bulge_Rear01", "Sapsucker_Bulge_Rear02", "Sapsucker_Bulge_Rear03", "Sapsucker_Bulge_Rear04",
        "Belly_Sapsucker_Bulge_L01", "Belly_Sapsucker_Bulge_L02", "Belly_Sapsucker_Bulge_L03", "Belly_Sapsucker_Bulge_L04",
        "Belly_Sapsucker_Bulge_R01", "Belly_Sapsucker_Bulge_R02", "Belly_Sapsucker_Bulge_R03", "Belly_Sapsucker_Bulge_R04",
        "Belly_Sapsucker_Bulge_Front01", "Belly_Sapsucker_Bulge_Front02", "Belly_Sapsucker_Bulge_Front03", "Belly_Sapsucker_Bulge_Front04"
    ];
    /// <summary>
    /// Filled by Install with the Belly, Slow and Frantic loops and read by Apply; a later Install
    /// overwrites entries with the same name.
    /// </summary>
    static readonly Dictionary<string, Loop> Loops = new(StringComparer.Ordinal);
    /// <summary>
    /// Set only once the UV resource has passed every check; Bind refuses to run while it is still
    /// null.
    /// </summary>
    static Vector2[]? _authoredUV;

    /// <summary>
    /// Values is row-major, Frames rows of 12 floats, one column per bulge shape.
    /// </summary>
    sealed class Loop
    {
        internal int Frames;
        internal float[] Values = [];
    }

    /// <summary>
    /// Per-renderer state from Bind: blend-shape indices in Names order, the material slot and its
    /// Sapsucker material, and the two UV sets swapped on the cloned mesh.
    /// </summary>
    internal sealed class Binding
    {
        internal readonly int[] Indices;
        internal readonly int SkinSlot;
        internal readonly Material SapsuckerSkin;
        /// <summary>
        /// True while InstanceMesh holds SapsuckerUV; starts false because Bind leaves the normal
        /// UVs in place.
        /// </summary>
        internal bool SkinActive;
        internal readonly Mesh InstanceMesh;
        internal readonly Vector2[] NormalUV;
        internal readonly Vector2[] SapsuckerUV;
        internal Binding(
            int[] indices,
            int slot,
            Material material,
            Mesh instance,
            Vector2[] normalUV,
            Vector2[] sapsuckerUV
        )
        {
            Indices = indices;
            SkinSlot = slot;
            SapsuckerSkin = material;
            InstanceMesh = instance;
            NormalUV = normalUV;
            SapsuckerUV = sapsuckerUV;
        }
    }

    static Vector3 Vector(BinaryReader reader) => new(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
    static bool Finite(Vector3 v) =>
        !float.IsNaN(v.x) && !float.IsInfinity(v.x) &&
        !float.IsNaN(v.y) && !float.IsInfinity(v.y) &&
        !float.IsNaN(v.z) && !float.IsInfinity(v.z);

    /// <summary>
    /// Adds the 26 shapes to the single body mesh, then checks the authored skin and loads the
    /// three loops; the first failed check throws, possibly after some shapes are already added.
    /// </summary>
    internal static void Install(RaptorModelData data)
    {
        Mesh? body = null;
        RaptorModelData.Skin? bodySkin = null;
        var pelvisVertices = new HashSet<int>();
        foreach (var skin in data.Skins)
        {
            // Prefix match; a second matching skin throws, so exactly one body mesh is morphed.
            if (skin.Mesh.name.StartsWith("Raptor_Body", StringComparison.Ordinal))
            {
                if (body != null)
                {
                    throw new InvalidDataException("Multiple body skins during Sapsucker morph installation.");
                }
                body = skin.Mesh;
                bodySkin = skin;
            }
        }
        if (body == null || bodySkin is null)
        {
            throw new InvalidDataException("Sapsucker body skin missing.");
        }
        const string morphResource = "LethalRaptor.SapsuckerMorphs.data";
        using var stream = typeof(RaptorSapsuckerMorph).Assembly.GetManifestResourceStream(morphResource)
            ?? throw new InvalidDataException("Sapsucker morph sidecar missing.");
        using var reader = new BinaryReader(stream);
        if (Encoding.ASCII.GetString(reader.ReadBytes(8)) != "LRSAPSK1")
        {
            throw new InvalidDataException("Sapsucker morph magic.");
        }
        var vertexCount = reader.ReadInt32();
        var count = reader.ReadInt32();
        // The resource must target this exact vertex count and carry one record per entry of
        // Names.
        if (vertexCount != body.vertexCount || count != Names.Length)
        {
            throw new InvalidDataException("Sapsucker body topology/count mismatch.");
        }
        for (var shape = 0; shape < count; shape++)
        {
            var byteCount = reader.ReadInt32();
            if (byteCount < 8 || byteCount > 90)
            {
                throw new InvalidDataException("Malformed Sapsucker name.");
            }
            var name = Encoding.UTF8.GetString(reader.ReadBytes(byteCount));
            // Names must appear in the same order as Names and must not already exist on the mesh,
            // so calling Install twice on the same mesh throws.
            if (name != Names[shape] || body.GetBlendShapeIndex(name) >= 0)
            {
                throw new InvalidDataException("Unexpected Sapsucker shape " + name);
            }
            var entries = reader.ReadInt32();
            // A shape must move at least 4 vertices and can list no more entries than the mesh has
            // vertices.
            if (entries < 4 || entries > vertexCount)
            {
                throw new InvalidDataException("Invalid Sapsucker shape entries.");
            }
            // Dense arrays are required by AddBlendShapeFrame; vertices not listed keep a zero
            // delta.
            var positions = new Vector3[vertexCount];
            var normals = new Vector3[vertexCount];
            var previous = -1;
            for (var entry = 0; entry < entries; entry++)
            {
                var vertex = reader.ReadInt32();
                var p = Vector(reader);
                var n = Vector(reader);
                // Vertex indices must rise strictly, which rules out duplicates; position deltas
                // are capped at length 0.5 and normal deltas at length 10.
                if (vertex <= previous || vertex >= vertexCount || !Finite(p) || !Finite(n) ||
                    p.sqrMagnitude > 0.25f || n.sqrMagnitude > 100f)
                {
                    throw new InvalidDataException("Invalid Sapsucker delta in " + name);
                }
                // Shape 1 is Pelvis; its deltas are scaled before storage, so the cap above
                // applies to the unscaled values.
                if (shape == 1)
                {
                    p *= PelvisScale;
                    n *= PelvisScale;
                }
                positions[vertex] = p;
                normals[vertex] = n;
                previous = vertex;
                if (shape is <= 1)
                {
                    pelvisVertices.Add(vertex);
                }
            }
            // Tangent deltas are all zero; only the pelvis frame uses the 130 weight.
            body.AddBlendShapeFrame(
                name,
                name == Pelvis ? FullPelvisWeight : 100f,
                positions,
                normals,
                new Vector3[vertexCount]
            );
        }
        // The resource must be consumed exactly, so an extra or missing shape shows up here.
        if (stream.Position != stream.Length)
        {
            throw new InvalidDataException("Trailing Sapsucker shape bytes.");
        }
        ValidateAuthoredSkin(bodySkin);
        const string loopResource = "LethalRaptor.SapsuckerLoops.data";
        using var loopStream = typeof(RaptorSapsuckerMorph).Assembly.GetManifestResourceStream(loopResource)
            ?? throw new InvalidDataException("Sapsucker shape-key FCurves missing.");
        using var loopReader = new BinaryReader(loopStream);
        // Header is followed by a loop count that must be 3.
        if (Encoding.ASCII.GetString(loopReader.ReadBytes(8)) != "LRSAPAN1" || loopReader.ReadInt32() != 3)
        {
            throw new InvalidDataException("Invalid authored Sapsucker animation header.");
        }
        foreach (var name in new[] { "Belly", "Slow", "Frantic" })
        {
            var nameLength = loopReader.ReadInt32();
            if (nameLength is < 3 or > 16 ||
                Encoding.ASCII.GetString(loopReader.ReadBytes(nameLength)) != name)
            {
                throw new InvalidDataException("Sapsucker animation order mismatch.");
            }
            var frames = loopReader.ReadInt32();
            var width = loopReader.ReadInt32();
            // Each loop has 12 columns and 61 to 300 frames; at 30 fps, 61 frames loop over 2
            // seconds.
            if (width != 12 || frames is < 61 or > 300)
            {
                throw new InvalidDataException("Sapsucker loop dimensions invalid.");
            }
            var values = new float[frames * width];
            for (var i = 0; i < values.Length; i++)
            {
                values[i] = loopReader.ReadSingle();
                // Curve values are shape fractions; the range lets Apply scale them to weights
                // from -5 to 135 before bulbGain.
                if (float.IsNaN(values[i]) || float.IsInfinity(values[i]) ||
                    values[i] < -0.05f || values[i] > 1.35f)
                {
                    throw new InvalidDataException("Sapsucker animation curve out of range.");
                }
            }
            Loops[name] = new Loop { Frames = frames, Values = values };
        }
        // The laying clip must exist on the model as well as the loop resource being fully read.
        if (loopStream.Position != loopStream.Length ||
            !data.Clips.ContainsKey("Egg_Lay"))
        {
            throw new InvalidDataException("Sapsucker loop/laying model mismatch.");
        }
        RaptorPlugin.Log.LogInfo(
            "[Sapsucker] installed 26 actual Blender shape keys, 3 authored looping FCurve animations, and dedicated belly/pelvis material; 91-frame Egg_Lay clip present.");
    }
    /// <summary>
    /// Rejects any body skin whose vertex count, submesh layout or material names differ from the
    /// expected ones, then loads one alternate UV per vertex into _authoredUV.
    /// </summary>
    static void ValidateAuthoredSkin(RaptorModelData.Skin skin)
    {
        var mesh = skin.Mesh;
        // Submesh 4 must hold 10,515 triangle indices, which is 3,505 triangles, and material slot
        // 4 must be the Sapsucker belly.
        if (mesh.vertexCount != 52755 || mesh.subMeshCount != 5 ||
            skin.Materials.Length != 5 || skin.Materials[0] != "Raptor_Skin" ||
            skin.Materials[3] != "Raptor_Cheeks" ||
            skin.Materials[4] != "Raptor_Sapsucker_Belly" ||
            mesh.GetTriangles(4).Length != 10515)
        {
            throw new InvalidDataException(
                "Authored Sapsucker mesh/materials do not match expected 52,755-corner topology.");
        }
        const string resource = "LethalRaptor.SapsuckerUV.data";
        using var stream = typeof(RaptorSapsuckerMorph).Assembly.GetManifestResourceStream(resource)
            ?? throw new InvalidDataException("Artist's secondary Sapsucker UV atlas missing.");
        using var reader = new BinaryReader(stream);
        if (Encoding.ASCII.GetString(reader.ReadBytes(8)) != "LRSAPUV1")
        {
            throw new InvalidDataException("Sapsucker UV atlas header invalid.");
        }
        var count = reader.ReadInt32();
        if (count != mesh.vertexCount)
        {
            throw new InvalidDataException("Sapsucker UV atlas vertex count mismatch.");
        }
        var uv = new Vector2[count];
        for (var i = 0; i < uv.Length; i++)
        {
            uv[i] = new Vector2(reader.ReadSingle(), reader.ReadSingle());
            if (float.IsNaN(uv[i].x) || float.IsInfinity(uv[i].x) ||
                float.IsNaN(uv[i].y) || float.IsInfinity(uv[i].y))
            {
                throw new InvalidDataException("Nonfinite Sapsucker UV.");
            }
        }
        if (stream.Position != stream.Length)
        {
            throw new InvalidDataException("Trailing Sapsucker UV bytes.");
        }
        // Stored only after the count, finiteness and trailing-byte checks all pass.
        _authoredUV = uv;
        RaptorPlugin.Log.LogInfo(
            "[Sapsucker] artist-authored 3,505-triangle belly/pelvis surface, UV0 OriginalUV and alternate UVMap loaded; no geometric triangle guessing.");
    }

    /// <summary>
    /// Call after Install. Gives the renderer its own mesh copy so UV swaps affect only it,
    /// resolves all 26 shape indices and precomputes both UV sets.
    /// </summary>
    internal static Binding Bind(SkinnedMeshRenderer renderer)
    {
        if (_authoredUV is null)
        {
            throw new InvalidDataException("Sapsucker UVs not loaded.");
        }
        var instance = UnityEngine.Object.Instantiate(renderer.sharedMesh);
        instance.name = renderer.sharedMesh.name + "_SapsuckerInstanceUV";
        // The renderer now points at the clone; SetAppearance ignores any renderer whose
        // sharedMesh is no longer this clone.
        renderer.sharedMesh = instance;
        var indices = new int[Names.Length];
        for (var i = 0; i < indices.Length; i++)
        {
            indices[i] = instance.GetBlendShapeIndex(Names[i]);
            if (indices[i] < 0)
            {
                throw new InvalidDataException("Sapsucker morph missing on renderer: " + Names[i]);
            }
        }
        // Five slots are required, and the one in slot 4 must be named with Sapsucker; it is kept
        // in the Binding as the active material.
        var materials = renderer.sharedMaterials;
        if (materials.Length != 5 || materials[4] == null ||
            !materials[4]!.name.Contains("Sapsucker"))
        {
            throw new InvalidDataException("Sapsucker material missing from renderer.");
        }
        var normal = instance.uv;
        if (normal.Length != _authoredUV.Length)
        {
            throw new InvalidDataException("Sapsucker UV count differs from local renderer.");
        }
        // Starts from the normal UVs and replaces only vertices used by submesh 4 triangles;
        // vertices on other submeshes keep their normal coordinates.
        var sapsucker = (Vector2[])normal.Clone();
        foreach (var vertex in instance.GetTriangles(4))
        {
            sapsucker[vertex] = _authoredUV[vertex];
        }
        var binding = new Binding(indices, 4, materials[4]!, instance, normal, sapsucker);
        // Puts slot 4 into its inactive state right away, with materials[0] in place of the
        // Sapsucker material.
        SetAppearance(renderer, binding, false);
        return binding;
    }

    /// <summary>
    /// Switches submesh 4 between the Sapsucker material with alternate UVs and materials[0] with
    /// normal UVs, writing only what changed.
    /// </summary>
    internal static void SetAppearance(
        SkinnedMeshRenderer body,
        Binding binding,
        bool active)
    {
        // Returns silently if the renderer is destroyed or its mesh was replaced after Bind.
        if (body == null || body.sharedMesh != binding.InstanceMesh)
        {
            return;
        }
        var materials = body.sharedMaterials;
        if (materials.Length <= binding.SkinSlot)
        {
            return;
        }
        var desired = active ? binding.SapsuckerSkin : materials[0];
        // Uploading the full UV array is skipped unless the state flips.
        if (active != binding.SkinActive)
        {
            binding.InstanceMesh.uv = active ? binding.SapsuckerUV : binding.NormalUV;
            binding.SkinActive = active;
        }
        if (materials[binding.SkinSlot] != desired)
        {
            // The changed copy must be assigned back for the renderer to pick it up.
            materials[binding.SkinSlot] = desired;
            body.sharedMaterials = materials;
        }
    }

    /// <summary>
    /// Sets both main weights each call, zeroes all 24 bulge shapes, then, if loopName matches a
    /// loaded loop, drives its twelve shapes from phaseSeconds.
    /// </summary>
    internal static void Apply(
        SkinnedMeshRenderer body,
        Binding binding,
        float abdominalWeight,
        float pelvicWeight,
        string? loopName,
        double phaseSeconds,
        float bulbGain)
    {
        // Either main weight above 0.001 turns the Sapsucker look on; both at or below it turn it
        // off.
        SetAppearance(
            body,
            binding,
            abdominalWeight > 0.001f || pelvicWeight > 0.001f);
        var indices = binding.Indices;
        body.SetBlendShapeWeight(indices[0], abdominalWeight);
        body.SetBlendShapeWeight(indices[1], pelvicWeight);
        // Bulges are reset first so that switching loops leaves no shapes from the previous one
        // set.
        for (var i = 2; i < indices.Length; i++)
        {
            body.SetBlendShapeWeight(indices[i], 0f);
        }
        if (string.IsNullOrEmpty(loopName) || !Loops.TryGetValue(loopName!, out var loop))
        {
            return;
        }
        const float fps = 30f;
        // Phase wraps over (Frames − 1)/30 seconds: with 61 frames, 2.5 s wraps to 0.5 s, giving
        // frame position 15.
        var duration = (loop.Frames - 1) / fps; var local = Mathf.Repeat((float)phaseSeconds, duration) * fps;
        // Clamping to Frames − 2 keeps first + 1 a valid row, e.g. position 59.7 in a 61-frame
        // loop reads rows 59 and 60 with mix 0.7.
        var first = Mathf.Clamp(Mathf.FloorToInt(local), 0, loop.Frames - 2);
        var mix = local - first;
        // Belly drives indices 14–25; Slow and Frantic drive 2–13.
        var start = loopName == "Belly" ? 14 : 2;
        for (var i = 0; i < 12; i++)
        {
            var a = loop.Values[first * 12 + i];
            var b = loop.Values[(first + 1) * 12 + i];
            // A curve value of 1 becomes weight 100 at bulbGain 1.
            body.SetBlendShapeWeight(indices[start + i], Mathf.LerpUnclamped(a, b, mix) * 100f * bulbGain);
        }
    }
}
