/*
 * Applies and undoes the effects seen by a swallowed local player. RaptorStomachView.Update is
 * meant to be called repeatedly: it captures the current audio listener and forces a low-pass
 * filter on it, builds a full-screen tint canvas once, and starts one RaptorStomachBlur. UI or
 * blur failures set flags, so those steps are not retried until Restore clears them. Canvas,
 * RawImage and all HDRP types are found by reflection at runtime. Restore destroys what was
 * created and returns a filter that already existed to its saved settings.
 */
using System;
using GameNetcodeStuff;
using UnityEngine;

namespace LethalRaptor;

/// <summary>
/// Name checks trim whitespace first, and a null name never matches. IsAirHorn also removes every
/// space, so "Air horn" matches as well as "Airhorn".
/// </summary>
internal static class RaptorStoredUtilityRules
{
    internal const float GoldSpeedMultiplier = 0.8f;

    internal static bool IsGoldBar(string name)
        => string.Equals(name?.Trim(), "Gold bar", StringComparison.OrdinalIgnoreCase);

    internal static bool IsAirHorn(string name)
        => string.Equals(name?.Trim().Replace(" ", string.Empty), "Airhorn", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Example: a baseline of 5 with gold gives 5 * 0.8 = 4, and without gold it stays 5.
    /// </summary>
    internal static float GoldSpeed(float baseline, bool hasGold)
        => hasGold ? baseline * GoldSpeedMultiplier : baseline;
}

// Swallowed-player audio/visual layers: listener low-pass, a static bile tint overlay and an HDRP depth-of-field blur,
// each restored exactly when the player leaves the stomach.
internal sealed class RaptorStomachView
{
    internal const float ListenerCutoffHz = 700f;
    internal const float BileOpacity = 0.36f;                   // override the picture RawImage's native alpha, not only the tint RGB
    internal static readonly Color BileBaseColor = new(0.22745098f, 0.25490198f, 0.003921569f, BileOpacity); // #3A4101
    /// <summary>
    /// The listener and its filter are tracked together, so a listener switch can undo changes made
    /// to the previous one.
    /// </summary>
    private AudioListener _listener;
    private AudioLowPassFilter _listenerFilter;
    /// <summary>
    /// _filterCreated decides whether RestoreListener destroys the filter or writes the saved
    /// enabled, cutoff and Q values back.
    /// </summary>
    private bool _filterCreated, _filterWasEnabled;
    private float _originalCutoff, _originalQ;
    private GameObject _canvasObject;
    /// <summary>
    /// These flags stop a failed overlay or blur from being rebuilt on every Update call.
    /// </summary>
    private bool _failedUi, _failedBlur;
    private RaptorStomachBlur _blur;

    /// <summary>
    /// localPlayer must be non-null, because it is dereferenced without a check. A blur candidate
    /// is kept only if TryStart succeeds; a failed TryStart has already cleaned up after itself.
    /// </summary>
    internal void Update(PlayerControllerB localPlayer)
    {
        EnsureListener(localPlayer);
        if (_canvasObject == null && !_failedUi) CreateOverlay();
        if (_blur == null && !_failedBlur)
        {
            var candidate = new RaptorStomachBlur();
            if (candidate.TryStart(localPlayer.gameplayCamera)) _blur = candidate; else _failedBlur = true;
        }
    }

    private void EnsureListener(PlayerControllerB localPlayer)
    {
        // Prefer the actual active listener, then only use the gameplay camera when no listener is exposed.
        var listener = localPlayer.activeAudioListener;
        if (listener == null && localPlayer.gameplayCamera != null)
            listener = localPlayer.gameplayCamera.GetComponent<AudioListener>();
        if (listener == null) return;
        // Restoring the old listener before capturing the new one removes or reverts the filter on
        // the previous listener, so it is not left muffled.
        if (listener != _listener)
        {
            RestoreListener();
            _listener = listener;
            _listenerFilter = listener.GetComponent<AudioLowPassFilter>();
            if (_listenerFilter == null)
            {
                _listenerFilter = listener.gameObject.AddComponent<AudioLowPassFilter>();
                _filterCreated = true;
            }
            else
            {
                _filterCreated = false;
                // Original settings are saved only for a filter that already existed. A filter
                // added here is simply destroyed later.
                _filterWasEnabled = _listenerFilter.enabled;
                _originalCutoff = _listenerFilter.cutoffFrequency;
                _originalQ = _listenerFilter.lowpassResonanceQ;
            }
            RaptorPlugin.Log.LogInfo($"[StomachView] local listener captured; {ListenerCutoffHz:0}Hz outside-audio low pass; existingFilter={!_filterCreated}");
        }
        // Cutoff and Q are written again on every call, so any other change to these filter values
        // is overwritten while the player is swallowed.
        if (_listenerFilter != null)
        {
            _listenerFilter.enabled = true;
            _listenerFilter.cutoffFrequency = ListenerCutoffHz;
            _listenerFilter.lowpassResonanceQ = 1f;
        }
    }

    private void RestoreListener()
    {
        if (_listenerFilter != null)
            if (_filterCreated) UnityEngine.Object.Destroy(_listenerFilter);
            else { _listenerFilter.cutoffFrequency = _originalCutoff; _listenerFilter.lowpassResonanceQ = _originalQ; _listenerFilter.enabled = _filterWasEnabled; }
        // The tracking fields are cleared so the next EnsureListener call treats any listener as
        // new.
        _listenerFilter = null; _listener = null; _filterCreated = false;
    }

    /// <summary>
    /// Tries the assembly-qualified name first, then scans every loaded assembly by full name. It
    /// returns null instead of throwing when nothing is found.
    /// </summary>
    private static Type FindType(string name, string assembly)
    {
        var type = Type.GetType(name + ", " + assembly, false);
        if (type != null) return type;
        foreach (var loaded in AppDomain.CurrentDomain.GetAssemblies())
        {
            type = loaded.GetType(name, false);
            if (type != null) return type;
        }
        return null;
    }

    /// <summary>
    /// Sets only public instance properties. A missing one throws MissingMemberException, which
    /// CreateOverlay catches as a UI failure.
    /// </summary>
    private static void Set(Component component, string property, object value)
    {
        var p = component.GetType().GetProperty(property, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public)
            ?? throw new MissingMemberException(component.GetType().Name, property);
        p.SetValue(component, value);
    }

    /// <summary>
    /// Anchors from 0 to 1 with zero offsets stretch the layer over the whole canvas. The white
    /// texture multiplied by the tint gives a uniform color, and turning off raycastTarget keeps
    /// the image from catching pointer raycasts.
    /// </summary>
    private static Component CreateLayer(Transform parent, Type rectType, Type imageType, string name, Texture2D texture, Color tint)
    {
        var go = new GameObject(name, rectType); go.transform.SetParent(parent, false);
        var rect = go.transform;
        Set(rect, "anchorMin", Vector2.zero); Set(rect, "anchorMax", Vector2.one);
        Set(rect, "offsetMin", Vector2.zero); Set(rect, "offsetMax", Vector2.zero);
        var image = go.AddComponent(imageType); Set(image, "texture", texture); Set(image, "color", tint);
        Set(image, "raycastTarget", false); return image;
    }

    /// <summary>
    /// If any step throws, the partly built canvas is destroyed and _failedUi is set, so Update
    /// stops retrying while the listener filter keeps working.
    /// </summary>
    private void CreateOverlay()
    {
        try
        {
            var canvasType = FindType("UnityEngine.Canvas", "UnityEngine.UIModule")
                ?? throw new TypeLoadException("UnityEngine.Canvas unavailable");
            var rectType = FindType("UnityEngine.RectTransform", "UnityEngine.CoreModule")
                ?? throw new TypeLoadException("UnityEngine.RectTransform unavailable");
            var rawType = FindType("UnityEngine.UI.RawImage", "UnityEngine.UI")
                ?? throw new TypeLoadException("UnityEngine.UI.RawImage unavailable");

            _canvasObject = new GameObject("LethalRaptor_SwallowedBileScreen", rectType);
            var canvas = _canvasObject.AddComponent(canvasType);
            var renderMode = canvasType.GetProperty("renderMode") ?? throw new MissingMemberException("Canvas.renderMode");
            renderMode.SetValue(canvas, Enum.ToObject(renderMode.PropertyType, 0)); // ScreenSpaceOverlay
            // Canvases with a lower sortingOrder draw beneath this overlay.
            Set(canvas, "sortingOrder", 80);

            CreateLayer(_canvasObject.transform, rectType, rawType, "UniformBileGreen_3A4101", Texture2D.whiteTexture, BileBaseColor);
            RaptorPlugin.Log.LogInfo("[StomachView] static #3A4101 at 36% opacity; no heat/wave layers; HDRP blur retained");
        }
        catch (Exception ex)
        {
            RaptorPlugin.Log.LogWarning("[StomachView] tint unavailable (700Hz audio still active): " + RaptorPrivacy.Error(ex));
            if (_canvasObject != null) UnityEngine.Object.Destroy(_canvasObject);
            _canvasObject = null; _failedUi = true;
        }
    }

    /// <summary>
    /// Clearing both failure flags lets the next Update try to build the overlay and blur again.
    /// </summary>
    internal void Restore()
    {
        RestoreListener();
        if (_canvasObject != null) UnityEngine.Object.Destroy(_canvasObject);
        _canvasObject = null; _blur?.Restore(); _blur = null; _failedUi = false; _failedBlur = false;
    }
}

// HDRP DepthOfField on a global, camera-layer volume, configured by reflection so the mod runs without an HDRP reference.
internal sealed class RaptorStomachBlur
{
    /// <summary>
    /// A far focus range of 0.03 to 0.08 m puts nearly the whole scene past the far focus end,
    /// where it is blurred.
    /// </summary>
    internal const float FarFocusStartMeters = 0.03f;
    internal const float FarFocusEndMeters = 0.08f;
    internal const float FarBlurRadius = 4.5f;
    /// <summary>
    /// If several global volumes apply, the higher priority decides which values win.
    /// </summary>
    internal const float VolumePriority = 3000f;
    private GameObject _volumeObject;
    private ScriptableObject _profile;
    private static Type FindType(string typeName, string assembly)
    {
        var type = Type.GetType(typeName + ", " + assembly, false);
        if (type != null) return type;
        foreach (var loaded in AppDomain.CurrentDomain.GetAssemblies())
        {
            type = loaded.GetType(typeName, false);
            if (type != null) return type;
        }
        return null;
    }

    /// <summary>
    /// Checks public fields first, then readable public properties. A missing member returns null,
    /// and callers treat that null as missing.
    /// </summary>
    private static object Read(object target, string member)
    {
        const System.Reflection.BindingFlags flags = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public;
        var type = target.GetType();
        var field = type.GetField(member, flags); if (field != null) return field.GetValue(target);
        var property = type.GetProperty(member, flags); return property?.CanRead == true ? property.GetValue(target) : null;
    }

    /// <summary>
    /// Checks writable properties first, then fields. Unlike Read, it throws when neither exists.
    /// </summary>
    private static void Write(object target, string member, object value)
    {
        const System.Reflection.BindingFlags flags = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public;
        var type = target.GetType();
        var property = type.GetProperty(member, flags);
        if (property != null && property.CanWrite) { property.SetValue(target, value); return; }
        var field = type.GetField(member, flags);
        if (field != null) { field.SetValue(target, value); return; }
        throw new MissingMemberException(type.Name, member);
    }

    /// <summary>
    /// The member is a volume parameter wrapper whose value is held in its own member named value.
    /// A string request against an enum value picks the first enum name that contains the string,
    /// ignoring case. Other requests are converted to the value's type when the types differ.
    /// overrideState is set to true so the profile actually applies the value.
    /// </summary>
    private static void SetParameter(object volumeComponent, string member, object requested)
    {
        object parameter = Read(volumeComponent, member) ?? throw new MissingMemberException(volumeComponent.GetType().Name, member);
        object value = Read(parameter, "value") ?? throw new MissingMemberException(parameter.GetType().Name, "value");
        object assigned = requested;
        if (requested is string modeName && value.GetType().IsEnum)
        {
            var enumName = Array.Find(Enum.GetNames(value.GetType()),
                n => n.IndexOf(modeName, StringComparison.OrdinalIgnoreCase) >= 0);
            if (enumName == null) throw new MissingMemberException("HDRP DepthOfFieldMode", modeName);
            assigned = Enum.Parse(value.GetType(), enumName);
        }
        else if (requested.GetType() != value.GetType()) assigned = Convert.ChangeType(requested, value.GetType());
        Write(parameter, "value", assigned);
        Write(parameter, "overrideState", true);
    }

    /// <summary>
    /// Skips silently if the property is missing or read-only, and never falls back to fields.
    /// These settings are treated as optional.
    /// </summary>
    private static void OptionalProperty(object target, string member, object value)
    {
        var property = target.GetType().GetProperty(member, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);
        if (property != null && property.CanWrite) property.SetValue(target, value);
    }

    private static int PickCameraVolumeLayer(Camera camera)
    {
        // HDRP's camera data stores the volume include mask; use its first included layer, else layer zero.
        if (camera == null) return 0;
        try
        {
            var dataType = FindType("UnityEngine.Rendering.HighDefinition.HDAdditionalCameraData",
                "Unity.RenderPipelines.HighDefinition.Runtime");
            if (dataType == null) return 0;
            var data = camera.GetComponent(dataType);
            if (data == null) return 0;
            var maskParameter = Read(data, "volumeLayerMask");
            var maskValue = maskParameter == null ? null : Read(maskParameter, "value");
            if (maskValue == null) return 0;
            int mask = Convert.ToInt32(maskValue);
            // If layer 0 is included it is returned directly. Otherwise the lowest set bit wins:
            // for example, a mask of 0b1000 gives layer 3.
            if ((mask & (1 << 0)) != 0) return 0;
            for (int layer = 1; layer < 32; layer++)
                if ((mask & (1 << layer)) != 0) return layer;
        }
        catch (Exception) { }
        return 0;
    }

    /// <summary>
    /// Returns true at once if a volume already exists. Any failure calls Restore to destroy the
    /// partly built volume and profile, then returns false.
    /// </summary>
    internal bool TryStart(Camera gameplayCamera)
    {
        if (_volumeObject != null) return true;
        try
        {
            var volumeType = FindType("UnityEngine.Rendering.Volume", "Unity.RenderPipelines.Core.Runtime")
                ?? throw new TypeLoadException("UnityEngine.Rendering.Volume not loaded");
            var profileType = FindType("UnityEngine.Rendering.VolumeProfile", "Unity.RenderPipelines.Core.Runtime")
                ?? throw new TypeLoadException("UnityEngine.Rendering.VolumeProfile not loaded");
            var depthType = FindType("UnityEngine.Rendering.HighDefinition.DepthOfField", "Unity.RenderPipelines.HighDefinition.Runtime")
                ?? throw new TypeLoadException("HDRP DepthOfField not loaded");
            _volumeObject = new GameObject("LethalRaptor_SwallowedBlurVolume");
            // Putting the volume on a layer from the camera's volume mask lets the camera pick it
            // up.
            _volumeObject.layer = PickCameraVolumeLayer(gameplayCamera);
            var volume = _volumeObject.AddComponent(volumeType);
            _profile = ScriptableObject.CreateInstance(profileType);
            var add = profileType.GetMethod("Add", new[] { typeof(Type), typeof(bool) })
                ?? throw new MissingMethodException("VolumeProfile.Add(Type, bool)");
            // The second argument, true, is passed to VolumeProfile.Add together with the
            // DepthOfField type.
            var depth = add.Invoke(_profile, new object[] { depthType, true })
                ?? throw new InvalidOperationException("VolumeProfile.Add returned no DepthOfField component");
            SetParameter(depth, "focusMode", "Manual");
            SetParameter(depth, "farFocusStart", FarFocusStartMeters);
            SetParameter(depth, "farFocusEnd", FarFocusEndMeters);
            // Quality is optional: if setting it fails, HDRP's default is kept and setup
            // continues.
            var quality = Read(depth, "quality");
            if (quality != null)
            {
                try
                {
                    var qualityValue = Read(quality, "value");
                    if (qualityValue != null)
                    {
                        // An enum quality gets the enum value 3. Any other type gets 3 converted
                        // to that type.
                        object high = qualityValue.GetType().IsEnum ? Enum.ToObject(qualityValue.GetType(), 3)
                            : Convert.ChangeType(3, qualityValue.GetType());
                        Write(quality, "value", high); Write(quality, "overrideState", true);
                    }
                }
                catch (Exception) { /* Keep HDRP's default quality. */ }
            }
            OptionalProperty(depth, "farMaxBlur", FarBlurRadius);
            OptionalProperty(depth, "farSampleCount", 8);
            OptionalProperty(depth, "highQualityFiltering", true);
            // The profile is attached only after every parameter has been configured.
            Write(volume, "isGlobal", true); Write(volume, "priority", VolumePriority);
            Write(volume, "weight", 1f); Write(volume, "sharedProfile", _profile);
            RaptorPlugin.Log.LogInfo($"[StomachView] HDRP static depth blur configured: farFocus={FarFocusStartMeters:0.00}-{FarFocusEndMeters:0.00}m, radius={FarBlurRadius:0.0}, layer={_volumeObject.layer}; live image needs game verification");
            return true;
        }
        catch (Exception ex)
        {
            Restore();
            RaptorPlugin.Log.LogWarning("[StomachView] HDRP blur unavailable; static green tint and 700Hz filter remain: " + RaptorPrivacy.Error(ex));
            return false;
        }
    }

    /// <summary>
    /// Both the volume object and the profile made with CreateInstance are destroyed. The fields
    /// are then cleared, so calling it again does nothing.
    /// </summary>
    internal void Restore()
    {
        if (_volumeObject != null) UnityEngine.Object.Destroy(_volumeObject);
        if (_profile != null) UnityEngine.Object.Destroy(_profile);
        _volumeObject = null; _profile = null;
    }
}
