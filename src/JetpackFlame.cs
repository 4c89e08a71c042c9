using System;
using System.Collections.Generic;
using System.Reflection;
using Unity.Netcode;
using UnityEngine;

namespace LethalRaptor;

/// <summary>V81: render the game's existing rear JetpackItem.fireEffect object as-is.
/// There is intentionally no procedural flicker, no strobe, no strength animation,
/// and no custom material. This component attaches a copy of that particle graph
/// to the Raptor and keeps it at the tail rig. The copy only has its audio
/// silenced; an effect carrying gameplay or network components is not cloned.
/// The visual is hidden before detonation so the blast is not hidden behind
/// engine fire.</summary>
public sealed class RaptorJetpackFlame : MonoBehaviour
{
    public RaptorAI AI;
    public RaptorJetpackFlight Flight;
    // V86: tuck the single merged exhaust under the Raptor tail, opposite the body.
    internal const float BelowTailMeters = 0.32f;
    internal const float BehindTailMeters = 0.65f;
    private const float RetrySeconds = 2.5f;

    private Transform _tailBase;
    private GameObject _flame;
    private float _retryAt;
    private bool _missingLogged;
    private int _nativeParticleCount;
    private int _resetShapeCount;
    private int _centeredRendererCount;

    private void LateUpdate()
    {
        // Each of these states only deactivates the copy and keeps it for reuse. Detonation hides
        // it so the blast is not covered by engine fire.
        if (AI == null || Flight == null || AI.isEnemyDead ||
            !Flight.GlowActive || Flight.DetonationPending)
        {
            if (_flame != null && _flame.activeSelf) _flame.SetActive(false);
            return;
        }

        if (_flame == null)
        {
            // Unscaled time keeps the retry cadence running when the time scale is zero. _retryAt
            // starts at zero, so the first attempt happens at once.
            if (Time.unscaledTime < _retryAt) return;
            _retryAt = Time.unscaledTime + RetrySeconds;
            TryCreateFlame();
        }
        if (_flame == null) return;

        // The flame is placed before it is activated, so its first visible frame is never at a
        // stale position.
        MoveToTail();
        // Particles restart only when the copy goes from hidden to shown, not every frame.
        if (!_flame.activeSelf)
        {
            _flame.SetActive(true);
            var played = PlayNativeParticles(_flame);
            RaptorPlugin.Log.LogInfo(
                $"[JetpackFlame] ACTIVE Raptor={AI.NetworkObjectId}, " +
                $"nativeSystems={_nativeParticleCount}, started={played}, " +
                $"centeredRenderers={_centeredRendererCount}, shapeResets={_resetShapeCount}, " +
                $"tailBehind={BehindTailMeters:0.00}m, tailBelow={BelowTailMeters:0.00}m, " +
                $"worldRear={-AI.transform.forward}.");
        }
    }

    private void TryCreateFlame()
    {
        var prefab = FindNativeFlame();
        if (prefab == null)
        {
            // Warns once per run of misses. The flag is cleared only once a source is found.
            if (!_missingLogged)
            {
                _missingLogged = true;
                RaptorPlugin.Log.LogWarning(
                    "[JetpackFlame] V81 JetpackItem.fireEffect not ready; will retry.");
            }
            return;
        }
        // Inactive children are checked too. This path does not set the flag, so the warning
        // repeats on every 2.5 s retry.
        if (prefab.GetComponentInChildren<NetworkObject>(true) != null ||
            prefab.GetComponentInChildren<JetpackItem>(true) != null)
        {
            RaptorPlugin.Log.LogWarning(
                "[JetpackFlame] original fireEffect includes a gameplay/network component; refusing to clone.");
            return;
        }
        _missingLogged = false;
        try
        {
            // With worldPositionStays false, the copy is parented to the creature and is destroyed
            // along with it.
            _flame = UnityEngine.Object.Instantiate(prefab, AI.transform, false);
            _flame.name = "RaptorJetpackFlame_V81_MergedRearExhaust";
            // The copy stays hidden until LateUpdate shows it and starts its particles.
            _flame.SetActive(false);

            // Existing game VFX may include its own AudioSources. A silent Raptor
            // is the explicit product design, so neutralize those sources only.
            foreach (var audio in _flame.GetComponentsInChildren<AudioSource>(true))
            {
                // The sources are stopped, muted and disabled, so none can be re-enabled by
                // playing the effect.
                audio.Stop();
                audio.mute = true;
                audio.enabled = false;
            }

            ResolveTailBase();
            MoveToTail();

            // Preserve the original Shape module resources. Only collapse the
            // nozzle components onto the tail anchor and zero their shape
            // origin, so every emitter contributes to one tail exhaust.
            MergeNozzlesPreservingNativeEffects(_flame);
            RaptorPlugin.Log.LogInfo(
                "[JetpackFlame] native fireEffect retained and centered: " +
                $"Raptor={AI.NetworkObjectId}, nativeParticles={_nativeParticleCount}, " +
                $"centeredRenderers={_centeredRendererCount}, " +
                $"shapePositionRotationResets={_resetShapeCount}, " +
                "subEmitters=preserved, anchor=" + (_tailBase != null ? _tailBase.name : "root fallback") +
                $", behind={BehindTailMeters:0.00}m, below={BelowTailMeters:0.00}m.");
        }
        catch (Exception ex)
        {
            // A partly built copy is discarded, so the next retry starts from the prefab again.
            if (_flame != null) UnityEngine.Object.Destroy(_flame);
            _flame = null;
            _nativeParticleCount = 0;
            RaptorPlugin.Log.LogWarning(
                $"[JetpackFlame] native exhaust creation failed: {RaptorPrivacy.Error(ex)}");
        }
    }

    private static GameObject FindNativeFlame()
    {
        // The jetpack prefab in the game's item list is the source.
        // Resources.FindObjectsOfTypeAll is only a fallback (it also returns
        // inactive objects hidden from FindObjectsOfType).
        var items = StartOfRound.Instance?.allItemsList?.itemsList;
        if (items != null)
        {
            foreach (var item in items)
            {
                if (item == null || item.spawnPrefab == null) continue;
                var jetpack = item.spawnPrefab.GetComponent<JetpackItem>();
                if (jetpack != null && jetpack.fireEffect != null)
                    return jetpack.fireEffect;
            }
        }

        foreach (var jetpack in UnityEngine.Resources.FindObjectsOfTypeAll<JetpackItem>())
        {
            if (jetpack != null && jetpack.fireEffect != null)
                return jetpack.fireEffect;
        }
        return null;
    }

    private void MergeNozzlesPreservingNativeEffects(GameObject root)
    {
        _nativeParticleCount = 0;
        _resetShapeCount = 0;
        _centeredRendererCount = 0;
        var effectTransforms = new HashSet<Transform>();

        // Do not replace particle lifetime, color, render material, or the
        // sub-emitter wiring. Reset only each Shape module's local
        // origin/rotation so that module places the existing flame at the tail.
        foreach (var component in root.GetComponentsInChildren<Component>(true))
        {
            // The type is matched by its full name, so only exact ParticleSystem components count,
            // not subclasses.
            if (component == null || component.GetType().FullName != "UnityEngine.ParticleSystem")
                continue;
            _nativeParticleCount++;
            effectTransforms.Add(component.transform);
            // Unity module structs write through to their owning system, so setting a value on the
            // boxed module still takes effect.
            var resetPosition = SetModuleValue(component, "shape", "position", Vector3.zero);
            var resetRotation = SetModuleValue(component, "shape", "rotation", Vector3.zero);
            // Partial reflection drift across Unity versions is acceptable, but
            // never let Shape resets abort renderer centering and graph attach.
            if (resetPosition && resetRotation) _resetShapeCount++;
        }

        foreach (var renderer in root.GetComponentsInChildren<Renderer>(true))
        {
            // The root is the anchor itself and is left where MoveToTail puts it.
            if (renderer == null || renderer.gameObject == root) continue;
            effectTransforms.Add(renderer.transform);
            _centeredRendererCount++;
        }

        var ordered = new List<Transform>(effectTransforms);
        // Parents sort before children. Setting a parent's world pose after its child would drag
        // the child off the root again.
        ordered.Sort((left, right) => TransformDepth(left, root.transform)
            .CompareTo(TransformDepth(right, root.transform)));
        foreach (var effectTransform in ordered)
        {
            if (effectTransform == null || effectTransform == root.transform) continue;
            // Every emitter and renderer collapses onto the root pose, giving one merged exhaust.
            effectTransform.position = root.transform.position;
            effectTransform.rotation = root.transform.rotation;
        }

        // Log the retained particle systems so the material/renderer pair can be identified.
        int index = 0;
        foreach (var component in root.GetComponentsInChildren<Component>(true))
        {
            if (component == null || component.GetType().FullName != "UnityEngine.ParticleSystem")
                continue;
            // At most 12 systems are logged. The index is incremented first, so logged indexes run
            // 1 to 12.
            if (index++ >= 12) break;
            var renderer = component.GetComponent<Renderer>();
            RaptorPlugin.Log.LogInfo(
                $"[JetpackFlame] retained native component index={index}, " +
                $"name='{component.gameObject.name}', " +
                $"material='{(renderer != null && renderer.sharedMaterial != null ? renderer.sharedMaterial.name : "<none>")}', " +
                $"activeSelf={component.gameObject.activeSelf}, rendererEnabled={renderer != null && renderer.enabled}.");
        }

        if (_nativeParticleCount == 0)
            RaptorPlugin.Log.LogWarning(
                "[JetpackFlame] native effect has no ParticleSystem; visuals may be driven by renderers/other VFX.");
    }

    private static int TransformDepth(Transform child, Transform root)
    {
        int depth = 0;
        // The 256 cap bounds the walk. A transform outside root returns its depth to the scene
        // root.
        while (child != null && child != root && depth < 256)
        {
            child = child.parent;
            depth++;
        }
        return depth;
    }

    // The ParticleSystem is reached by reflection: read one of its module
    // properties (e.g. "shape") and set a writable property on that module,
    // so the Shape module keeps the centered position/rotation.
    private static bool SetModuleValue(Component component, string moduleName, string name, object value)
    {
        try
        {
            var module = component.GetType()
                .GetProperty(moduleName, BindingFlags.Instance | BindingFlags.Public)
                ?.GetValue(component);
            var property = module?.GetType().GetProperty(name, BindingFlags.Instance | BindingFlags.Public);
            // Returns false instead of throwing when the module or a writable property is absent.
            if (module == null || property == null || !property.CanWrite) return false;
            property.SetValue(module, value);
            return true;
        }
        catch (Exception ex)
        {
            RaptorPlugin.Log.LogWarning(
                $"[JetpackFlame] reset {moduleName}.{name} failed: {RaptorPrivacy.Error(ex)}");
            return false;
        }
    }

    private static int PlayNativeParticles(GameObject flame)
    {
        int played = 0;
        foreach (var component in flame.GetComponentsInChildren<Component>(true))
        {
            if (component == null || component.GetType().FullName != "UnityEngine.ParticleSystem")
                continue;
            try
            {
                // Play(true) also starts child systems. Systems with neither overload are skipped
                // and not counted.
                var withChildren = component.GetType().GetMethod("Play", new Type[] { typeof(bool) });
                if (withChildren != null)
                    withChildren.Invoke(component, new object[] { true });
                else
                {
                    var play = component.GetType().GetMethod("Play", Type.EmptyTypes);
                    if (play == null) continue;
                    play.Invoke(component, null);
                }
                played++;
            }
            catch (Exception ex)
            {
                RaptorPlugin.Log.LogWarning(
                    $"[JetpackFlame] native particle start failed: {RaptorPrivacy.Error(ex)}");
            }
        }
        return played;
    }

    private void ResolveTailBase()
    {
        // Resolves once and caches the result. Without rig nodes the anchor stays null and the
        // body-local fallback is used.
        if (_tailBase != null || AI?.PosePlayer?.RigNodes == null) return;
        foreach (var bone in AI.PosePlayer.RigNodes)
        {
            // Only a bone named exactly "Tail_01" is taken, and the first match wins.
            if (bone != null && bone.name == "Tail_01") { _tailBase = bone; return; }
        }
    }

    private void MoveToTail()
    {
        if (_flame == null || AI == null) return;
        if (_tailBase == null) ResolveTailBase();
        var body = AI.transform;
        // This is a fixed body-local point behind and above the origin, used when no tail bone is
        // found.
        Vector3 anchor = _tailBase != null
            ? _tailBase.position
            : body.TransformPoint(new Vector3(0f, 1.25f, -0.95f));
        // The offsets follow the body axes, not the bone's: 0.32 m down along body.up and 0.65 m
        // back along body.forward.
        _flame.transform.position = anchor - body.up * BelowTailMeters - body.forward * BehindTailMeters;
        // The effect's forward axis points out of the rear of the body.
        _flame.transform.rotation = Quaternion.LookRotation(-body.forward, body.up);
    }

    private void OnDisable()
    {
        // _tailBase is cleared so the rig is looked up again after re-enable. _retryAt is kept.
        if (_flame != null) UnityEngine.Object.Destroy(_flame);
        _flame = null;
        _tailBase = null;
    }
}

/// <summary>Pure selection policy. It prefers dedicated exhaust
/// nozzle/jet objects over smoke, sparks, trails, or other adjacent particles.</summary>
internal static class RaptorJetpackFlameSelection
{
    /// <summary>
    /// Returns -1 for a null or empty list. Null names score as empty strings. Ties keep the
    /// earlier index, for example "JetFlame" scores 45 and "FireSmoke" scores -10.
    /// </summary>
    internal static int Choose(IReadOnlyList<string> names)
    {
        if (names == null || names.Count == 0) return -1;
        int best = -1;
        int bestScore = int.MinValue;
        for (int i = 0; i < names.Count; i++)
        {
            var value = (names[i] ?? "").ToLowerInvariant();
            int score = 0;
            if (value.Contains("flame") || value.Contains("fire")) score += 30;
            if (value.Contains("jet") || value.Contains("exhaust") || value.Contains("thrust"))
                score += 15;
            if (value.Contains("smoke") || value.Contains("spark") ||
                value.Contains("trail") || value.Contains("steam") ||
                value.Contains("mist")) score -= 40;
            if (best == -1 || score > bestScore) { best = i; bestScore = score; }
        }
        return best;
    }
}
