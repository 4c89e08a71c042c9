// Stand-in for UnityEngine's Matrix4x4, Color, Color32, Bounds, BoneWeight and Random: the real engine can't be had here.
using System;

namespace UnityEngine {
public struct Matrix4x4 {
    public float m00, m10, m20, m30;
    public float m01, m11, m21, m31;
    public float m02, m12, m22, m32;
    public float m03, m13, m23, m33;

    public Matrix4x4(Vector4 column0, Vector4 column1, Vector4 column2, Vector4 column3) {
        m00 = column0.x; m01 = column1.x; m02 = column2.x; m03 = column3.x;
        m10 = column0.y; m11 = column1.y; m12 = column2.y; m13 = column3.y;
        m20 = column0.z; m21 = column1.z; m22 = column2.z; m23 = column3.z;
        m30 = column0.w; m31 = column1.w; m32 = column2.w; m33 = column3.w;
    }

    public float this[int row, int column] {
        get => this[row + column * 4];
        set => this[row + column * 4] = value;
    }
    public float this[int index] {
        get {
            switch (index) {
                case 0: return m00;
                case 1: return m10;
                case 2: return m20;
                case 3: return m30;
                case 4: return m01;
                case 5: return m11;
                case 6: return m21;
                case 7: return m31;
                case 8: return m02;
                case 9: return m12;
                case 10: return m22;
                case 11: return m32;
                case 12: return m03;
                case 13: return m13;
                case 14: return m23;
                case 15: return m33;
                default: throw new IndexOutOfRangeException("A matrix index runs from 0 to 15.");
            }
        }
        set {
            switch (index) {
                case 0: m00 = value; break;
                case 1: m10 = value; break;
                case 2: m20 = value; break;
                case 3: m30 = value; break;
                case 4: m01 = value; break;
                case 5: m11 = value; break;
                case 6: m21 = value; break;
                case 7: m31 = value; break;
                case 8: m02 = value; break;
                case 9: m12 = value; break;
                case 10: m22 = value; break;
                case 11: m32 = value; break;
                case 12: m03 = value; break;
                case 13: m13 = value; break;
                case 14: m23 = value; break;
                case 15: m33 = value; break;
                default: throw new IndexOutOfRangeException("A matrix index runs from 0 to 15.");
            }
        }
    }

    public static Matrix4x4 zero => default;
    public static Matrix4x4 identity => new Matrix4x4(new Vector4(1f, 0f, 0f, 0f), new Vector4(0f, 1f, 0f, 0f), new Vector4(0f, 0f, 1f, 0f), new Vector4(0f, 0f, 0f, 1f));

    public Vector3 MultiplyPoint3x4(Vector3 point) => new Vector3(
        m00 * point.x + m01 * point.y + m02 * point.z + m03,
        m10 * point.x + m11 * point.y + m12 * point.z + m13,
        m20 * point.x + m21 * point.y + m22 * point.z + m23);
    public Vector3 MultiplyVector(Vector3 vector) => new Vector3(
        m00 * vector.x + m01 * vector.y + m02 * vector.z,
        m10 * vector.x + m11 * vector.y + m12 * vector.z,
        m20 * vector.x + m21 * vector.y + m22 * vector.z);

    public static Matrix4x4 operator *(Matrix4x4 lhs, Matrix4x4 rhs) {
        Matrix4x4 r = default;
        for (int i = 0; i < 4; i++)
            for (int j = 0; j < 4; j++)
                r[i, j] = lhs[i, 0] * rhs[0, j] + lhs[i, 1] * rhs[1, j] + lhs[i, 2] * rhs[2, j] + lhs[i, 3] * rhs[3, j];
        return r;
    }

    public static Matrix4x4 TRS(Vector3 pos, Quaternion q, Vector3 s) {
        Matrix4x4 r = Rotate(q);
        r.m00 *= s.x; r.m10 *= s.x; r.m20 *= s.x;
        r.m01 *= s.y; r.m11 *= s.y; r.m21 *= s.y;
        r.m02 *= s.z; r.m12 *= s.z; r.m22 *= s.z;
        r.m03 = pos.x; r.m13 = pos.y; r.m23 = pos.z;
        return r;
    }
    public static Matrix4x4 Rotate(Quaternion q) {
        float x2 = q.x * 2f, y2 = q.y * 2f, z2 = q.z * 2f;
        float xx = q.x * x2, yy = q.y * y2, zz = q.z * z2;
        float xy = q.x * y2, xz = q.x * z2, yz = q.y * z2;
        float wx = q.w * x2, wy = q.w * y2, wz = q.w * z2;
        Matrix4x4 r = default;
        r.m00 = 1f - (yy + zz); r.m10 = xy + wz; r.m20 = xz - wy;
        r.m01 = xy - wz; r.m11 = 1f - (xx + zz); r.m21 = yz + wx;
        r.m02 = xz + wy; r.m12 = yz - wx; r.m22 = 1f - (xx + yy);
        r.m33 = 1f;
        return r;
    }

    public Matrix4x4 inverse => Inverse(this);

    // A singular matrix inverts to the zero matrix, as in the engine.
    public static Matrix4x4 Inverse(Matrix4x4 m) {
        double[,] a = new double[4, 8];
        for (int i = 0; i < 4; i++) {
            for (int j = 0; j < 4; j++) a[i, j] = m[i, j];
            a[i, 4 + i] = 1;
        }
        for (int c = 0; c < 4; c++) {
            int p = c;
            for (int r = c + 1; r < 4; r++) if (Math.Abs(a[r, c]) > Math.Abs(a[p, c])) p = r;
            if (Math.Abs(a[p, c]) < 1e-12) return zero;
            if (p != c) SwapRows(a, p, c, 8);
            double d = a[c, c];
            for (int k = 0; k < 8; k++) a[c, k] /= d;
            for (int r = 0; r < 4; r++) {
                if (r == c || a[r, c] == 0) continue;
                double f = a[r, c];
                for (int k = 0; k < 8; k++) a[r, k] -= f * a[c, k];
            }
        }
        Matrix4x4 inv = default;
        for (int i = 0; i < 4; i++)
            for (int j = 0; j < 4; j++)
                inv[i, j] = (float)a[i, 4 + j];
        return inv;
    }
    static void SwapRows(double[,] a, int r1, int r2, int cols) {
        for (int k = 0; k < cols; k++) {
            double t = a[r1, k];
            a[r1, k] = a[r2, k];
            a[r2, k] = t;
        }
    }
}

public struct Color : IEquatable<Color> {
    public float r;
    public float g;
    public float b;
    public float a;

    public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }

    public static Color red => new Color(1f, 0f, 0f, 1f);
    public static Color white => new Color(1f, 1f, 1f, 1f);
    public static Color black => new Color(0f, 0f, 0f, 1f);

    public static Color Lerp(Color a, Color b, float t) {
        t = Mathf.Clamp01(t);
        return new Color(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);
    }

    public static Color operator *(Color a, float b) => new Color(a.r * b, a.g * b, a.b * b, a.a * b);

    public bool Equals(Color other) => r.Equals(other.r) && g.Equals(other.g) && b.Equals(other.b) && a.Equals(other.a);
}

public struct Color32 {
    public byte r;
    public byte g;
    public byte b;
    public byte a;

    public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }

    public static implicit operator Color32(Color c) => new Color32(ToByte(c.r), ToByte(c.g), ToByte(c.b), ToByte(c.a));
    public static implicit operator Color(Color32 c) => new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);
    static byte ToByte(float f) => (byte)Math.Round(Mathf.Clamp01(f) * 255f);
}

public struct Bounds {
    Vector3 m_Center;
    Vector3 m_Extents;

    public Bounds(Vector3 center, Vector3 size) { m_Center = center; m_Extents = size * 0.5f; }

    public Vector3 center => m_Center;
    public Vector3 size => m_Extents * 2f;
    public Vector3 extents => m_Extents;
    public Vector3 min => m_Center - m_Extents;
    public Vector3 max => m_Center + m_Extents;

    public void SetMinMax(Vector3 min, Vector3 max) {
        m_Extents = (max - min) * 0.5f;
        m_Center = min + m_Extents;
    }
    public void Encapsulate(Vector3 point) { SetMinMax(Vector3.Min(min, point), Vector3.Max(max, point)); }
    public void Expand(float amount) {
        amount *= 0.5f;
        m_Extents += new Vector3(amount, amount, amount);
    }
    public bool Contains(Vector3 point) {
        Vector3 a0 = min, a1 = max;
        return point.x >= a0.x && point.x <= a1.x && point.y >= a0.y && point.y <= a1.y && point.z >= a0.z && point.z <= a1.z;
    }
}

public struct BoneWeight {
    public float weight0 { get; set; }
    public float weight1 { get; set; }
    public float weight2 { get; set; }
    public float weight3 { get; set; }
    public int boneIndex0 { get; set; }
    public int boneIndex1 { get; set; }
    public int boneIndex2 { get; set; }
    public int boneIndex3 { get; set; }
}

// The engine's generator: xorshift128, seeded from the clock until InitState is called.
public static class Random {
    static uint s0, s1, s2, s3;

    static Random() => InitState(Environment.TickCount);

    static uint Next() {
        uint t = s0 ^ (s0 << 11);
        s0 = s1;
        s1 = s2;
        s2 = s3;
        s3 = s3 ^ (s3 >> 19) ^ t ^ (t >> 8);
        return s3;
    }

    public static void InitState(int seed) {
        s0 = (uint)seed;
        s1 = s0 * 1812433253u + 1u;
        s2 = s1 * 1812433253u + 1u;
        s3 = s2 * 1812433253u + 1u;
    }

    public static float value => (Next() & 0x7FFFFFu) / 8388607f;
    public static float Range(float minInclusive, float maxInclusive) {
        float t = value;
        return minInclusive * (1f - t) + maxInclusive * t;
    }
    public static int Range(int minInclusive, int maxExclusive) {
        if (minInclusive < maxExclusive) return (int)(minInclusive + Next() % (uint)(maxExclusive - minInclusive));
        if (minInclusive > maxExclusive) return (int)(minInclusive - Next() % (uint)(minInclusive - maxExclusive));
        return minInclusive;
    }
}
}
