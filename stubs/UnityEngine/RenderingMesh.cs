// Stand-in for UnityEngine.Mesh: keeps vertex data, submeshes and blend shapes; nothing is uploaded or drawn.
using System;
using UnityEngine.Rendering;

namespace UnityEngine {
// Arrays are copied in and out as Unity does and replaced, never written in place, so a shallow
// engine copy (Instantiate) stays independent of its source.
public sealed class Mesh : Object {
    sealed class BlendShape {
        public string name;
        public float[] weights;
        public Vector3[][] vertices, normals, tangents;
    }

    Vector3[] _vertices = Array.Empty<Vector3>();
    Vector3[] _normals = Array.Empty<Vector3>();
    /// <summary>
    /// This stub has no tangents property to read or write, unlike Unity's Mesh; only
    /// RecalculateTangents, SetBaked and a vertex count change in the vertices setter alter this
    /// array.
    /// </summary>
    Vector4[] _tangents = Array.Empty<Vector4>();
    Vector2[] _uv = Array.Empty<Vector2>();
    BoneWeight[] _boneWeights = Array.Empty<BoneWeight>();
    Matrix4x4[] _bindposes = Array.Empty<Matrix4x4>();
    int[][] _submeshes = { Array.Empty<int>() };
    BlendShape[] _shapes = Array.Empty<BlendShape>();

    public Mesh() { name = ""; }

    public IndexFormat indexFormat { get; set; } = IndexFormat.UInt16;
    public Bounds bounds { get; set; }
    public int vertexCount => _vertices.Length;

    public Vector3[] vertices {
        get => (Vector3[])_vertices.Clone();
        set {
            value = value ?? Array.Empty<Vector3>();
            if (indexFormat == IndexFormat.UInt16 && value.Length > 65535) {
                Debug.LogError("Mesh.vertices is too large. A mesh may not have more than 65535 vertices.");
                return;
            }
            int count = value.Length;
            if (count != _vertices.Length) {
                _normals = Fit(_normals, count);
                _tangents = Fit(_tangents, count);
                _uv = Fit(_uv, count);
                _boneWeights = Fit(_boneWeights, count);
                _shapes = Array.Empty<BlendShape>();
            }
            _vertices = (Vector3[])value.Clone();
        }
    }

    /// <summary>
    /// normals can only be set in this stub; Unity's Mesh.normals also has a getter that returns a
    /// copy.
    /// </summary>
    public Vector3[] normals { set => _normals = Attribute(value, _normals, "normals"); }
    public Vector2[] uv { get => (Vector2[])_uv.Clone(); set => _uv = Attribute(value, _uv, "uv"); }
    public BoneWeight[] boneWeights { get => (BoneWeight[])_boneWeights.Clone(); set => _boneWeights = Attribute(value, _boneWeights, "boneWeights"); }
    public Matrix4x4[] bindposes {
        get => (Matrix4x4[])_bindposes.Clone();
        set => _bindposes = value == null ? Array.Empty<Matrix4x4>() : (Matrix4x4[])value.Clone();
    }

    static T[] Fit<T>(T[] array, int count) {
        if (array.Length == 0 || array.Length == count) return array;
        var resized = new T[count];
        Array.Copy(array, resized, Math.Min(count, array.Length));
        return resized;
    }

    T[] Attribute<T>(T[] value, T[] current, string what) {
        if (value == null || value.Length == 0) return Array.Empty<T>();
        if (value.Length != _vertices.Length) {
            Debug.LogError($"Mesh.{what} is out of bounds. The supplied array needs to be the same size as the Mesh.vertices array.");
            return current;
        }
        return (T[])value.Clone();
    }

    public int subMeshCount {
        get => _submeshes.Length;
        set {
            if (value < 0) throw new ArgumentException("subMeshCount can't be negative");
            var resized = new int[value][];
            for (int i = 0; i < value; i++) resized[i] = i < _submeshes.Length ? _submeshes[i] : Array.Empty<int>();
            _submeshes = resized;
        }
    }

    /// <summary>
    /// triangles can only be set in this stub; Unity's Mesh.triangles also has a getter.
    /// </summary>
    public int[] triangles {
        set {
            if (!ValidTriangles(value, 0)) return;
            _submeshes = new[] { (int[])value.Clone() };
            RecalculateBounds();
        }
    }

    bool ValidTriangles(int[] indices, int baseVertex) {
        if (indices == null) throw new ArgumentNullException("triangles");
        if (indices.Length % 3 != 0) {
            Debug.LogError("Failed setting triangles. The number of supplied triangle indices must be a multiple of 3.");
            return false;
        }
        foreach (int index in indices) {
            long vertex = (long)index + baseVertex;
            if (vertex < 0 || vertex >= _vertices.Length) {
                Debug.LogError($"Failed setting triangles. Some indices are referencing out of bounds vertices. IndexCount: {indices.Length}, VertexCount: {_vertices.Length}");
                return false;
            }
        }
        return true;
    }

    bool ValidSubmesh(int submesh) {
        if (submesh >= 0 && submesh < _submeshes.Length) return true;
        Debug.LogError($"Failed getting or setting triangles. Submesh index {submesh} is out of bounds.");
        return false;
    }

    public void SetTriangles(int[] triangles, int submesh, bool calculateBounds = true, int baseVertex = 0) {
        if (!ValidSubmesh(submesh) || !ValidTriangles(triangles, baseVertex)) return;
        var indices = new int[triangles.Length];
        for (int i = 0; i < indices.Length; i++) indices[i] = triangles[i] + baseVertex;
        var submeshes = (int[][])_submeshes.Clone();
        submeshes[submesh] = indices;
        _submeshes = submeshes;
        if (calculateBounds) RecalculateBounds();
    }

    public int[] GetTriangles(int submesh) => ValidSubmesh(submesh) ? (int[])_submeshes[submesh].Clone() : Array.Empty<int>();

    // Nothing is uploaded, so there is no buffer to mark.
    public void MarkDynamic() { }

    public void RecalculateBounds() {
        if (_vertices.Length == 0) { bounds = new Bounds(Vector3.zero, Vector3.zero); return; }
        Vector3 min = _vertices[0], max = _vertices[0];
        foreach (Vector3 v in _vertices) {
            if (v.x < min.x) min.x = v.x; if (v.y < min.y) min.y = v.y; if (v.z < min.z) min.z = v.z;
            if (v.x > max.x) max.x = v.x; if (v.y > max.y) max.y = v.y; if (v.z > max.z) max.z = v.z;
        }
        bounds = new Bounds((min + max) * 0.5f, max - min);
    }

    // Area-weighted face normals summed per vertex index (vertices are not merged by position).
    public void RecalculateNormals() {
        var result = new Vector3[_vertices.Length];
        foreach (int[] sub in _submeshes) {
            for (int t = 0; t + 2 < sub.Length; t += 3) {
                int a = sub[t], b = sub[t + 1], c = sub[t + 2];
                Vector3 face = Vector3.Cross(_vertices[b] - _vertices[a], _vertices[c] - _vertices[a]);
                result[a] += face; result[b] += face; result[c] += face;
            }
        }
        for (int i = 0; i < result.Length; i++) result[i] = result[i].normalized;
        _normals = result;
    }

    public void RecalculateTangents() {
        int count = _vertices.Length;
        if (count == 0 || _uv.Length != count || _normals.Length != count) return;
        var sDir = new Vector3[count];
        var tDir = new Vector3[count];
        foreach (int[] sub in _submeshes) {
            for (int t = 0; t + 2 < sub.Length; t += 3) {
                int a = sub[t], b = sub[t + 1], c = sub[t + 2];
                Vector3 e1 = _vertices[b] - _vertices[a], e2 = _vertices[c] - _vertices[a];
                Vector2 w1 = _uv[b] - _uv[a], w2 = _uv[c] - _uv[a];
                float det = w1.x * w2.y - w2.x * w1.y;
                if (Math.Abs(det) < 1e-12f) continue;
                float r = 1f / det;
                Vector3 s = (e1 * w2.y - e2 * w1.y) * r;
                Vector3 u = (e2 * w1.x - e1 * w2.x) * r;
                sDir[a] += s; sDir[b] += s; sDir[c] += s;
                tDir[a] += u; tDir[b] += u; tDir[c] += u;
            }
        }
        var result = new Vector4[count];
        for (int i = 0; i < count; i++) {
            Vector3 n = _normals[i];
            Vector3 tangent = (sDir[i] - n * Vector3.Dot(n, sDir[i])).normalized;
            float w = Vector3.Dot(Vector3.Cross(n, sDir[i]), tDir[i]) < 0f ? -1f : 1f;
            result[i] = new Vector4(tangent.x, tangent.y, tangent.z, w);
        }
        _tangents = result;
    }

    public int blendShapeCount => _shapes.Length;

    public int GetBlendShapeIndex(string blendShapeName) {
        for (int i = 0; i < _shapes.Length; i++) if (_shapes[i].name == blendShapeName) return i;
        return -1;
    }

    public void AddBlendShapeFrame(string shapeName, float frameWeight, Vector3[] deltaVertices, Vector3[] deltaNormals, Vector3[] deltaTangents) {
        if (shapeName == null) throw new ArgumentNullException(nameof(shapeName));
        int count = _vertices.Length;
        if (deltaVertices == null || deltaVertices.Length != count) throw new ArgumentException("One delta per vertex is needed", nameof(deltaVertices));
        if (deltaNormals != null && deltaNormals.Length != count) throw new ArgumentException("One delta per vertex is needed", nameof(deltaNormals));
        if (deltaTangents != null && deltaTangents.Length != count) throw new ArgumentException("One delta per vertex is needed", nameof(deltaTangents));
        int index = GetBlendShapeIndex(shapeName);
        BlendShape old = index >= 0 ? _shapes[index] : null;
        int frames = old == null ? 0 : old.weights.Length;
        if (old != null && frameWeight <= old.weights[frames - 1]) {
            Debug.LogError($"Blend shape frame weight {frameWeight} for '{shapeName}' must be greater than the previous frame's weight.");
            return;
        }
        var shape = new BlendShape {
            name = shapeName,
            weights = Append(old?.weights, frameWeight),
            vertices = Append(old?.vertices, (Vector3[])deltaVertices.Clone()),
            normals = Append(old?.normals, StoredDeltas(deltaNormals)),
            tangents = Append(old?.tangents, StoredDeltas(deltaTangents))
        };
        if (index < 0) { _shapes = Append(_shapes, shape); return; }
        var shapes = (BlendShape[])_shapes.Clone();
        shapes[index] = shape;
        _shapes = shapes;
    }

    // All-zero normal/tangent deltas are kept as null to spare memory on large meshes.
    static Vector3[] StoredDeltas(Vector3[] deltas) {
        if (deltas == null) return null;
        foreach (Vector3 d in deltas) if (d.x != 0f || d.y != 0f || d.z != 0f) return (Vector3[])deltas.Clone();
        return null;
    }

    static T[] Append<T>(T[] array, T item) {
        int length = array == null ? 0 : array.Length;
        var result = new T[length + 1];
        if (length > 0) Array.Copy(array, result, length);
        result[length] = item;
        return result;
    }

    // Adds the weighted deltas (Unity's blend shape weights, frame weights on the same scale) to vertices and normals.
    internal void ApplyBlendShapes(float[] shapeWeights, Vector3[] positions, Vector3[] normalsOut) {
        for (int s = 0; s < _shapes.Length && s < shapeWeights.Length; s++) {
            float weight = shapeWeights[s];
            if (weight == 0f) continue;
            BlendShape shape = _shapes[s];
            int last = shape.weights.Length - 1;
            int upper = 0;
            while (upper < last && shape.weights[upper] < weight) upper++;
            if (upper == 0 && (last == 0 || weight <= shape.weights[0])) {
                float t = weight / shape.weights[0];
                AddScaled(positions, shape.vertices[0], t);
                AddScaled(normalsOut, shape.normals[0], t);
            } else {
                float t = (weight - shape.weights[upper - 1]) / (shape.weights[upper] - shape.weights[upper - 1]);
                AddScaled(positions, shape.vertices[upper - 1], 1f - t);
                AddScaled(positions, shape.vertices[upper], t);
                AddScaled(normalsOut, shape.normals[upper - 1], 1f - t);
                AddScaled(normalsOut, shape.normals[upper], t);
            }
        }
    }

    static void AddScaled(Vector3[] target, Vector3[] deltas, float scale) {
        if (deltas == null || target.Length != deltas.Length) return;
        for (int i = 0; i < target.Length; i++) target[i] += deltas[i] * scale;
    }

    internal Vector3[] sharedVertices => _vertices;
    internal Vector3[] sharedNormals => _normals;
    internal BoneWeight[] sharedBoneWeights => _boneWeights;
    internal Matrix4x4[] sharedBindposes => _bindposes;

    // Fills this mesh with a static snapshot (SkinnedMeshRenderer.BakeMesh): no skin, no blend shapes.
    internal void SetBaked(Mesh source, Vector3[] positions, Vector3[] normalsIn) {
        indexFormat = source.indexFormat;
        _vertices = positions;
        _normals = normalsIn;
        _tangents = source._tangents;
        _uv = source._uv;
        _boneWeights = Array.Empty<BoneWeight>();
        _bindposes = Array.Empty<Matrix4x4>();
        _submeshes = source._submeshes;
        _shapes = Array.Empty<BlendShape>();
        RecalculateBounds();
    }
}
}
