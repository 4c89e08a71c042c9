/*
 * Supports a tongue-grabbing creature with static rule helpers and several per-creature
 * components, all logging through RaptorPlugin.Log. The rule classes are pure functions covering
 * random light-toggle intervals, capture and ragdoll visibility windows, rage target choice and
 * regurgitation cue timing. RaptorRemoteLights runs on the server and toggles the ship lights at
 * random intervals while the creature's stomach holds a loose, spawned RemoteProp.
 * RaptorRadarMarker copies an existing MapDot mesh onto a radar-layer child, and
 * RaptorMaterialSetup builds cached HDRP/Lit materials from PNG files in
 * RaptorPlugin.AssetDirectory. RaptorPupilEffect swaps eye and cheek textures through per-submesh
 * property blocks. RaptorRadioChunkOutput drains a voice ring buffer into short float clips
 * scheduled back to back on two alternating audio sources.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.Audio;
using Unity.Netcode;
using GameNetcodeStuff;
using LethalLib.Modules;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using static LethalLib.Modules.Enemies;

namespace LethalRaptor
{
internal static class RaptorPrivacy
{
    // Exception text never enters a public log. Type and HRESULT preserve the native signal.
    internal static string Error(Exception exception)
    {
        // GetBaseException reaches the innermost exception, so a wrapped failure reports the type
        // that actually failed, while its message and stack trace are dropped.
        Exception root = exception.GetBaseException();
        // The unchecked cast prints a negative HResult as its unsigned bit pattern, so an HResult
        // of -1 appears as 0xFFFFFFFF.
        return $"{root.GetType().Name} (HRESULT 0x{unchecked((uint)root.HResult):X8})";
    }
}
internal static class RaptorRemoteLightsRules
{
    internal const float MinIntervalSeconds = 10f;
    internal const float MaxIntervalSeconds = 60f;
    internal const float MissingLightsRetrySeconds = 3f;

    /// <summary>
    /// The name is trimmed and compared case-insensitively, so " remote " matches; a null name
    /// trims to null and never matches.
    /// </summary>
    internal static bool IsRemoteName(string name)
        => string.Equals(name?.Trim(), "Remote", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Maps a unit random value onto the 10–60 s range; for example, 0.5 gives 10 + 0.5 × 50 = 35
    /// s.
    /// </summary>
    internal static float NextInterval(double unitRandom)
    {
        // NaN and negative infinity fall back to the shortest interval and positive infinity to
        // the longest, so the result is never NaN.
        if (double.IsNaN(unitRandom) || double.IsNegativeInfinity(unitRandom)) unitRandom = 0;
        if (double.IsPositiveInfinity(unitRandom)) unitRandom = 1;
        // Any finite value outside 0..1 is clamped, so -3 yields 10 s and 7 yields 60 s.
        double bounded = Math.Max(0, Math.Min(1, unitRandom));
        return MinIntervalSeconds + (float)(bounded * (MaxIntervalSeconds - MinIntervalSeconds));
    }
}
internal static class RaptorRagdollTiming
{
    internal const double MouthVisibleSeconds = 0.24;

    /// <summary>
    /// Capture is tracked only while the target lives, the enemy lives, the target is not yet
    /// swallowed, the contact is EmptyHand and playerId is not ulong.MaxValue.
    /// </summary>
    internal static bool TrackCapture(
        TonguePhase phase,
        TongueContact contact,
        ulong playerId,
        double now,
        double phaseAt,
        double gulpAtSeconds,
        bool targetAlive,
        bool enemyDead,
        bool alreadySwallowed)
    {
        if (!targetAlive || enemyDead || alreadySwallowed
            || contact != TongueContact.EmptyHand || playerId == ulong.MaxValue) return false;
        // Reeling is tracked for its whole length, while Swallowing is tracked only until the
        // gulp; with phaseAt 10 and gulpAtSeconds 0.5, tracking ends once now reaches 10.5.
        return phase == TonguePhase.Reeling
            || (phase == TonguePhase.Swallowing && now < phaseAt + gulpAtSeconds);
    }

    internal static bool Visible(
        TonguePhase phase,
        TongueContact contact,
        ulong playerId,
        double now,
        double phaseAt,
        double gulpAtSeconds,
        bool targetAlive,
        bool enemyDead,
        bool alreadySwallowed)
    {
        if (!TrackCapture(phase, contact, playerId, now, phaseAt, gulpAtSeconds,
            targetAlive, enemyDead, alreadySwallowed)) return false;
        // Visibility is a subset of tracking: during Swallowing it lasts at most 0.24 s after the
        // phase starts, and a shorter gulp time ends it sooner.
        return phase == TonguePhase.Reeling || now < phaseAt + MouthVisibleSeconds;
    }

    internal static float ReelProgress(double now, double phaseAt, double reelSeconds)
    {
        // A reel of 1 ms or less counts as already finished, which avoids dividing by a near-zero
        // duration.
        if (reelSeconds <= 0.001) return 1f;
        // Elapsed fraction clamped to 0..1; with phaseAt 4, reelSeconds 2 and now 5 it returns
        // 0.5, and any time before phaseAt returns 0.
        return (float)Math.Max(0, Math.Min(1, (now - phaseAt) / reelSeconds));
    }
}
internal static class RaptorRageTargetRules
{
    internal static ulong? PreferAttacker(
        ulong? triggeringPlayerId,
        IReadOnlyList<ulong> aggressors,
        Func<ulong, bool> isValidIndoorPlayer)
    {
        // Trigger motion can attribute momentum or incidental movement to a bystander.
        if (triggeringPlayerId is ulong trigger && isValidIndoorPlayer(trigger)) return trigger;
        // Scans from the end, so the most recently appended valid aggressor wins; with aggressors
        // [5, 7] and 7 invalid, 5 is returned, and an empty list returns null.
        for (int i = aggressors.Count - 1; i >= 0; i--)
        {
            ulong recorded = aggressors[i];
            if (isValidIndoorPlayer(recorded)) return recorded;
        }
        return null;
    }
}
internal static class RaptorRegurgitationPlan
{
    /// <summary>
    /// Cue offsets in seconds from the start of regurgitation, checked with AtCue: players at 2.2
    /// s, items at 2.96 s, completion at 3 s.
    /// </summary>
    internal const float PlayerReleaseSeconds = 2.2f;
    internal const float ItemReleaseSeconds = 2.96f;
    internal const float CompleteSeconds = 3f;
    internal static bool ShouldAnimate(int living, int stored) => living > 0 || stored > 0;
    /// <summary>
    /// The roll is clamped to 1..3 and then to the stored count: stored 2 with roll 5 releases 2,
    /// stored 4 with roll 0 releases 1, and stored 0 releases nothing.
    /// </summary>
    internal static int ItemCountToRelease(int stored, int rolled)
        => stored <= 0 ? 0 : Math.Min(stored, Math.Max(1, Math.Min(3, rolled)));
    /// <summary>
    /// The 0.0001 s tolerance lets float rounding reach a cue; with since 1 and cue 2.2, a now of
    /// 3.19995 already counts as reached.
    /// </summary>
    internal static bool AtCue(float now, float since, float cue) => now - since + 0.0001f >= cue;
}
/// <summary>
/// Server-side timer that flips the ship lights while at least one eligible Remote sits in this
/// creature's stomach, and stops when none remains.
/// </summary>
public sealed class RaptorRemoteLights : MonoBehaviour
{
    public RaptorAI AI;
    private bool _hadRemote;
    private float _nextToggleAt;
    private ShipLights _shipLights;
    /// <summary>
    /// Each component has its own Random, and each of its draws picks the next interval.
    /// </summary>
    private readonly System.Random _random = new System.Random();

    private void Update() => Tick();

    internal void Tick()
    {
        // Without an AI or stomach, Tick returns before Stop, so any running schedule is kept
        // rather than reset.
        if (AI == null || AI.ItemEating == null) return;
        var manager = AI.NetworkManager;
        // Clients, stopped networking and a dead creature all reset state, so a later return to
        // server duty begins a fresh first interval.
        if (manager == null || !manager.IsListening || !manager.IsServer || AI.isEnemyDead)
        {
            Stop(); return;
        }
        bool remote = false; int count = 0;
        foreach (ulong id in AI.ItemEating.StoredItemIds)
        {
            var item = AI.ItemEating.Resolve(id);
            // A Remote counts only if it is spawned and has no player or enemy holder; an id whose
            // Resolve result is null fails the RemoteProp test.
            if (item is RemoteProp && item.NetworkObject != null && item.NetworkObject.IsSpawned
                && !item.isHeld && !item.isHeldByEnemy && !item.heldByPlayerOnServer && item.playerHeldBy == null)
            { remote = true; count++; }
        }
        if (!remote) { Stop(); return; }
        // The first tick that finds a Remote only schedules, so the first toggle comes 10–60 s
        // after the Remote is detected, never at once.
        if (!_hadRemote)
        {
            _hadRemote = true;
            ScheduleNext();
            RaptorPlugin.Log.LogInfo($"[RemoteLights] START Raptor={AI.NetworkObjectId}; " +
                $"remotes={count}; first toggle in {_nextToggleAt-Time.time:0.0}s; original scrap retained.");
            return;
        }
        if (Time.time < _nextToggleAt) return;
        try
        {
            // The ShipLights lookup is a scene search, so its result is cached until a failure or
            // OnDisable clears it.
            if (_shipLights == null) _shipLights = UnityEngine.Object.FindObjectOfType<ShipLights>();
            if (_shipLights == null || _shipLights.shipLightsAnimator == null)
            {
                // Round objects or native lighting may be unavailable at an endpoint; never
                // convert that transient gap into a permanent 60-second successful-toggle gap.
                _shipLights = null;
                _nextToggleAt = Time.time + RaptorRemoteLightsRules.MissingLightsRetrySeconds;
                RaptorPlugin.Log.LogWarning("[RemoteLights] ship lighting unavailable; retry in " +
                    $"{RaptorRemoteLightsRules.MissingLightsRetrySeconds:0}s; Raptor={AI.NetworkObjectId}.");
                return;
            }
            // The next random interval is scheduled only after a successful toggle.
            _shipLights.ToggleShipLights();
            RaptorPlugin.Log.LogInfo($"[RemoteLights] TOGGLE Raptor={AI.NetworkObjectId}; " +
                $"lights={(_shipLights.areLightsOn?"ON":"OFF")}; remotes={count}.");
            ScheduleNext();
        }
        catch (Exception e)
        {
            // Any toggle exception clears the cache and retries after 3 s, so the next attempt
            // searches the scene again.
            _shipLights = null;
            _nextToggleAt = Time.time + RaptorRemoteLightsRules.MissingLightsRetrySeconds;
            RaptorPlugin.Log.LogWarning("[RemoteLights] native ship-light toggle failed; retry: " +
                RaptorPrivacy.Error(e));
        }
    }
    private void ScheduleNext() => _nextToggleAt = Time.time
        + RaptorRemoteLightsRules.NextInterval(_random.NextDouble());

    private void Stop()
    {
        if (_hadRemote && AI != null)
            RaptorPlugin.Log.LogInfo($"[RemoteLights] STOP Raptor={AI.NetworkObjectId}; " +
                "no living Raptor with an original Remote in the stomach; ship light state unchanged.");
        // Resetting _hadRemote makes the next Remote sighting go through the start branch again.
        _hadRemote = false; _nextToggleAt = 0;
    }
    /// <summary>
    /// Clearing the cache forces a fresh ShipLights search after the component is re-enabled.
    /// </summary>
    private void OnDisable() { Stop(); _shipLights = null; }
}

/// <summary>
/// Radar dot that stays hidden until it can copy the mesh and material of an existing MapDot
/// renderer on the same layer, then follows the creature's death state.
/// </summary>
public sealed class RaptorRadarMarker : MonoBehaviour
{
    private MeshFilter _filter;
    private MeshRenderer _renderer;
    private bool _borrowedNative;
    private float _retryAt;
    private bool _reported;

    private void Awake()
    {
        // Own two built-in components only. Leave scene-owned parent tags/layers untouched.
        gameObject.tag = "DoNotSet";
        int mapRadar = LayerMask.NameToLayer("MapRadar");
        // Layer 14 is used when no layer named MapRadar exists.
        gameObject.layer = mapRadar >= 0 ? mapRadar : 14;
        _filter = GetComponent<MeshFilter>() ?? gameObject.AddComponent<MeshFilter>();
        _renderer = GetComponent<MeshRenderer>() ?? gameObject.AddComponent<MeshRenderer>();
        _renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        _renderer.receiveShadows = false;
        // Kept hidden so no empty or default-material dot appears before a MapDot source is found.
        _renderer.enabled = false;
        TryInstallVanillaMarker();
    }

    private void LateUpdate()
    {
        if (_borrowedNative)
        {
            // Death scripts commonly retag/disable the creature; the authored 2 m dot owns its lifetime.
            if (_renderer != null)
            {
                var ai = GetComponentInParent<RaptorAI>();
                // Shown while the parent RaptorAI lives, hidden once it is dead, and always shown
                // if no RaptorAI is found above it.
                _renderer.enabled = ai == null || !ai.isEnemyDead;
            }
            return;
        }
        // Searching every renderer is expensive, so failed installs retry at most once per
        // unscaled second, independent of time scale.
        if (Time.unscaledTime < _retryAt) return;
        _retryAt = Time.unscaledTime + 1f;
        TryInstallVanillaMarker();
    }

    private void TryInstallVanillaMarker()
    {
        if (_filter == null || _renderer == null) return;
        // FindObjectsOfTypeAll also returns inactive and asset renderers, and the first one that
        // qualifies wins.
        foreach (MeshRenderer candidate in Resources.FindObjectsOfTypeAll<MeshRenderer>())
        {
            if (candidate == null || candidate == _renderer) continue;
            bool recognizedDot = candidate.name.IndexOf("MapDot", StringComparison.OrdinalIgnoreCase) >= 0
                || (candidate.transform.parent != null
                    && candidate.transform.parent.name.IndexOf("MapDot", StringComparison.OrdinalIgnoreCase) >= 0);
            // Only dots on this object's own radar layer qualify, so a copied mesh renders where
            // the radar camera looks.
            if (!recognizedDot || candidate.gameObject.layer != gameObject.layer) continue;
            var filter = candidate.GetComponent<MeshFilter>();
            if (filter == null || filter.sharedMesh == null || candidate.sharedMaterial == null) continue;
            _filter.sharedMesh = filter.sharedMesh;
            _renderer.sharedMaterial = candidate.sharedMaterial;
            transform.localRotation = candidate.transform.localRotation;
            // The scale is fixed at 1.65 whatever the source dot's scale, while rotation is copied
            // from the source.
            transform.localScale = Vector3.one * 1.65f;
            _renderer.enabled = true;
            _borrowedNative = true;
            // Logged once per component even if a later install happens.
            if (!_reported)
            {
                _reported = true;
                RaptorPlugin.Log.LogInfo("[Radar] Native MapDot installed: " +
                    $"layer={gameObject.layer}, mesh={filter.sharedMesh.name}, " +
                    $"shader={candidate.sharedMaterial.shader?.name}, " +
                    $"scale={transform.localScale.x:0.00}.");
            }
            return;
        }
    }
}

/// <summary>
/// Assigns generated materials, in MaterialNames order, as the sibling SkinnedMeshRenderer's
/// submesh materials.
/// </summary>
public sealed class RaptorMaterialSetup : MonoBehaviour
{
    public string[] MaterialNames = Array.Empty<string>();
    /// <summary>
    /// Static cache shared by every instance, keyed by exact name; a destroyed Unity material
    /// compares equal to null and is rebuilt.
    /// </summary>
    private static readonly Dictionary<string, Material> Cache =
        new Dictionary<string, Material>(StringComparer.Ordinal);

    private void Awake() => GetComponent<SkinnedMeshRenderer>().sharedMaterials =
        MaterialNames.Select(GetMaterial).ToArray();

    private static Material GetMaterial(string name)
    {
        if (Cache.TryGetValue(name, out Material cached) && cached != null) return cached;
        // Clone the game's compiled HDRP/Lit shader and all runtime constants.
        Material template = Resources.FindObjectsOfTypeAll<Material>().FirstOrDefault(
            m => m != null && m.shader != null && m.shader.name == "HDRP/Lit"
                && (!m.HasProperty("_SurfaceType") || m.GetFloat("_SurfaceType") == 0f));
        Shader shader = template != null ? template.shader : Shader.Find("HDRP/Lit");
        if (shader == null) throw new InvalidOperationException("The game's HDRP/Lit shader is unavailable.");
        Material material = template != null ? new Material(template) : new Material(shader);
        material.name = "LethalRaptor_" + name;
        // Three names map to their own textures, and every other name falls back to the main
        // base-color texture.
        string file = name == "Mouth_Interior" ? "raptor_mouth_interior.png"
            : name == "Tongue_CrimsonToBlack" ? "lethal_company_raptor_tongue_basecolor.png"
            : name == "Raptor_Sapsucker_Belly" ? "lethal_company_raptor_sapsucker_belly.png"
            : "lethal_company_raptor_basecolor_edited_4k.png";
        // The 2×2 size is a placeholder that LoadImage replaces with the PNG's size, and the final
        // true requests mipmaps.
        var texture = new Texture2D(2, 2, TextureFormat.RGBA32, true);
        // A missing file throws from ReadAllBytes and a failed decode throws here; nothing is
        // cached, so the next request retries.
        if (!ImageConversion.LoadImage(texture, File.ReadAllBytes(Path.Combine(RaptorPlugin.AssetDirectory, file))))
            throw new InvalidDataException("Could not decode " + file);
        texture.name = file; texture.wrapMode = TextureWrapMode.Repeat;
        // Keep the authored COLOR texture, but remove absent-map, cutout and double-sided cull state.
        material.SetTexture("_BaseColorMap", texture);
        material.SetColor("_BaseColor", Color.white);
        material.SetTextureScale("_BaseColorMap", Vector2.one);
        material.SetTextureOffset("_BaseColorMap", Vector2.zero);
        // Clears every secondary map so only the base color texture shapes the surface.
        foreach (string property in new[] { "_NormalMap", "_MaskMap", "_DetailMap", "_EmissiveColorMap", "_HeightMap" })
            if (material.HasProperty(property)) material.SetTexture(property, null);
        string[] optionalKeywords = { "_NORMALMAP", "_MASKMAP", "_DETAIL_MAP", "_EMISSIVE_COLOR_MAP", "_ALPHATEST_ON" };
        foreach (string keyword in optionalKeywords) material.DisableKeyword(keyword);
        foreach (string displacement in new[] { "_VERTEX_DISPLACEMENT", "_PIXEL_DISPLACEMENT", "_TESSELLATION_DISPLACEMENT" })
            material.DisableKeyword(displacement);
        if (material.HasProperty("_DisplacementMode"))
            material.SetFloat("_DisplacementMode", 0f);
        if (material.HasProperty("_EmissiveColor"))
            material.SetColor("_EmissiveColor", Color.black);
        if (material.HasProperty("_Metallic")) material.SetFloat("_Metallic", 0);
        if (material.HasProperty("_Smoothness")) material.SetFloat("_Smoothness", 0.25f);
        if (material.HasProperty("_AlphaCutoffEnable")) material.SetFloat("_AlphaCutoffEnable", 0);
        // Double-sided rendering with culling off shows the mesh from both sides; the
        // _DOUBLESIDED_ON keyword below must agree with these floats.
        if (material.HasProperty("_DoubleSidedEnable")) material.SetFloat("_DoubleSidedEnable", 1);
        if (material.HasProperty("_DoubleSidedConstants"))
            material.SetVector("_DoubleSidedConstants", new Vector4(-1f, -1f, -1f, 0f));
        if (material.HasProperty("_CullMode")) material.SetFloat("_CullMode", 0);
        if (material.HasProperty("_CullModeForward")) material.SetFloat("_CullModeForward", 0);
        material.EnableKeyword("_DOUBLESIDED_ON");
        Cache[name] = material;
        return material;
    }
}

/// <summary>
/// Changes only the eye and cheek submesh textures, choosing one of four looks from the dilated and
/// blush flags.
/// </summary>
public sealed class RaptorPupilEffect : MonoBehaviour
{
    public RaptorAI AI;
    private int _eyeIndex = -1;
    private int _cheekIndex = -1;
    private SkinnedMeshRenderer _body;
    private Texture _eyeDefault, _cheekDefault;
    private MaterialPropertyBlock _properties;
    private bool _dilated;
    private bool _blush;
    /// <summary>
    /// The value -1 matches no mode, so the first Apply always writes.
    /// </summary>
    private int _lastApplied = -1;
    /// <summary>
    /// Static caches and failure flags are shared by all creatures, so each PNG is read once and a
    /// failed file is not retried.
    /// </summary>
    private static Texture2D s_dilated, s_blush, s_blushDilated;
    private static bool s_failedDilated, s_failedBlush, s_failedBlushDilated;

    /// <summary>
    /// Must run before the setters can do anything, because Apply returns early until _eyeIndex and
    /// _properties are set.
    /// </summary>
    internal void Initialize()
    {
        _body = AI?.Stomach?.BellyRenderer;
        if (_body == null || _body.sharedMesh == null) return;
        Material[] materials = _body.sharedMaterials;
        _eyeIndex = Array.FindIndex(materials, m => m != null && m.name.IndexOf("Raptor_MainEyes", StringComparison.Ordinal) >= 0);
        _cheekIndex = Array.FindIndex(materials, m => m != null && m.name.IndexOf("Raptor_Cheeks", StringComparison.Ordinal) >= 0);
        // A missing eye submesh disables the whole effect, while a missing cheek submesh below
        // disables only the cheek part.
        if (_eyeIndex < 0 || _eyeIndex >= _body.sharedMesh.subMeshCount)
        {
            RaptorPlugin.Log.LogWarning("[FaceEffects] authored Raptor_MainEyes submesh missing; keeping default eye texture.");
            _eyeIndex = -1;
            return;
        }
        _eyeDefault = materials[_eyeIndex].GetTexture("_BaseColorMap");
        if (_cheekIndex >= 0 && _cheekIndex < _body.sharedMesh.subMeshCount)
            _cheekDefault = materials[_cheekIndex].GetTexture("_BaseColorMap");
        else _cheekIndex = -1;
        // Per-renderer property block: share skinned mesh/bone weights and change only face pixels.
        _properties = new MaterialPropertyBlock();
        RaptorPlugin.Log.LogInfo($"[FaceEffects] bound eye={_eyeIndex}, cheek={_cheekIndex}, " +
            $"subMeshes={_body.sharedMesh.subMeshCount}; original mesh weights and UVs retained.");
    }

    private static Texture2D Load(string file, ref Texture2D cache, ref bool failed)
    {
        if (cache != null) return cache;
        // After one failure this returns null for that texture for the rest of the process without
        // touching the disk.
        if (failed) return null;
        try
        {
            byte[] bytes = File.ReadAllBytes(Path.Combine(RaptorPlugin.AssetDirectory, file));
            var texture = new Texture2D(2, 2, TextureFormat.RGBA32, true);
            // The final true frees the CPU copy after upload, so the texture cannot be read back
            // from script.
            if (!ImageConversion.LoadImage(texture, bytes, true))
                throw new InvalidDataException("Could not decode authored texture " + file);
            texture.name = file;
            texture.wrapMode = TextureWrapMode.Repeat;
            texture.filterMode = FilterMode.Trilinear;
            cache = texture;
        }
        catch (Exception e)
        {
            failed = true;
            RaptorPlugin.Log.LogWarning("[FaceEffects] texture unavailable; retaining prior face texture: " +
                RaptorPrivacy.Error(e));
        }
        return cache;
    }

    internal void SetDilated(bool enabled)
    { if (_dilated != enabled) { _dilated = enabled; Apply(); } }
    internal void SetBlush(bool enabled)
    { if (_blush != enabled) { _blush = enabled; Apply(); } }

    private void Apply()
    {
        if (_eyeIndex < 0 || _body == null || _properties == null) return;
        // Two bits select the eye texture: 0 is default, 1 dilated, 2 blush and 3 both; dilated
        // plus blush gives 1 | 2 = 3.
        int mode = (_dilated ? 1 : 0) | (_blush ? 2 : 0);
        if (_lastApplied == mode) return;
        Texture eye = mode == 0 ? _eyeDefault
            : mode == 1 ? Load("lethal_company_raptor_basecolor_dilated_pupils.png", ref s_dilated, ref s_failedDilated)
            : mode == 2 ? Load("lethal_company_raptor_basecolor_blush.png", ref s_blush, ref s_failedBlush)
            : Load("lethal_company_raptor_basecolor_blush_dilated_pupils.png", ref s_blushDilated, ref s_failedBlushDilated);
        // When the texture is unavailable, nothing is written and _lastApplied stays unchanged, so
        // the face keeps its previous look.
        if (eye == null) return;
        // Reading the existing block first keeps any other overrides already set on that submesh.
        _body.GetPropertyBlock(_properties, _eyeIndex);
        _properties.SetTexture("_BaseColorMap", eye);
        _body.SetPropertyBlock(_properties, _eyeIndex);
        if (_cheekIndex >= 0)
        {
            // The cheeks depend only on blush; dilation never changes them.
            Texture cheek = _blush
                ? Load("lethal_company_raptor_basecolor_blush.png", ref s_blush, ref s_failedBlush)
                : _cheekDefault;
            if (cheek != null)
            {
                _body.GetPropertyBlock(_properties, _cheekIndex);
                _properties.SetTexture("_BaseColorMap", cheek);
                _body.SetPropertyBlock(_properties, _cheekIndex);
            }
        }
        _lastApplied = mode;
        RaptorPlugin.Log.LogInfo($"[FaceEffects] Raptor={AI.NetworkObjectId} " +
            $"pupils={(_dilated ? "DILATED" : "NORMAL")}, blush={(_blush ? "ON" : "OFF")}; " +
            "belly and ordinary skin unaffected.");
    }

    private void OnDisable()
    {
        _blush = false; _dilated = false;
        // With both flags cleared, Apply restores the default eye and cheek textures when the last
        // applied mode was not 0.
        Apply();
    }
}

/// <summary>
/// Plays the voice ring as 0.12 s mono float clips, scheduled on the DSP clock and alternating
/// between two sources so each clip starts as the previous one ends.
/// </summary>
public sealed class RaptorRadioChunkOutput : MonoBehaviour
{
    /// <summary>
    /// At 48000 Hz a chunk is 48000 × 0.12 = 5760 frames.
    /// </summary>
    internal const float ChunkSeconds = 0.12f;
    internal const float DefaultLeadSeconds = 0.10f;
    private RaptorVoiceRing _ring;
    private AudioSource[] _players;
    private AudioClip[] _clips;
    /// <summary>
    /// DSP time at which each slot's current clip finishes, used to decide when that slot may be
    /// reused.
    /// </summary>
    private readonly double[] _slotEnd = new double[2];
    private int _rate;
    private int _framesPerChunk;
    private int _nextSlot;
    private bool _started;
    private bool _stopped;
    private double _nextStartDsp;
    private double _initialDelay;
    private float[] _chunkBuffer;
    internal int QueuedClips { get; private set; }
    internal float PeakSubmitted { get; private set; }

    internal void Initialize(RaptorVoiceRing ring, int sampleRate, double initialDelaySeconds = DefaultLeadSeconds)
    {
        // Initialization may happen only once; a second call throws before anything is replaced.
        if (_ring != null) throw new InvalidOperationException("Radio clip output already initialized");
        // The rate is at least 8000 Hz, a chunk is at least 256 frames, and the start delay is at
        // least 0.07 s.
        _rate = Math.Max(8000, sampleRate);
        _framesPerChunk = Math.Max(256, (int)(_rate * ChunkSeconds));
        _chunkBuffer = new float[_framesPerChunk];
        _ring = ring; _initialDelay = Math.Max(0.07, initialDelaySeconds);
        _players = new AudioSource[2]; _clips = new AudioClip[2];
        for (int i = 0; i < 2; i++)
        {
            var source = new GameObject("Raptor_Radio_OrdinaryPCM_" + i).AddComponent<AudioSource>();
            source.transform.SetParent(transform, false);
            // With no mixer group, the output goes straight to the listener.
            source.playOnAwake = false; source.outputAudioMixerGroup = null;
            // Full volume within 1.4 m, linear rolloff to 16 m.
            source.spatialBlend = 1f;
            source.rolloffMode = AudioRolloffMode.Linear;
            source.minDistance = 1.4f; source.maxDistance = RaptorSwallowedRadio.VoiceRangeMeters;
            source.volume = 1f; source.priority = 32; source.panStereo = 0f;
            source.loop = false; source.bypassEffects = false; source.bypassListenerEffects = false;
            var tone = source.gameObject.AddComponent<AudioLowPassFilter>();
            tone.enabled = true; tone.cutoffFrequency = RaptorSwallowedRadio.VoiceLowPassHz;
            tone.lowpassResonanceQ = 1f;
            _players[i] = source;
        }
    }
    private void Update() => Pump();

    internal void Pump()
    {
        if (_stopped || _ring == null || _players == null || _clips == null || _chunkBuffer == null)
            return;
        double now = AudioSettings.dspTime;
        if (!_started)
        {
            // The clock starts only once a full chunk is buffered, and the first clip then begins
            // _initialDelay later.
            if (_ring.BufferedFrames < _framesPerChunk) return;
            _nextStartDsp = now + _initialDelay; _started = true;
        }
        // At most two clips are scheduled per call, one for each slot.
        for (int guard = 0; guard < 2; guard++)
        {
            if (_ring.BufferedFrames < _framesPerChunk) return;
            // If the schedule has fallen within 55 ms of now, playback restarts 95 ms ahead,
            // leaving a gap rather than scheduling in the past.
            if (_nextStartDsp < now + 0.055) _nextStartDsp = now + 0.095;
            // Scheduling stops 0.28 s ahead of now, except that the first two clips may reach
            // _initialDelay + 0.15; a 0.2 s delay allows 0.35 s.
            double maxLead = (QueuedClips < 2 ? Math.Max(0.28, _initialDelay + 0.15) : 0.28);
            if (_nextStartDsp > now + maxLead) return;
            int slot = _nextSlot;
            // A slot whose clip ended less than 25 ms ago, or has not ended, is not reused yet.
            if (_clips[slot] != null && _slotEnd[slot] > now - 0.025) return;
            if (_clips[slot] != null)
            {
                _players[slot].Stop(); UnityEngine.Object.Destroy(_clips[slot]); _clips[slot] = null;
            }
            // Clearing first means any part of the buffer that Read leaves unwritten plays as
            // silence.
            Array.Clear(_chunkBuffer, 0, _chunkBuffer.Length);
            _ring.Read(_chunkBuffer);
            float peak = 0f;
            for (int i = 0; i < _chunkBuffer.Length; i++) peak = Math.Max(peak, Math.Abs(_chunkBuffer[i]));
            // IEEE float, not PCM16: zero/peak and amplitude relationships survive exactly.
            var clip = AudioClip.Create("Raptor_Radio_RealPCM_" + slot, _framesPerChunk, 1, _rate, false);
            // A rejected SetData throws out of Update after destroying the new clip.
            if (!clip.SetData(_chunkBuffer, 0))
            {
                UnityEngine.Object.Destroy(clip);
                throw new InvalidOperationException("Unity rejected swallowed-radio PCM SetData");
            }
            _clips[slot] = clip;
            var source = _players[slot];
            source.clip = clip; source.PlayScheduled(_nextStartDsp);
            // With 5760 frames at 48000 Hz the clip lasts 0.12 s, and the next clip starts exactly
            // when this one ends.
            _slotEnd[slot] = _nextStartDsp + (double)_framesPerChunk / _rate;
            // QueuedClips counts every clip submitted and never decreases, so the larger first
            // lead applies only to the first two.
            _nextStartDsp = _slotEnd[slot]; _nextSlot = 1 - slot; QueuedClips++;
            PeakSubmitted = Math.Max(PeakSubmitted, peak);
        }
    }

    internal void Shutdown()
    {
        // Shutdown is idempotent; dropping the ring makes Pump return, so nothing more is
        // scheduled.
        if (_stopped) return; _stopped = true; _ring = null;
        if (_players != null) foreach (var source in _players) if (source != null) source.Stop();
        if (_clips != null) foreach (var clip in _clips) if (clip != null) UnityEngine.Object.Destroy(clip);
        _clips = null;
    }
    private void OnDestroy() => Shutdown();
}
}
