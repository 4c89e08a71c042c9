/*
 * Gives one raptor body renderer a second material set in which its skin material is replaced by a
 * copy with a lit base texture and an emission map, and switches between the two sets. The two
 * PNGs are loaded at most once into static fields shared by all instances; TryCreate returns null
 * when they, the renderer or a skin material are missing. Callers then call SetLight while lit,
 * Off to put back the original array, and Dispose to restore and destroy the copied material.
 */
using System;
using System.IO;
using UnityEngine;

namespace LethalRaptor
{
    /// <summary>Swaps the live body skin for a clone that uses an authored lit
    /// base texture plus emission while the belly light is on.</summary>
    internal sealed class RaptorBellyLightSkin
    {
        private const string LitBaseFilename = "raptor_belly_light_basecolor.png";
        private const string EmissionFilename = "raptor_belly_internal_light_emission.png";

        /// <summary>
        /// Shared by every instance and not destroyed here; Dispose frees only the per-instance
        /// material.
        /// </summary>
        private static Texture2D s_litBase;
        private static Texture2D s_emission;
        /// <summary>
        /// Set before loading, so a failed load is not retried and EnsureAssets keeps returning
        /// false.
        /// </summary>
        private static bool s_loadAttempted;
        /// <summary>
        /// Shared by both failure paths, so only the first problem is warned about.
        /// </summary>
        private static bool s_warningLogged;

        private readonly SkinnedMeshRenderer _renderer;
        private readonly Material[] _originalMaterials;
        private readonly Material[] _litMaterials;
        private readonly Material _litSkin;
        private bool _active;

        private RaptorBellyLightSkin(SkinnedMeshRenderer renderer, int skinIndex, Material[] originals)
        {
            _renderer = renderer;
            _originalMaterials = originals;
            // A copy of the array with one slot swapped; the original array is kept for restoring.
            _litMaterials = (Material[])originals.Clone();
            _litSkin = new Material(originals[skinIndex])
            {
                name = "LethalRaptor_Raptor_Skin_ContainedLight_Instance"
            };
            _litMaterials[skinIndex] = _litSkin;

            // Each property is set only if the shader has it, so a shader lacking it keeps its own
            // values.
            if (_litSkin.HasProperty("_BaseColorMap"))
            {
                _litSkin.SetTexture("_BaseColorMap", s_litBase);
            }
            if (_litSkin.HasProperty("_EmissiveColorMap"))
            {
                _litSkin.SetTexture("_EmissiveColorMap", s_emission);
                _litSkin.EnableKeyword("_EMISSIVE_COLOR_MAP");
            }
            // Emission starts black so the copy stays dark until SetLight sets a color.
            if (_litSkin.HasProperty("_UseEmissiveIntensity")) { _litSkin.SetFloat("_UseEmissiveIntensity", 0f); }
            if (_litSkin.HasProperty("_EmissiveColor")) { _litSkin.SetColor("_EmissiveColor", Color.black); }
        }

        private static Texture2D Load(string name)
        {
            string path = Path.Combine(RaptorPlugin.AssetDirectory, name);
            if (!File.Exists(path)) { throw new FileNotFoundException("Missing authored belly-light asset", path); }
            // The 2x2 size is a placeholder that LoadImage replaces with the PNG's size; its final
            // true marks the texture non-readable, dropping the CPU-side copy.
            var texture = new Texture2D(2, 2, TextureFormat.RGBA32, true);
            if (!ImageConversion.LoadImage(texture, File.ReadAllBytes(path), true))
            {
                throw new InvalidDataException("Could not decode authored belly-light asset: " + name);
            }
            texture.name = name;
            texture.wrapMode = TextureWrapMode.Repeat;
            texture.filterMode = FilterMode.Trilinear;
            return texture;
        }

        private static bool EnsureAssets()
        {
            if (s_loadAttempted) { return s_litBase != null && s_emission != null; }
            s_loadAttempted = true;
            try
            {
                s_litBase = Load(LitBaseFilename);
                s_emission = Load(EmissionFilename);
                RaptorPlugin.Log.LogInfo("[BellySkin] authored UV glow overlay and emission loaded (4K; revision 4)");
            }
            catch (Exception e)
            {
                if (!s_warningLogged)
                {
                    s_warningLogged = true;
                    RaptorPlugin.Log.LogWarning("[BellySkin] missing/invalid authored texture; normal Raptor skin retained: " + RaptorPrivacy.Error(e));
                }
            }
            return s_litBase != null && s_emission != null;
        }

        internal static RaptorBellyLightSkin TryCreate(RaptorAI ai)
        {
            if (!EnsureAssets()) { return null; }
            var renderer = ai.Stomach?.BellyRenderer;
            if (renderer == null) { return null; }
            Material[] materials = renderer.sharedMaterials;
            // Picks the first material whose name contains Raptor_Skin; any later match is left
            // unlit.
            int skinIndex = Array.FindIndex(materials, m => m != null && m.name.Contains("Raptor_Skin"));
            if (skinIndex < 0)
            {
                if (!s_warningLogged)
                {
                    s_warningLogged = true;
                    RaptorPlugin.Log.LogWarning("[BellySkin] Raptor_Skin material missing from live body; UV glow disabled");
                }
                return null;
            }
            var controller = new RaptorBellyLightSkin(renderer, skinIndex, materials);
            RaptorPlugin.Log.LogInfo("[BellySkin] cloned live Raptor_Skin material; original body and mouth retained");
            return controller;
        }

        internal void SetLight(Color tint, float baseIntensity)
        {
            // Intensity 160 maps to energy 1.25; anything from 256 up clamps to 2.
            float energy = Mathf.Clamp(baseIntensity / 160f * 1.25f, 0f, 2f);
            // The tint is pulled 65% of the way from white, so a pure red light gives (1, 0.35,
            // 0.35).
            Color emissiveTint = Color.Lerp(Color.white, tint, 0.65f);
            if (_litSkin.HasProperty("_EmissiveColor")) { _litSkin.SetColor("_EmissiveColor", emissiveTint * energy); }
            // The material array is swapped only on the first call after creation or Off; later
            // calls just update the emissive color.
            if (!_active)
            {
                _renderer.sharedMaterials = _litMaterials;
                _active = true;
                RaptorPlugin.Log.LogInfo("[BellySkin] authored illuminated belly texture ON");
            }
        }

        internal void Off()
        {
            if (!_active) { return; }
            // Puts back the array captured at creation.
            if (_renderer != null) { _renderer.sharedMaterials = _originalMaterials; }
            _active = false;
            RaptorPlugin.Log.LogInfo("[BellySkin] original Raptor skin RESTORED");
        }

        internal void Dispose()
        {
            Off();
            UnityEngine.Object.Destroy(_litSkin);
        }
    }
}
