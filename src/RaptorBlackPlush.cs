/*
 * Defines a networked scrap plush and the code around it: a shared lit material, persistence
 * diagnostics, and plain rule checks. The item keeps two server-written network variables, an
 * authored scrap value and a flag for being held inside the raptor. On spawn it subscribes to both
 * and replays their current values, so every peer applies the same scrap value, visibility,
 * collision and physics. Containment is set either before spawn through
 * PrepareContainedBeforeSpawn or afterwards on the server through SetContainedOnServer. Install
 * adds Harmony prefixes to two game methods that log each plush and, at round end, correct
 * ship-room flags before the game handles the items.
 */
using BepInEx;
using BepInEx.Logging;
using GameNetcodeStuff;
using HarmonyLib;
using LethalLib.Modules;
using System;
using System.IO;
using System.Linq;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

namespace LethalRaptor;

public sealed class RaptorBlackPlushMaterial : MonoBehaviour
{
    /// <summary>
    /// Shared by every instance. It is built once on the first successful Start and assigned as
    /// sharedMaterial, so all plush renderers point at the same Material object.
    /// </summary>
    private static Material _material;

    private void Start()
    {
        var renderer = GetComponent<MeshRenderer>();
        if (renderer == null) return;
        // Renderers matching the layer and priority pair tested by IsNativeHudScrapHologram keep
        // their own material.
        if (RaptorBlackPlushPresentationRules.IsNativeHudScrapHologram(gameObject.layer, renderer.rendererPriority)) return;
        if (_material == null)
        {
            // Prefers an existing opaque HDRP/Lit material as a template, meaning one with no
            // _SurfaceType property or with it set to 0, so its settings are copied. Shader.Find
            // is only the fallback.
            var reference = Resources.FindObjectsOfTypeAll<Material>()
                .FirstOrDefault(m => m != null && m.shader != null &&
                    m.shader.name == "HDRP/Lit" && (!m.HasProperty("_SurfaceType") || m.GetFloat("_SurfaceType") == 0f));
            var shader = reference != null ? reference.shader : Shader.Find("HDRP/Lit");
            // If neither path finds the shader, _material stays null and the next Start repeats
            // the whole lookup.
            if (shader == null) { RaptorPlugin.Log.LogWarning("[BlackPlush] HDRP/Lit unavailable."); return; }
            _material = reference != null ? new Material(reference) : new Material(shader);
            _material.name = "BlackRaptorPlush_Lit";
            var texture = RaptorBlackPlushFactory.LoadTexture(Path.Combine(RaptorPlugin.AssetDirectory, "blackraptorplush_diffuse.png"));
            _material.SetTexture("_BaseColorMap", texture);
            _material.SetColor("_BaseColor", Color.white);
            if (_material.HasProperty("_Metallic")) _material.SetFloat("_Metallic", 0f);
            if (_material.HasProperty("_Smoothness")) _material.SetFloat("_Smoothness", 0.1f);
            // Clears any mask, normal and emissive maps copied from the template so only the
            // diffuse texture shapes the look. The matching keywords are disabled below so the
            // shader stops sampling the removed maps.
            foreach (var property in new[] { "_MaskMap", "_NormalMap", "_EmissiveColorMap" })
            {
                if (_material.HasProperty(property)) _material.SetTexture(property, (Texture)null);
            }
            _material.DisableKeyword("_NORMALMAP");
            _material.DisableKeyword("_MASKMAP");
        }
        renderer.sharedMaterial = _material;
    }
}

public sealed class RaptorBlackPlushItem : PhysicsProp
{
    /// <summary>
    /// -1 means no authored value. OnScrapValueChanged ignores negatives, so the item keeps
    /// whatever scrap value it already had.
    /// </summary>
    public readonly NetworkVariable<int> AuthoredScrapValue = new(-1,
        NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
    public readonly NetworkVariable<bool> ContainedInRaptor = new(false,
        NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);

    public override void ItemActivate(bool used, bool buttonDown = true)
    {
        base.ItemActivate(used, buttonDown);
        // The base behaviour always runs first. The chirp plays only on button press, and not when
        // the item is used up or contained.
        if (!buttonDown || itemUsedUp || ContainedInRaptor.Value) return;
        var source = GetComponent<AudioSource>(); var clip = RaptorPlugin.TongueWarning;
        if (source == null || clip == null) return;
        source.pitch = RaptorBlackPlushFactory.ChirpPitch; source.PlayOneShot(clip);
    }

    /// <summary>
    /// Each variable is added to NetworkVariableFields, bound to this behaviour and named. Skipping
    /// these steps would leave it out of the object's synchronization.
    /// </summary>
    protected override void __initializeVariables()
    {
        base.__initializeVariables();
        NetworkVariableFields.Add(AuthoredScrapValue);
        AuthoredScrapValue.Initialize(this);
        __nameNetworkVariable(AuthoredScrapValue, nameof(AuthoredScrapValue));

        NetworkVariableFields.Add(ContainedInRaptor);
        ContainedInRaptor.Initialize(this);
        __nameNetworkVariable(ContainedInRaptor, nameof(ContainedInRaptor));
    }

    public override void OnNetworkSpawn()
    {
        // Clears any hide flags before the base spawn, so flags such as DontSave or
        // HideInHierarchy no longer apply. The before and after values are logged.
        var hideFlagsBefore = gameObject.hideFlags;
        if (hideFlagsBefore != HideFlags.None)
        {
            gameObject.hideFlags = HideFlags.None;
        }
        RaptorPlugin.Log.LogInfo($"[BlackPlushSave] live spawn id={NetworkObjectId}; " +
            $"hideFlags={hideFlagsBefore}->{gameObject.hideFlags}, active={gameObject.activeInHierarchy}, scene='{gameObject.scene.name}'");
        base.OnNetworkSpawn();
        RaptorBlackPlushFactory.EnsureNativeScrapIcon();
        AuthoredScrapValue.OnValueChanged += OnScrapValueChanged;
        ContainedInRaptor.OnValueChanged += OnContainedChanged;
        // OnValueChanged fires only on later changes, so current values are replayed here by hand.
        // Passing !Value as previous makes containment look like a real change: Value false gives
        // (true, false), which re-enables the renderer, colliders and grabbing.
        OnScrapValueChanged(-1, AuthoredScrapValue.Value);
        OnContainedChanged(!ContainedInRaptor.Value, ContainedInRaptor.Value);
    }

    public override void OnNetworkDespawn()
    {
        // Only the server logs a snapshot. Any exception from it is swallowed so despawn still
        // unsubscribes and calls the base.
        if (NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer)
        {
            try { RaptorPlugin.Log.LogInfo($"[BlackPlushSave] despawn {RaptorBlackPlushPersistence.Snapshot(this)}"); }
            catch (Exception) { }
        }
        AuthoredScrapValue.OnValueChanged -= OnScrapValueChanged;
        ContainedInRaptor.OnValueChanged -= OnContainedChanged;
        base.OnNetworkDespawn();
    }

    private void OnScrapValueChanged(int previous, int current)
    {
        if (current >= 0)
        {
            SetScrapValue(current);
        }
    }

    /// <summary>
    /// While contained, the item is hidden and frozen: renderer and every child collider (inactive
    /// ones included) are off, the body is kinematic without gravity, and grabbing is off. False
    /// reverses each step. Every state is set absolutely, so running this twice gives the same
    /// result.
    /// </summary>
    private void OnContainedChanged(bool previous, bool current)
    {
        var renderer = mainObjectRenderer;
        if (renderer != null)
        {
            renderer.enabled = !current;
        }
        foreach (var collider in GetComponentsInChildren<Collider>(true))
        {
            if (collider != null) collider.enabled = !current;
        }
        if (propBody != null)
        {
            propBody.isKinematic = current;
            propBody.useGravity = !current;
        }
        grabbable = !current;
    }

    /// <summary>
    /// Must run before spawn, where the write sets the variable's initial value. The read-back
    /// throws if the write was not kept. The handler is called directly because OnNetworkSpawn has
    /// not subscribed yet.
    /// </summary>
    internal void PrepareContainedBeforeSpawn()
    {
        if (IsSpawned)
        {
            throw new InvalidOperationException("Black Plush containment must be prepared before network spawn.");
        }

        ContainedInRaptor.Value = true;
        if (!ContainedInRaptor.Value)
        {
            throw new InvalidOperationException("Black Plush pre-spawn containment was not accepted.");
        }
        OnContainedChanged(false, true);
    }

    /// <summary>
    /// Does nothing on clients or before spawn. The direct handler call applies the change locally
    /// right away.
    /// </summary>
    internal void SetContainedOnServer(bool contained)
    {
        if (!IsServer || !IsSpawned)
        {
            return;
        }

        ContainedInRaptor.Value = contained;
        OnContainedChanged(!contained, contained);
    }
}

internal static class RaptorBlackPlushPersistence
{
    /// <summary>
    /// Set only after both patches succeed, so a skipped or failed install is tried again on the
    /// next call.
    /// </summary>
    private static bool _installed;

    internal static void Install()
    {
        if (_installed) return;

        try
        {
            // AccessTools finds both methods by name. If either is missing, nothing is patched.
            var roundEnd = AccessTools.Method(typeof(RoundManager), "DespawnPropsAtEndOfRound");
            var shipSave = AccessTools.Method(typeof(GameNetworkManager), "SaveItemsInShip");
            if (roundEnd is null || shipSave is null)
            {
                RaptorPlugin.Log.LogWarning("[BlackPlushSave] Missing V81 round-end or ship-save method; native item processing left unchanged.");
                return;
            }

            var harmony = new Harmony("LethalRaptor.black-plush-persistence");
            harmony.Patch(roundEnd, prefix: new HarmonyMethod(typeof(RaptorBlackPlushPersistence), nameof(BeforeRoundEnd)));
            harmony.Patch(shipSave, prefix: new HarmonyMethod(typeof(RaptorBlackPlushPersistence), nameof(BeforeSave)));
            _installed = true;
            RaptorPlugin.Log.LogInfo("[BlackPlushSave] Native V81 round-end reconciliation and ship-save diagnostics installed.");
        }
        catch (Exception exception)
        {
            RaptorPlugin.Log.LogWarning($"[BlackPlushSave] Could not install ship persistence check: {RaptorPrivacy.Error(exception)}");
        }
    }

    private static void BeforeRoundEnd()
    {
        try
        {
            // Server only. A plush gets both ship flags only if it is spawned, not contained, not
            // deactivated or used up, and inside the ship bounds but not yet flagged. For example,
            // a plush dropped inside the bounds with isInShipRoom false is flagged before the
            // round-end method runs, while a contained plush stays unflagged.
            if (NetworkManager.Singleton == null || !NetworkManager.Singleton.IsServer) return;

            foreach (var plush in UnityEngine.Object.FindObjectsOfType<RaptorBlackPlushItem>())
            {
                if (plush == null) continue;
                var insideShip = IsInsideShip(plush);
                var correctedShipFlag = plush.IsSpawned && !plush.ContainedInRaptor.Value &&
                    !plush.deactivated && !plush.itemUsedUp && insideShip && !plush.isInShipRoom;
                if (correctedShipFlag)
                {
                    plush.isInShipRoom = true;
                    plush.isInElevator = true;
                }
                RaptorPlugin.Log.LogInfo($"[BlackPlushSave] round-end {Snapshot(plush)}; correctedShipFlag={correctedShipFlag}");
            }
        }
        catch (Exception exception)
        {
            // The exception is caught so the prefix returns normally and the patched method still
            // runs.
            RaptorPlugin.Log.LogWarning($"[BlackPlushSave] Round-end inspection failed; native processing continues: {RaptorPrivacy.Error(exception)}");
        }
    }

    private static void BeforeSave()
    {
        try
        {
            if (NetworkManager.Singleton == null || !NetworkManager.Singleton.IsServer) return;
            // Counts only non-null plush objects found in the scene. The total is logged after the
            // per-item lines.
            var count = 0;
            foreach (var plush in UnityEngine.Object.FindObjectsOfType<RaptorBlackPlushItem>())
            {
                if (plush == null) continue;
                count++;
                RaptorPlugin.Log.LogInfo($"[BlackPlushSave] pre-save {Snapshot(plush)}");
            }
            RaptorPlugin.Log.LogInfo($"[BlackPlushSave] pre-save activePlushCount={count}");
        }
        catch (Exception exception)
        {
            RaptorPlugin.Log.LogWarning($"[BlackPlushSave] Pre-save inspection failed; native save continues: {RaptorPrivacy.Error(exception)}");
        }
    }

    /// <summary>
    /// Builds a one-line diagnostic. registered is true only when the item's itemProperties appear
    /// in the round's allItemsList. NetworkObjectId is read only once the item is spawned.
    /// </summary>
    internal static string Snapshot(RaptorBlackPlushItem item)
    {
        var start = StartOfRound.Instance;
        var registered = start != null && start.allItemsList != null &&
            start.allItemsList.itemsList != null &&
            start.allItemsList.itemsList.Contains(item.itemProperties);
        return $"id={(item.IsSpawned ? item.NetworkObjectId.ToString() : "unspawned")}, " +
            $"registered={registered}, active={item.gameObject.activeInHierarchy}, " +
            $"hideFlags={item.gameObject.hideFlags}, " +
            $"contained={item.ContainedInRaptor.Value}, shipRoom={item.isInShipRoom}, " +
            $"elevator={item.isInElevator}, insideShipBounds={IsInsideShip(item)}, " +
            $"held={item.isHeld}, deactivated={item.deactivated}, usedUp={item.itemUsedUp}, " +
            $"scrapValue={item.scrapValue}, pos={item.transform.position}";
    }

    private static bool IsInsideShip(RaptorBlackPlushItem item)
    {
        // Tests the position against the axis-aligned world bounds of shipBounds. Returns false
        // when StartOfRound or shipBounds is missing.
        var start = StartOfRound.Instance;
        return start != null && start.shipBounds != null &&
            start.shipBounds.bounds.Contains(item.transform.position);
    }
}

internal static class RaptorBlackPlushPresentationRules
{
    internal const int DroppedYawFlipDegrees = 180;
    internal const float GroundVerticalOffset = 0f;

    internal static bool IsNativeHudScrapHologram(int layer, int rendererPriority)
    {
        // True only for the exact pair of layer 5 and priority 70; either value alone does not
        // match.
        return layer == 5 && rendererPriority == 70;
    }

    internal static bool IsNativeGearSpriteName(string name)
    {
        // Null, empty and whitespace names return false. Others are trimmed and lowercased first,
        // so " GearIcon " matches.
        if (string.IsNullOrWhiteSpace(name)) return false;
        var normalized = name.Trim().ToLowerInvariant();
        return normalized == "gear" || normalized == "gearicon" || normalized == "gear_icon" ||
               normalized == "scrapicon" || normalized == "scrap_icon" ||
               normalized == "scrapgear" || normalized == "scrap_gear";
    }

    internal static readonly string[] VanillaScrapIconSourceNames = new[]
    {
        "Metal sheet", "Big bolt", "V-type engine", "Large axle", "Toy cube",
        "Dust pan", "Rubber Ducky", "Bottles", "Zed Dog"
    };
}

internal static class RaptorBlackPlushRules
{
    internal static bool IsZedDog(string nativeItemName)
    {
        // Trims and ignores case, accepting both the spaced and the unspaced spelling. A null name
        // gives false.
        return string.Equals(nativeItemName?.Trim(), "Zed Dog", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(nativeItemName?.Trim(), "ZedDog", StringComparison.OrdinalIgnoreCase);
    }

    internal static bool CanConvert(bool sourceIsZedDog, bool sourceSpawned, bool sourceHeld,
        bool raptorAlive, bool closeEnough, int occupiedSlots, int maxSlots)
    {
        // Every condition must hold. A full slot count blocks conversion: 3 of 3 returns false,
        // while 2 of 3 passes.
        return sourceIsZedDog && sourceSpawned && !sourceHeld && raptorAlive &&
            closeEnough && occupiedSlots < maxSlots;
    }

    internal static bool IsReplacement(string nativeItemName)
    {
        // Unlike IsZedDog, this match is exact, with no trimming and case-sensitive, so "black
        // plush" returns false.
        return string.Equals(nativeItemName, "Black Plush", StringComparison.Ordinal);
    }
}
