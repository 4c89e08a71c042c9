// Stand-in for UnityEngine's rendering types (renderers, materials, shaders, textures, lights, cameras, UI canvases); they keep their data and nothing is drawn.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine {
public enum SkinQuality { Bone4 }
public enum LineAlignment { View }
public enum LightType { Point }
public enum LightShadows { None }
public enum TextureFormat { RGBA32 }
public enum TextureWrapMode { Repeat }
public enum FilterMode { Trilinear }

// Renderer state is replaced rather than written in place, so a shallow engine copy stays independent.
public class Renderer : Component {
    Material[] _materials = Array.Empty<Material>();
    MaterialPropertyBlock _block;
    MaterialPropertyBlock[] _slotBlocks = Array.Empty<MaterialPropertyBlock>();

    public bool enabled { get; set; } = true;
    public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
    public bool receiveShadows { get; set; } = true;
    public int rendererPriority { get; set; }
    public Bounds bounds => ComputeBounds();

    internal virtual Bounds ComputeBounds() => new Bounds(transform.position, Vector3.zero);

    internal static Bounds ToWorld(Bounds local, Matrix4x4 m) {
        Vector3 c = m.MultiplyPoint3x4(local.center), e = local.extents;
        var extents = new Vector3(
            Math.Abs(m.m00) * e.x + Math.Abs(m.m01) * e.y + Math.Abs(m.m02) * e.z,
            Math.Abs(m.m10) * e.x + Math.Abs(m.m11) * e.y + Math.Abs(m.m12) * e.z,
            Math.Abs(m.m20) * e.x + Math.Abs(m.m21) * e.y + Math.Abs(m.m22) * e.z);
        return new Bounds(c, extents * 2f);
    }

    public Material sharedMaterial {
        get => _materials.Length > 0 ? _materials[0] : null;
        set {
            var materials = _materials.Length > 0 ? (Material[])_materials.Clone() : new Material[1];
            materials[0] = value;
            _materials = materials;
        }
    }

    public Material[] sharedMaterials {
        get => (Material[])_materials.Clone();
        set => _materials = value == null ? Array.Empty<Material>() : (Material[])value.Clone();
    }

    public void GetPropertyBlock(MaterialPropertyBlock properties) {
        if (properties == null) throw new ArgumentNullException(nameof(properties));
        properties.CopyFrom(_block);
    }

    public void GetPropertyBlock(MaterialPropertyBlock properties, int materialIndex) {
        if (properties == null) throw new ArgumentNullException(nameof(properties));
        properties.CopyFrom(materialIndex >= 0 && materialIndex < _slotBlocks.Length ? _slotBlocks[materialIndex] : null);
    }

    public void SetPropertyBlock(MaterialPropertyBlock properties) {
        _block = properties == null ? null : new MaterialPropertyBlock(properties);
    }

    public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex) {
        if (materialIndex < 0) throw new ArgumentOutOfRangeException(nameof(materialIndex));
        var blocks = new MaterialPropertyBlock[Math.Max(_slotBlocks.Length, materialIndex + 1)];
        Array.Copy(_slotBlocks, blocks, _slotBlocks.Length);
        blocks[materialIndex] = properties == null ? null : new MaterialPropertyBlock(properties);
        _slotBlocks = blocks;
    }
}

public class MeshRenderer : Renderer {
    internal override Bounds ComputeBounds() {
        Mesh mesh = GetComponent<MeshFilter>()?.sharedMesh;
        return mesh == null ? base.ComputeBounds() : ToWorld(mesh.bounds, transform.localToWorldMatrix);
    }
}

public class SkinnedMeshRenderer : Renderer {
    Mesh _mesh;
    Transform[] _bones = Array.Empty<Transform>();
    float[] _weights = Array.Empty<float>();

    public Mesh sharedMesh {
        get => _mesh;
        set { _mesh = value; if (value != null) localBounds = value.bounds; }
    }

    public Transform[] bones {
        get => (Transform[])_bones.Clone();
        set => _bones = value == null ? Array.Empty<Transform>() : (Transform[])value.Clone();
    }

    public Transform rootBone { get; set; }
    public SkinQuality quality { get; set; }
    public bool updateWhenOffscreen { get; set; }
    public Bounds localBounds { get; set; }

    internal override Bounds ComputeBounds() => ToWorld(localBounds, (rootBone != null ? rootBone : transform).localToWorldMatrix);

    public float GetBlendShapeWeight(int index) => index >= 0 && index < _weights.Length ? _weights[index] : 0f;

    // Indices outside the current mesh's blend shapes are ignored.
    public void SetBlendShapeWeight(int index, float value) {
        if (_mesh == null || index < 0 || index >= _mesh.blendShapeCount || GetBlendShapeWeight(index) == value) return;
        var weights = new float[Math.Max(_weights.Length, _mesh.blendShapeCount)];
        Array.Copy(_weights, weights, _weights.Length);
        weights[index] = value;
        _weights = weights;
    }

    // Blend shapes, then linear blend skinning with the bones' current poses; the result is in this
    // renderer's local space, as Unity's BakeMesh.
    public void BakeMesh(Mesh mesh) {
        if (mesh == null) throw new ArgumentNullException(nameof(mesh));
        Mesh source = _mesh;
        if (source == null) { mesh.SetBaked(new Mesh(), Array.Empty<Vector3>(), Array.Empty<Vector3>()); return; }
        var positions = (Vector3[])source.sharedVertices.Clone();
        var normals = (Vector3[])source.sharedNormals.Clone();
        source.ApplyBlendShapes(_weights, positions, normals.Length == positions.Length ? normals : new Vector3[positions.Length]);
        Transform self = transform;
        Matrix4x4 toLocal = self.worldToLocalMatrix;
        Quaternion toLocalRotation = Quaternion.Inverse(self.rotation);
        BoneWeight[] weights = source.sharedBoneWeights;
        Matrix4x4[] binds = source.sharedBindposes;
        Matrix4x4 ownMatrix = self.localToWorldMatrix;
        bool skinned = _bones.Length > 0 && weights.Length == positions.Length;
        Matrix4x4[] skin = null;
        if (skinned) {
            skin = new Matrix4x4[_bones.Length];
            for (int i = 0; i < skin.Length; i++)
                skin[i] = _bones[i] != null && i < binds.Length ? _bones[i].localToWorldMatrix * binds[i] : ownMatrix;
        }
        for (int v = 0; v < positions.Length; v++) {
            Vector3 p = positions[v];
            Vector3 world;
            Vector3 normal = v < normals.Length ? normals[v] : Vector3.zero;
            if (skinned) {
                BoneWeight w = weights[v];
                world = Skin(skin, w.boneIndex0, p) * w.weight0 + Skin(skin, w.boneIndex1, p) * w.weight1
                    + Skin(skin, w.boneIndex2, p) * w.weight2 + Skin(skin, w.boneIndex3, p) * w.weight3;
                if (v < normals.Length)
                    normal = SkinVector(skin, w.boneIndex0, normal) * w.weight0 + SkinVector(skin, w.boneIndex1, normal) * w.weight1
                        + SkinVector(skin, w.boneIndex2, normal) * w.weight2 + SkinVector(skin, w.boneIndex3, normal) * w.weight3;
            } else {
                world = ownMatrix.MultiplyPoint3x4(p);
                normal = self.rotation * normal;
            }
            positions[v] = toLocal.MultiplyPoint3x4(world);
            if (v < normals.Length) normals[v] = (toLocalRotation * normal).normalized;
        }
        mesh.SetBaked(source, positions, normals);
    }

    static Vector3 Skin(Matrix4x4[] skin, int bone, Vector3 p) => bone >= 0 && bone < skin.Length ? skin[bone].MultiplyPoint3x4(p) : Vector3.zero;
    static Vector3 SkinVector(Matrix4x4[] skin, int bone, Vector3 n) => bone >= 0 && bone < skin.Length ? skin[bone].MultiplyVector(n) : Vector3.zero;
}

public sealed class MeshFilter : Component {
    public Mesh sharedMesh { get; set; }
}

public sealed class LineRenderer : Renderer {
    Vector3[] _positions = { Vector3.zero, new Vector3(0f, 0f, 1f) };

    public bool useWorldSpace { get; set; } = true;
    public LineAlignment alignment { get; set; } = LineAlignment.View;
    public float startWidth { get; set; } = 1f;
    public float endWidth { get; set; } = 1f;
    public Color startColor { get; set; } = Color.white;
    public Color endColor { get; set; } = Color.white;
    public int numCapVertices { get; set; }

    /// <summary>
    /// positionCount can only be set in this stub; Unity's LineRenderer.positionCount can also be
    /// read.
    /// </summary>
    public int positionCount {
        set {
            var positions = new Vector3[Math.Max(0, value)];
            Array.Copy(_positions, positions, Math.Min(positions.Length, _positions.Length));
            _positions = positions;
        }
    }

    public void SetPosition(int index, Vector3 position) {
        if (index < 0 || index >= _positions.Length) { Debug.LogError("LineRenderer.SetPosition index out of bounds!"); return; }
        var positions = (Vector3[])_positions.Clone();
        positions[index] = position;
        _positions = positions;
    }

    internal override Bounds ComputeBounds() {
        if (_positions.Length == 0) return base.ComputeBounds();
        Bounds result = default;
        for (int i = 0; i < _positions.Length; i++) {
            Vector3 p = useWorldSpace ? _positions[i] : transform.TransformPoint(_positions[i]);
            if (i == 0) result = new Bounds(p, Vector3.zero); else result.Encapsulate(p);
        }
        result.Expand(Math.Max(startWidth, endWidth));
        return result;
    }
}

public sealed class Shader : Object {
    static readonly Dictionary<string, Shader> s_found = new Dictionary<string, Shader>();

    Shader() { }

    // Any name is found: the shader assets themselves can't be had, so a named stand-in is returned.
    public static Shader Find(string name) {
        if (name == null) throw new ArgumentNullException(nameof(name));
        if (!s_found.TryGetValue(name, out Shader shader) || shader == null) s_found[name] = shader = new Shader { name = name };
        return shader;
    }

    /// <summary>
    /// Always true in this stub, whereas Unity reports whether the current graphics device can run
    /// the shader.
    /// </summary>
    public bool isSupported => true;
}

// Property values are kept by name: floats as float, colors and vectors as Vector4, textures as Texture.
// Values are replaced, not written in place, so a shallow engine copy stays independent. Keywords
// only pick shader variants, and nothing is drawn here, so they are not kept.
public class Material : Object {
    Dictionary<string, object> _values = new Dictionary<string, object>();
    Shader _shader;

    public Material(Shader shader) {
        if (shader == null) throw new ArgumentNullException(nameof(shader));
        _shader = shader;
        name = "";
    }

    public Material(Material source) {
        if (source == null) throw new ArgumentNullException(nameof(source));
        _shader = source._shader;
        _values = new Dictionary<string, object>(source._values);
        name = source.name;
    }

    public Shader shader => _shader;

    public void EnableKeyword(string keyword) { }
    public void DisableKeyword(string keyword) { }

    void Put(string name, object value) => _values = new Dictionary<string, object>(_values) { [name] = value };
    object Get(string name) => _values.TryGetValue(name, out object value) ? value : null;

    /// <summary>
    /// True here only for names given a value through this material's setters or copied from its
    /// source material; Unity asks the shader, so a property the shader declares counts even if it
    /// was never set.
    /// </summary>
    public bool HasProperty(string name) => _values.ContainsKey(name);

    public void SetFloat(string name, float value) => Put(name, value);
    /// <summary>
    /// A name with no float stored gives 0 here; in Unity a property the shader declares but that
    /// was never set gives the shader's default value.
    /// </summary>
    public float GetFloat(string name) => Get(name) is float f ? f : 0f;

    public void SetColor(string name, Color value) => Put(name, new Vector4(value.r, value.g, value.b, value.a));

    public void SetVector(string name, Vector4 value) => Put(name, value);

    public void SetTexture(string name, Texture value) => Put(name, value);
    public Texture GetTexture(string name) => Get(name) as Texture;

    // Scale and offset live in the "<name>_ST" vector (scale xy, offset zw), as in Unity.
    Vector4 ST(string name) => _values.TryGetValue(name + "_ST", out object v) ? (Vector4)v : new Vector4(1f, 1f, 0f, 0f);
    public void SetTextureScale(string name, Vector2 value) { Vector4 st = ST(name); SetVector(name + "_ST", new Vector4(value.x, value.y, st.z, st.w)); }
    public void SetTextureOffset(string name, Vector2 value) { Vector4 st = ST(name); SetVector(name + "_ST", new Vector4(st.x, st.y, value.x, value.y)); }
}

public sealed class MaterialPropertyBlock {
    readonly Dictionary<string, object> _values = new Dictionary<string, object>();

    public MaterialPropertyBlock() { }
    internal MaterialPropertyBlock(MaterialPropertyBlock source) { CopyFrom(source); }

    internal void CopyFrom(MaterialPropertyBlock source) {
        _values.Clear();
        if (source != null) foreach (var pair in source._values) _values[pair.Key] = pair.Value;
    }

    public bool isEmpty => _values.Count == 0;
    public void Clear() => _values.Clear();

    public void SetTexture(string name, Texture value) => _values[name] = value;
    public Texture GetTexture(string name) => _values.TryGetValue(name, out object value) ? value as Texture : null;
}

public class Texture : Object {
    public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
    public FilterMode filterMode { get; set; }
}

// Pixels are not decoded or kept; the sampling settings are.
public sealed class Texture2D : Texture {
    static Texture2D s_white;

    /// <summary>
    /// The size, format and mip flag are checked or ignored and never kept, so this texture has no
    /// width or height, unlike Unity's Texture2D.
    /// </summary>
    public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) {
        if (width <= 0 || height <= 0) throw new ArgumentException("Texture dimensions must be positive.");
        name = "";
    }

    public static Texture2D whiteTexture {
        get {
            if (s_white == null) s_white = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "UnityWhite" };
            return s_white;
        }
    }
}

// Only PNG is recognised: the size in its IHDR chunk is checked; other data is refused.
public static class ImageConversion {
    static readonly byte[] PngSignature = { 137, 80, 78, 71, 13, 10, 26, 10 };

    public static bool LoadImage(this Texture2D tex, byte[] data) => LoadImage(tex, data, false);

    /// <summary>
    /// When the header passes, true is returned but tex is left as it was and markNonReadable is
    /// ignored; Unity loads the pixels into tex and resizes it to the image.
    /// </summary>
    public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable) {
        if (tex == null) throw new ArgumentNullException(nameof(tex));
        if (data == null) throw new ArgumentNullException(nameof(data));
        if (data.Length < 33) return false;
        for (int i = 0; i < PngSignature.Length; i++) if (data[i] != PngSignature[i]) return false;
        if (BigEndian(data, 8) != 13 || data[12] != 'I' || data[13] != 'H' || data[14] != 'D' || data[15] != 'R') return false;
        long width = BigEndian(data, 16), height = BigEndian(data, 20);
        return width > 0 && height > 0 && width <= int.MaxValue && height <= int.MaxValue;
    }

    static long BigEndian(byte[] data, int at) => ((long)data[at] << 24) | ((long)data[at + 1] << 16) | ((long)data[at + 2] << 8) | data[at + 3];
}

public class RenderTexture : Texture {
    public RenderTexture(int width, int height, int depth) {
        if (width <= 0 || height <= 0) throw new ArgumentException("RenderTexture dimensions must be positive.");
        name = "";
    }
}

public sealed class Sprite : Object { }

public sealed class Light : Behaviour {
    public LightType type { get; set; } = LightType.Point;
    public LightShadows shadows { get; set; } = LightShadows.None;
    public Color color { get; set; } = Color.white;
    public float intensity { get; set; } = 1f;
    public float range { get; set; } = 10f;
}

public sealed class Camera : Behaviour {
    // Perspective projection with a 60° vertical view at 16:9: x, y in 0..1 across the view, z the
    // distance in front of the camera.
    public Vector3 WorldToViewportPoint(Vector3 position) {
        Transform t = transform;
        Vector3 local = Quaternion.Inverse(t.rotation) * (position - t.position);
        // These stay fixed whatever the camera's settings, whereas Unity uses the camera's own
        // fieldOfView and aspect.
        float halfHeight = (float)Math.Tan(60f * 0.5f * Math.PI / 180.0), aspect = 16f / 9f;
        if (local.z == 0f) return new Vector3(0.5f, 0.5f, 0f);
        float x = local.x / (local.z * halfHeight * aspect);
        float y = local.y / (local.z * halfHeight);
        return new Vector3(x * 0.5f + 0.5f, y * 0.5f + 0.5f, local.z);
    }
}

public enum RenderMode { ScreenSpaceOverlay }

// A UI canvas keeps its settings; nothing is drawn.
public sealed class Canvas : Behaviour {
    public RenderMode renderMode { get; set; }
    public int sortingOrder { get; set; }
}
}

namespace UnityEngine.Rendering {
public enum ShadowCastingMode { Off, On }
public enum IndexFormat { UInt16, UInt32 }
}
