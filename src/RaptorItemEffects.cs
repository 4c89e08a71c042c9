/*
 * Turns items a Raptor swallows into belly effects: a snapshot of each item's light and sound
 * state is taken on contact, becomes an active effect when the item is stored, and is removed on
 * release. While an effect is active, the item's own lights are disabled and its audio sources
 * muted, and the saved originals are put back when the effect ends. Each Tick re-applies the
 * muting, lets the owner switch off effects whose battery is gone, runs the walkie relay and a
 * muffled boombox emitter, and recomputes one belly light, with the teleporter beam and jetpack
 * glow taking precedence over items. The owner sends store, release and periodic full-sync
 * messages on a per-Raptor named channel, and the server relays them to the other clients. Nothing
 * runs until Initialize succeeds, because _ready gates every entry point.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace LethalRaptor
{
    /// <summary>
    /// Remembers stored flashlight/Apparatus items, enables each colored light on
    /// the server and client representing that Raptor, mutes its source copy, and
    /// removes effects when the item is released.
    /// </summary>
    public sealed class RaptorItemEffects : MonoBehaviour
    {
        /// <summary>
        /// Must be assigned before Initialize; almost every method dereferences it without a null
        /// check.
        /// </summary>
        public RaptorAI AI;
        /// <summary>
        /// Wire layout: a Version byte, then an op byte. Store adds an 8-byte id and 4 flag/tint
        /// bytes, release adds only the id, and sync adds a count byte followed by 12-byte entries.
        /// </summary>
        private const byte Version = 1, StoreOp = 1, ReleaseOp = 2, SyncOp = 3;
        /// <summary>
        /// Caps the active set for incoming stores and the sync count, and bounds the accepted
        /// message length to 3 + 64 * 12 = 771 bytes.
        /// </summary>
        private const int MaxItems = 64;
        /// <summary>
        /// Seconds between the owner's full sync broadcasts; a store pushes the next sync back by
        /// this amount.
        /// </summary>
        private const float RefreshInterval = 8f;
        private static readonly Color32 JetpackGlowColor = new(255, 115, 23, 255);

        /// <summary>
        /// Anchor in the AI root's local space. Each of the three belly lights adds one spread
        /// offset to it: index 0 at the center, indices 1 and 2 shifted 0.32 to either side.
        /// </summary>
        private static readonly Vector3 BellyCenterRootLocal = new(-0.057f, 1.416f, 0.639f);
        private static readonly Vector3[] BellySpreadRootLocal =
        {
            Vector3.zero,
            new(-0.32f, -0.04f, 0.01f),
            new(0.32f, -0.04f, 0.01f)
        };
        private static readonly Color32 TeleporterBeamColor = new(42, 131, 255, 255);
        // Fixed, precious illumination color; held flashlights remain warm white.
        private static readonly Color32 ApparatusColor = new(255, 210, 89, 255);
        private static readonly Color32 FlashlightColor = new(255, 241, 207, 255);
        // Stronger, intentionally more saturated gold tint under fancy lamps.
        private static readonly Color32 LampColor = new(255, 216, 116, 255);
        /// <summary>
        /// _captured holds pre-swallow snapshots waiting for Stored, and _active holds the effects
        /// currently applied. CaptureOnContact skips any id already present in either dictionary.
        /// </summary>
        private NetworkManager _network;
        private string _channel = "";
        private bool _ready;
        private float _nextSyncAt;
        private readonly Dictionary<ulong, Effect> _captured = new();
        private readonly Dictionary<ulong, Effect> _active = new();
        /// <summary>
        /// Created lazily by EnsureBellyLights. _hdrpLightData is parallel by index, and an entry
        /// stays null when no HDRP component could be added.
        /// </summary>
        private Light[] _bellyLights = Array.Empty<Light>();
        private Component[] _hdrpLightData = Array.Empty<Component>();
        private bool _hdPropertyWarningLogged;
        private RaptorBellyLightSkin _bellySkin;
        private RaptorSwallowedRadio _radio;
        /// <summary>
        /// Last logged light state; these values only suppress repeated log lines and do not affect
        /// rendering.
        /// </summary>
        private int _lastLightSources = -1;
        private float _lastLightIntensity = -1f;
        private ulong _lastBrightestItem = ulong.MaxValue;
        /// <summary>
        /// Time.time until which the teleporter beam shows; negative infinity means no beam is
        /// pending.
        /// </summary>
        private float _teleporterGlowUntil = float.NegativeInfinity;
        private bool _lastTeleporterGlow;
        private bool _lastJetpackGlow;

        /// <summary>
        /// Without a NetworkManager the component stays not ready, so every public method returns
        /// early. The channel name includes the NetworkObjectId so each Raptor gets its own message
        /// handler.
        /// </summary>
        internal void Initialize()
        {
            _network = AI.NetworkManager;
            if (_network == null) return;
            _channel = "LethalRaptor.ItemEffects.v1." + AI.NetworkObjectId;
            _network.CustomMessagingManager.RegisterNamedMessageHandler(_channel, Receive);
            _network.OnClientConnectedCallback += Connected;
            _ready = true;
        }

        /// <summary>
        /// Per-item state. Only Flags and Tint travel over the network; Clip and StartSample come
        /// from the local capture, and the remaining fields record originals to restore.
        /// </summary>
        private sealed class Effect
        {
            internal RaptorContainedItemFlags Flags;
            internal Color32 Tint;
            internal AudioClip Clip;
            internal int StartSample;
            internal AudioSource Emitter;
            internal AudioLowPassFilter Filter;
            internal AudioSource Original;
            internal bool OriginalMuted;
            internal AudioSource RadioOriginal;
            internal bool RadioOriginalMuted;
            /// <summary>
            /// Maps each muted clock source to its mute state from before the first muting; later
            /// mutes keep the first recorded value.
            /// </summary>
            internal readonly Dictionary<AudioSource, bool> ClockOriginalMutes = new();
            /// <summary>
            /// ItemLightsEnabled is parallel to ItemLights and holds each light's enabled state as
            /// it was before being disabled.
            /// </summary>
            internal Light[] ItemLights = Array.Empty<Light>();
            internal bool[] ItemLightsEnabled = Array.Empty<bool>();
        }

        /// <summary>
        /// A light counts as lit only if it exists, is enabled, is active in the hierarchy and has
        /// positive intensity.
        /// </summary>
        private static bool LightEnabled(Light light)
        {
            return light != null && light.enabled && light.gameObject.activeInHierarchy
                && light.intensity > 0f;
        }

        /// <summary>
        /// Charged means not used up and either no battery requirement or a non-empty battery above
        /// 0.001 charge. A null itemProperties counts as not requiring a battery, because ?. yields
        /// null, which is not equal to true.
        /// </summary>
        private static bool Charged(GrabbableObject item)
        {
            return !item.itemUsedUp
                && (item.itemProperties?.requiresBattery != true
                    || (!item.insertedBattery.empty && item.insertedBattery.charge > .001f));
        }

        /// <summary>
        /// Snapshots an item's state while it still shows it, before the drop. The snapshot records
        /// flags, a tint, and for a playing boombox its clip and playback position.
        /// </summary>
        internal void CaptureOnContact(GrabbableObject item, ulong id)
        {
            if (!_ready || item == null || _captured.ContainsKey(id) || _active.ContainsKey(id))
                return;
            var eff = new Effect { Flags = RaptorContainedItemFlags.None, Tint = FlashlightColor };
            if (item is FlashlightItem flashlight)
            {
                if (RaptorContainedItemRules.FlashlightEmitsLight(
                        item.isBeingUsed,
                        LightEnabled(flashlight.flashlightBulb) || LightEnabled(flashlight.flashlightBulbGlow),
                        Charged(item)))
                {
                    eff.Flags |= RaptorContainedItemFlags.FlashlightOn;
                    if (RaptorContainedItemRules.IsProFlashlight(item.itemProperties?.itemName))
                        eff.Flags |= RaptorContainedItemFlags.ProFlashlight;
                    // The bulb's own color is used only when the main bulb is lit; a flashlight
                    // lit only by its glow falls back to FlashlightColor.
                    eff.Tint = LightEnabled(flashlight.flashlightBulb)
                        ? (Color32)flashlight.flashlightBulb.color
                        : FlashlightColor;
                }
            }
            else if (item is LungProp)
            {
                // Apparatus always lights the belly, regardless of use state.
                eff.Flags |= RaptorContainedItemFlags.Apparatus;
                eff.Tint = ApparatusColor;
            }
            else if (RaptorContainedItemRules.IsFancyLamp(item.itemProperties?.itemName))
            {
                // Takes the first lit light among all children, including inactive ones;
                // LampEmitsLight gets whether any was found.
                Light source = null;
                foreach (var light in item.GetComponentsInChildren<Light>(true))
                {
                    if (!LightEnabled(light)) continue;
                    source = light;
                    break;
                }
                if (RaptorContainedItemRules.LampEmitsLight(item.isBeingUsed, source != null))
                {
                    eff.Flags |= RaptorContainedItemFlags.FancyLampOn;
                    eff.Tint = LampColor;
                }
            }
            // The walkie and boombox checks are separate ifs, so their flags can combine with the
            // light flags above.
            if (item is WalkieTalkie walkie
                && RaptorContainedItemRules.WalkieReceivesRadio(walkie.isBeingUsed, Charged(item)))
            {
                eff.Flags |= RaptorContainedItemFlags.WalkieOn;
            }
            if (item is BoomboxItem boom)
            {
                AudioSource src = boom.boomboxAudio;
                if (RaptorContainedItemRules.BoomboxEmitsAudio(
                        boom.isPlayingMusic, src != null && src.isPlaying))
                {
                    eff.Flags |= RaptorContainedItemFlags.BoomboxPlaying;
                    eff.Clip = src != null ? src.clip : null;
                    if (src != null && src.clip != null)
                    {
                        // Reading timeSamples can throw. StartSample then stays 0, and the belly
                        // emitter starts from the beginning of the clip.
                        try { eff.StartSample = src.timeSamples; }
                        catch { /* streamed source; start from the beginning */ }
                    }
                }
            }
            // The snapshot is stored even with no flags set, so Stored later finds it instead of
            // capturing again.
            _captured[id] = eff;
            // Logs only when a flag was set or the item is one of the recognized kinds, which
            // keeps ordinary items out of the log.
            if (eff.Flags != RaptorContainedItemFlags.None || item is FlashlightItem || item is LungProp
                || item is BoomboxItem || item is WalkieTalkie
                || RaptorContainedItemRules.IsFancyLamp(item.itemProperties?.itemName))
            {
                RaptorPlugin.Log.LogInfo($"[ContainedItems] captured '{item.itemProperties?.itemName}' id={id}: flags={eff.Flags} (before drop)");
            }
        }

        /// <summary>
        /// Drops a snapshot whose item was never stored; an active effect is not touched.
        /// </summary>
        internal void DiscardCapture(ulong id) { _captured.Remove(id); }

        /// <summary>
        /// Promotes the snapshot to an active effect. If none exists, it captures now; if capture
        /// still yields nothing, for example for a null item, a flagless effect with the default
        /// tint is used.
        /// </summary>
        internal void Stored(ulong id, GrabbableObject item)
        {
            if (!_ready) return;
            if (!_captured.TryGetValue(id, out var eff))
            {
                CaptureOnContact(item, id);
                if (!_captured.TryGetValue(id, out eff))
                    eff = new Effect { Tint = FlashlightColor };
            }
            _captured.Remove(id);
            _active[id] = eff;
            RegisterOriginals(item, eff);
            SendToPeers(StoreOp, id, eff);
            // Pushes the periodic sync back so a full snapshot does not follow right after this
            // store message.
            _nextSyncAt = Time.time + RefreshInterval;
            RaptorPlugin.Log.LogInfo($"[ContainedItems] stored item={id} effects={eff.Flags}; belly lighting / music updated");
        }

        /// <summary>
        /// Every peer removes the effect locally, but only the owner tells the others.
        /// </summary>
        internal void Released(ulong id)
        {
            _captured.Remove(id);
            RemoveEffect(id);
            if (_ready && AI.IsOwner) SendToPeers(ReleaseOp, id, null);
        }

        /// <summary>
        /// Restores the item's lights and audio, then destroys the belly emitter's whole GameObject
        /// along with its low-pass filter.
        /// </summary>
        private void RemoveEffect(ulong id)
        {
            if (!_active.TryGetValue(id, out var eff)) return;
            _active.Remove(id);
            RestoreOriginals(eff);
            // Stop and destroy the belly emitter so its clip does not keep playing.
            if (eff.Emitter != null)
            {
                eff.Emitter.Stop();
                UnityEngine.Object.Destroy(eff.Emitter.gameObject);
            }
            eff.Emitter = null;
        }

        // Disables the swallowed item's own lights and mutes its audio sources
        // (walkie, boombox, clocks); the belly lights and emitter represent it.
        private void RegisterOriginals(GrabbableObject item, Effect eff)
        {
            if (item == null) return;
            // Lights are recorded only while ItemLights is empty. Tick and Receive call this
            // repeatedly, and a later pass would otherwise record the already disabled lights as
            // off.
            if (eff.ItemLights.Length == 0)
            {
                eff.ItemLights = item.GetComponentsInChildren<Light>(true);
                eff.ItemLightsEnabled = new bool[eff.ItemLights.Length];
                for (int i = 0; i < eff.ItemLights.Length; i++)
                {
                    var light = eff.ItemLights[i];
                    if (light == null) continue;
                    eff.ItemLightsEnabled[i] = light.enabled;
                    light.enabled = false;
                }
            }
            // The null guards on RadioOriginal and Original keep repeated calls from overwriting
            // the saved mute states with true.
            if (eff.RadioOriginal == null && item is WalkieTalkie walkie
                && walkie.thisAudio != null)
            {
                eff.RadioOriginal = walkie.thisAudio;
                eff.RadioOriginalMuted = eff.RadioOriginal.mute;
                eff.RadioOriginal.mute = true;
            }
            if (eff.Original == null && item is BoomboxItem box && box.boomboxAudio != null)
            {
                eff.Original = box.boomboxAudio;
                eff.OriginalMuted = eff.Original.mute;
                // Uses the boombox's current clip when the contact snapshot had none.
                if (eff.Clip == null) eff.Clip = eff.Original.clip;
                eff.Original.mute = true;
            }
            // ClockProp keeps its audio source in tickAudio; other clocks are
            // matched by item name and all their audio sources are muted.
            if (item is ClockProp || RaptorContainedItemRules.IsClock(item.itemProperties?.itemName))
            {
                // tickAudio may also appear among the children; MuteClockSource keeps the first
                // recorded state for each source, so muting it twice loses nothing.
                if (item is ClockProp clock) MuteClockSource(clock.tickAudio, eff);
                foreach (var source in item.GetComponentsInChildren<AudioSource>(true))
                    MuteClockSource(source, eff);
            }
        }

        /// <summary>
        /// Records a source's mute state once and then mutes it; a null source is ignored.
        /// </summary>
        private static void MuteClockSource(AudioSource source, Effect effect)
        {
            if (source == null) return;
            if (!effect.ClockOriginalMutes.ContainsKey(source))
                effect.ClockOriginalMutes.Add(source, source.mute);
            source.mute = true;
        }

        /// <summary>
        /// Restores each saved state, skipping destroyed objects, then clears the references. A
        /// second call therefore restores nothing, and a later RegisterOriginals captures afresh.
        /// </summary>
        private static void RestoreOriginals(Effect eff)
        {
            for (int i = 0; i < eff.ItemLights.Length; i++)
            {
                if (eff.ItemLights[i] != null)
                    eff.ItemLights[i].enabled = eff.ItemLightsEnabled[i];
            }
            if (eff.Original != null) eff.Original.mute = eff.OriginalMuted;
            if (eff.RadioOriginal != null) eff.RadioOriginal.mute = eff.RadioOriginalMuted;
            foreach (var original in eff.ClockOriginalMutes)
            {
                if (original.Key != null) original.Key.mute = original.Value;
            }
            eff.ClockOriginalMutes.Clear();
            eff.ItemLights = Array.Empty<Light>();
            eff.Original = null;
            eff.RadioOriginal = null;
        }

        /// <summary>
        /// Builds the three belly point lights on first use; they start disabled with zero
        /// intensity until UpdateLight drives them.
        /// </summary>
        private void EnsureBellyLights()
        {
            if (_bellyLights.Length > 0) return;
            _bellyLights = new Light[3];
            _hdrpLightData = new Component[_bellyLights.Length];
            // Avoid a compile-time dependency on optional HDRP. Under HDRP the
            // light also needs HD light data to render.
            var hdType = Type.GetType(
                "UnityEngine.Rendering.HighDefinition.HDAdditionalLightData, Unity.RenderPipelines.HighDefinition.Runtime", false);
            if (hdType is null)
            {
                // HDRP splits the runtime API into another assembly in newer
                // packages. Search lazily only on the one-time lamp creation path.
                foreach (var loaded in AppDomain.CurrentDomain.GetAssemblies())
                {
                    hdType = loaded.GetType(
                        "UnityEngine.Rendering.HighDefinition.HDAdditionalLightData", false);
                    if (hdType != null) break;
                }
            }
            // Parents the lights to the AI root by default, or to the rig node named Belly_Soft
            // when present so the lights follow the animation.
            Transform parent = AI.transform;
            bool skinAnchored = false;
            var rigNodes = AI.PosePlayer?.RigNodes;
            if (rigNodes != null)
            {
                foreach (var node in rigNodes)
                {
                    if (node != null && node.name == "Belly_Soft")
                    {
                        parent = node;
                        skinAnchored = true;
                        break;
                    }
                }
            }
            for (int i = 0; i < _bellyLights.Length; i++)
            {
                var host = new GameObject("Raptor_Contained_ItemGlow_" + i);
                // The world anchor is computed from the AI root and assigned after parenting, so
                // the offsets stay relative to the root even when the parent is the belly bone.
                Vector3 worldAnchor = AI.transform.TransformPoint(
                    BellyCenterRootLocal + BellySpreadRootLocal[i]);
                host.transform.SetParent(parent, false);
                host.transform.position = worldAnchor;
                var light = host.AddComponent<Light>();
                if (hdType != null)
                {
                    try { _hdrpLightData[i] = host.AddComponent(hdType); }
                    catch (Exception ex)
                    {
                        RaptorPlugin.Log.LogWarning(
                            "[ContainedItems] HDRP light setup failed: "
                            + RaptorPrivacy.Error(ex));
                    }
                }
                light.type = LightType.Point;
                light.shadows = LightShadows.None;
                light.range = 5.5f;
                light.intensity = 0f;
                light.enabled = false;
                _bellyLights[i] = light;
                // Zeroes and disables any HDRP data so it matches the disabled Light.
                ApplyHdrpLight(i, Color.white, 0f, false);
            }
            RaptorPlugin.Log.LogInfo(
                $"[ContainedItems] belly lights created: count={_bellyLights.Length}, " +
                "anchor=" + (skinAnchored ? "animated Belly_Soft" : "body-root fallback") + ", " +
                $"centerRoot=({BellyCenterRootLocal.x:0.00},{BellyCenterRootLocal.y:0.00},{BellyCenterRootLocal.z:0.00}), " +
                "HDRP=" + (hdType != null ? "available" : "type unavailable") + ", " +
                $"HDRPComponents={(_hdrpLightData[0] != null ? 3 : 0)}");
        }

        /// <summary>
        /// Sets intensity, range (copied from the matching Light) and color on the HDRP component
        /// through reflection, skipping properties that are missing or read-only. It then sets the
        /// component's enabled state. The first failure is logged and later failures stay silent.
        /// </summary>
        private void ApplyHdrpLight(int index, Color color, float intensity, bool active)
        {
            if (index < 0 || index >= _hdrpLightData.Length) return;
            var data = _hdrpLightData[index];
            if (data == null) return;
            try
            {
                var type = data.GetType();
                var intensityProp = type.GetProperty("intensity");
                var rangeProp = type.GetProperty("range");
                var colorProp = type.GetProperty("color");
                if (intensityProp != null && intensityProp.CanWrite)
                    intensityProp.SetValue(data, intensity);
                if (rangeProp != null && rangeProp.CanWrite)
                    rangeProp.SetValue(data, _bellyLights[index].range);
                if (colorProp != null && colorProp.CanWrite)
                    colorProp.SetValue(data, color);
                if (data is Behaviour behaviour) behaviour.enabled = active;
            }
            catch (Exception ex)
            {
                if (!_hdPropertyWarningLogged)
                {
                    _hdPropertyWarningLogged = true;
                    RaptorPlugin.Log.LogWarning(
                        "[ContainedItems] HDRP light property update failed: "
                        + RaptorPrivacy.Error(ex));
                }
            }
        }

        /// <summary>
        /// Only extends the beam deadline. It returns true for any future deadline even when that
        /// deadline is not extended. Example: with the beam set until 12 at time 5, a call with 10
        /// returns true and changes nothing.
        /// </summary>
        internal bool ShowTeleporterBeamUntil(float until)
        {
            if (!_ready || until <= Time.time) return false;
            if (until > _teleporterGlowUntil)
            {
                _teleporterGlowUntil = until;
                UpdateLight();
            }
            return true;
        }

        /// <summary>
        /// Picks one color and intensity for all three belly lights: the teleporter beam first,
        /// then the jetpack glow, then the brightest stored item.
        /// </summary>
        private void UpdateLight()
        {
            bool teleporterGlow = RaptorTeleporterVisualRules.GlowActive(Time.time, _teleporterGlowUntil);
            if (teleporterGlow != _lastTeleporterGlow)
            {
                _lastTeleporterGlow = teleporterGlow;
                RaptorPlugin.Log.LogInfo(
                    $"[TeleporterVFX] Raptor={AI.NetworkObjectId} belly blue beam {(teleporterGlow ? "ON" : "OFF")}; " +
                    "stored item lighting preserved.");
            }
            bool jetpackGlow = AI != null && AI.JetpackFlight != null && AI.JetpackFlight.GlowActive;
            if (jetpackGlow != _lastJetpackGlow)
            {
                _lastJetpackGlow = jetpackGlow;
                RaptorPlugin.Log.LogInfo(
                    "[JetpackFlight] orange belly light " + (jetpackGlow ? "ON" : "OFF") +
                    ", priority below blue teleporter beam, above stored items.");
            }
            int sources = 0;
            float brightest = 0f;
            ulong brightestItem = ulong.MaxValue;
            Color32 color = FlashlightColor;
            foreach (var kv in _active)
            {
                float fraction = RaptorContainedItemRules.LightFraction(kv.Value.Flags);
                if (fraction <= 0f) continue;
                // Ties go to the lower id, so the chosen item does not depend on dictionary order.
                // Example: two items at fraction 0.5 with ids 7 and 3 give id 3.
                sources++;
                // Surface one strongest emitter, never the cumulative sum.
                if (fraction > brightest || (fraction == brightest && kv.Key < brightestItem))
                {
                    brightest = fraction;
                    brightestItem = kv.Key;
                    color = kv.Value.Tint;
                }
            }
            // With nothing to show, the skin and lights are switched off. EnsureBellyLights is
            // never called on this path, so lights are only created once something glows.
            if (sources == 0 && !teleporterGlow && !jetpackGlow)
            {
                _bellySkin?.Off();
                _lastLightSources = 0;
                _lastLightIntensity = 0f;
                _lastBrightestItem = ulong.MaxValue;
                for (int i = 0; i < _bellyLights.Length; i++)
                {
                    if (_bellyLights[i] == null) continue;
                    _bellyLights[i].enabled = false;
                    ApplyHdrpLight(i, _bellyLights[i].color, 0f, false);
                }
                return;
            }
            EnsureBellyLights();
            // Color priority is teleporter blue, then jetpack orange, then the tint of the
            // brightest item.
            Color beamColor = teleporterGlow ? (Color)TeleporterBeamColor :
                              jetpackGlow ? (Color)JetpackGlowColor : (Color)color;
            // The base intensity is the jetpack's fixed value when it glows, otherwise 160 times
            // the brightest fraction; for example, 0.5 gives 80. The teleporter state goes to
            // SelectedIntensity, which picks the final value.
            float intensity = RaptorTeleporterVisualRules.SelectedIntensity(
                jetpackGlow ? RaptorJetpackRules.OrangeIntensity : 160f * brightest, teleporterGlow);
            // Creating the skin is retried on every call for as long as TryCreate returns null.
            if (_bellySkin is null) _bellySkin = RaptorBellyLightSkin.TryCreate(AI);
            _bellySkin?.SetLight(beamColor, intensity);
            if (sources != _lastLightSources
                || brightestItem != _lastBrightestItem
                || Math.Abs(intensity - _lastLightIntensity) > 0.01f)
            {
                RaptorPlugin.Log.LogInfo(
                    $"[ContainedItems] belly light sources={sources}, " +
                    $"brightestItem={brightestItem}, brightness={intensity:0.00}, " +
                    $"tint=({beamColor.r:0.00},{beamColor.g:0.00},{beamColor.b:0.00}); no cumulative glow");
                _lastLightSources = sources;
                _lastLightIntensity = intensity;
                _lastBrightestItem = brightestItem;
            }
            // The center light gets the full intensity and the side lights 65%; for example, 80
            // gives 80, 52 and 52.
            for (int i = 0; i < _bellyLights.Length; i++)
            {
                Light light = _bellyLights[i];
                if (light == null) continue;
                light.color = beamColor;
                // Spread the same finite light over three points; no cumulative glow.
                light.intensity = i == 0 ? intensity : intensity * 0.65f;
                light.enabled = true;
                ApplyHdrpLight(i, beamColor, light.intensity, true);
            }
        }

        /// <summary>
        /// Plays the swallowed boombox's music from inside the belly. When the live item resolves,
        /// a dead battery stops the emitter without destroying it, and a later call resumes it
        /// through the isPlaying branch. When the item does not resolve, the captured clip is used.
        /// </summary>
        private void UpdateBoombox(ulong id, Effect eff, GrabbableObject item)
        {
            if ((eff.Flags & RaptorContainedItemFlags.BoomboxPlaying) == 0) return;
            if (item is BoomboxItem live)
            {
                RegisterOriginals(item, eff);
                // Same condition as !Charged(live), written out in full.
                bool noCell = live.itemUsedUp
                    || (live.itemProperties?.requiresBattery == true
                        && (live.insertedBattery.empty || live.insertedBattery.charge <= .001f));
                if (noCell)
                {
                    if (eff.Emitter != null) eff.Emitter.Stop();
                    return;
                }
                if (eff.Clip == null && live.boomboxAudio != null)
                    eff.Clip = live.boomboxAudio.clip;
            }
            if (eff.Clip == null) return;
            if (eff.Emitter == null)
            {
                var go = new GameObject("Raptor_Stomach_Boombox_" + id);
                go.transform.SetParent(AI.transform, false);
                // Keep the clone submerged in the visible Belly_* skin.
                go.transform.localPosition = new Vector3(0f, 1.7f, 0.8f);
                var src = go.AddComponent<AudioSource>();
                src.playOnAwake = false;
                src.spatialBlend = 1f;
                src.minDistance = 0.8f;
                src.maxDistance = 30f;
                src.rolloffMode = AudioRolloffMode.Linear;
                src.loop = true;
                // Takes the original's volume, which a muted source keeps, or 0.7 when there is no
                // original.
                src.volume = eff.Original != null ? eff.Original.volume : 0.7f;
                src.clip = eff.Clip;
                var filter = go.AddComponent<AudioLowPassFilter>();
                filter.cutoffFrequency = 950f;
                eff.Emitter = src;
                eff.Filter = filter;
                try
                {
                    // Seeks only to a position inside the clip; a StartSample of 0 plays from the
                    // start.
                    if (eff.StartSample > 0 && eff.StartSample < eff.Clip.samples)
                        src.timeSamples = eff.StartSample;
                }
                catch { /* not all imported clips allow readback; safe fallback */ }
                src.Play();
                RaptorPlugin.Log.LogInfo($"[ContainedItems] boombox id={id} music playing from Raptor belly, muffled at 950Hz, maxDistance=30m");
            }
            else if (eff.Emitter.clip != eff.Clip)
            {
                // A changed clip restarts playback from the beginning of the new clip.
                eff.Emitter.Stop();
                eff.Emitter.clip = eff.Clip;
                eff.Emitter.Play();
            }
            else if (!eff.Emitter.isPlaying)
                eff.Emitter.Play();
        }

        /// <summary>
        /// Each call re-applies muting and battery checks to every active effect, manages the radio
        /// relay, refreshes the belly light, and lets the owner send a periodic full sync.
        /// </summary>
        internal void Tick()
        {
            if (!_ready) return;
            bool anyWalkie = false;
            foreach (var kv in _active)
            {
                // Resolve may yield null, for example on peers; RegisterOriginals then returns
                // early, and the owner-only checks below are skipped.
                var item = AI.ItemEating?.Resolve(kv.Key);
                RegisterOriginals(item, kv.Value);
                if (AI.IsOwner && item != null
                    && (kv.Value.Flags & (RaptorContainedItemFlags.FlashlightOn
                        | RaptorContainedItemFlags.FancyLampOn)) != 0)
                {
                    // Only the owner decides that a battery is depleted. It clears the light flags
                    // and re-sends a store, and receivers replace their effect for that id.
                    if (item.itemProperties?.requiresBattery == true && !Charged(item))
                    {
                        kv.Value.Flags &= ~(RaptorContainedItemFlags.FlashlightOn
                            | RaptorContainedItemFlags.FancyLampOn
                            | RaptorContainedItemFlags.ProFlashlight);
                        SendToPeers(StoreOp, kv.Key, kv.Value);
                        RaptorPlugin.Log.LogInfo(
                            $"[ContainedItems] battery depleted for swallowed item {kv.Key}; belly light switched off");
                    }
                }
                if (AI.IsOwner && item != null
                    && (kv.Value.Flags & RaptorContainedItemFlags.WalkieOn) != 0
                    && !Charged(item))
                {
                    kv.Value.Flags &= ~RaptorContainedItemFlags.WalkieOn;
                    SendToPeers(StoreOp, kv.Key, kv.Value);
                    RaptorPlugin.Log.LogInfo(
                        $"[ContainedItems] swallowed walkie {kv.Key} exhausted battery; radio relay off");
                }
                // Read after the battery check, so a walkie cleared just above no longer keeps the
                // radio alive.
                anyWalkie |= (kv.Value.Flags & RaptorContainedItemFlags.WalkieOn) != 0;
                // Apparatus/light effects must remain applied even while the
                // source GameObject is merely disabled. Reapply defensively.
                foreach (var light in kv.Value.ItemLights)
                {
                    if (light != null) light.enabled = false;
                }
                if (kv.Value.Original != null) kv.Value.Original.mute = true;
                if (kv.Value.RadioOriginal != null) kv.Value.RadioOriginal.mute = true;
                UpdateBoombox(kv.Key, kv.Value, item);
            }
            // The radio relay exists only while at least one active walkie is on; otherwise it is
            // disposed.
            if (anyWalkie)
            {
                if (_radio is null) _radio = new RaptorSwallowedRadio(AI);
                _radio.Tick();
            }
            else if (_radio != null)
            {
                _radio.Dispose();
                _radio = null;
            }
            UpdateLight();
            // A periodic sync is sent only while effects are active, so peers clear their last
            // effects through release messages.
            if (AI.IsOwner && _active.Count > 0 && Time.time >= _nextSyncAt)
            {
                _nextSyncAt = Time.time + RefreshInterval;
                SendToPeers(SyncOp, 0, null);
            }
        }

        /// <summary>
        /// Only the owner sends. A client owner sends to the server, which relays in Receive; a
        /// server owner sends directly to every client except itself and the owner.
        /// </summary>
        private void SendToPeers(byte op, ulong id, Effect eff)
        {
            if (_network == null || !_network.IsListening || !AI.IsOwner) return;
            if (!_network.IsServer) { Send(NetworkManager.ServerClientId, op, id, eff); return; }
            foreach (var client in _network.ConnectedClientsIds)
                if (client != NetworkManager.ServerClientId && client != AI.OwnerClientId)
                    Send(client, op, id, eff);
        }

        private void Send(ulong client, byte op, ulong id, Effect eff)
        {
            if (_network == null || !_network.IsListening) return;
            // leaveOpen is true so the stream stays usable after the BinaryWriter is disposed,
            // which flushes it before the length is read.
            using var stream = new MemoryStream();
            using (var binary = new BinaryWriter(stream, Encoding.UTF8, true))
            {
                binary.Write(Version); binary.Write(op);
                if (op == SyncOp)
                {
                    // The count byte is followed by 12-byte entries, each an 8-byte id plus 4 flag
                    // and tint bytes.
                    binary.Write((byte)Math.Min(_active.Count, MaxItems));
                    foreach (var kv in _active) WriteEntry(binary, kv.Key, kv.Value);
                }
                else
                {
                    binary.Write(id);
                    // A null effect is written as a blank Effect so a store message keeps its
                    // fixed 14-byte size.
                    if (op == StoreOp) WriteFlags(binary, eff ?? new Effect());
                }
            }
            // Copies the bytes into a Netcode buffer of exactly the stream's length, then sends it
            // on the reliable channel.
            using var writer = new FastBufferWriter((int)stream.Length, Allocator.Temp);
            foreach (var value in stream.ToArray()) writer.WriteByteSafe(value);
            _network.CustomMessagingManager.SendNamedMessage(_channel, client, writer, NetworkDelivery.Reliable);
        }

        private static void WriteEntry(BinaryWriter binary, ulong id, Effect eff)
        {
            binary.Write(id); WriteFlags(binary, eff);
        }
        /// <summary>
        /// Writes 4 bytes: the flags cast to one byte, then red, green and blue. Alpha is not sent.
        /// </summary>
        private static void WriteFlags(BinaryWriter binary, Effect eff)
        {
            binary.Write((byte)eff.Flags);
            binary.Write(eff.Tint.r);
            binary.Write(eff.Tint.g);
            binary.Write(eff.Tint.b);
        }
        /// <summary>
        /// Alpha is set to 255, and the flags are masked to the six known values, so unknown bits
        /// are dropped.
        /// </summary>
        private static Effect ReadFlags(BinaryReader binary)
        {
            var eff = new Effect { Flags = (RaptorContainedItemFlags)binary.ReadByte(), Tint = new Color32(binary.ReadByte(), binary.ReadByte(), binary.ReadByte(), byte.MaxValue) };
            eff.Flags &= RaptorContainedItemFlags.FlashlightOn | RaptorContainedItemFlags.Apparatus
                | RaptorContainedItemFlags.FancyLampOn
                | RaptorContainedItemFlags.BoomboxPlaying | RaptorContainedItemFlags.ProFlashlight
                | RaptorContainedItemFlags.WalkieOn;
            return eff;
        }

        /// <summary>
        /// Accepts only 3 to 771 bytes. The server accepts messages only from the owner client, and
        /// clients accept them only from the server. The owner ignores every incoming message,
        /// since it is the source of truth.
        /// </summary>
        private void Receive(ulong sender, FastBufferReader reader)
        {
            var length = reader.Length - reader.Position;
            if (!_ready || _network == null || !_network.IsListening || length < 3 || length > 3 + MaxItems * 12) return;
            if (_network.IsServer)
            {
                if (sender != AI.OwnerClientId || AI.IsOwner) return;
            }
            else if (sender != NetworkManager.ServerClientId || AI.IsOwner) return;
            try
            {
                var data = new byte[length];
                for (int i = 0; i < data.Length; i++) reader.ReadByteSafe(out data[i]);
                using var stream = new MemoryStream(data, false);
                using var binary = new BinaryReader(stream);
                if (binary.ReadByte() != Version) return;
                byte op = binary.ReadByte();
                // A store must be exactly 14 bytes: 2 header bytes, an 8-byte id and 4 flag/tint
                // bytes.
                if (op == StoreOp && data.Length == 2 + 8 + 4)
                {
                    var id = binary.ReadUInt64();
                    // The max id is refused, and once 64 effects are active every store is
                    // ignored.
                    if (id == ulong.MaxValue || _active.Count >= MaxItems) return;
                    RemoveEffect(id);
                    var incoming = ReadFlags(binary);
                    // The clip and start position are not sent over the network, so a local
                    // snapshot supplies them when one exists.
                    if (_captured.TryGetValue(id, out var original))
                    {
                        incoming.Clip = original.Clip;
                        incoming.StartSample = original.StartSample;
                        _captured.Remove(id);
                    }
                    _active[id] = incoming;
                    RegisterOriginals(AI.ItemEating.Resolve(id), incoming);
                    _nextSyncAt = Time.time + RefreshInterval;
                }
                else if (op == ReleaseOp && data.Length == 2 + 8)
                {
                    var id = binary.ReadUInt64();
                    RemoveEffect(id);
                }
                else if (op == SyncOp && data.Length >= 3)
                {
                    int count = binary.ReadByte();
                    // The length must match the count exactly; for example, count 2 requires 3 +
                    // 24 = 27 bytes.
                    if (count > MaxItems || data.Length != 3 + count * 12) return;
                    var desired = new Dictionary<ulong, Effect>();
                    for (int i = 0; i < count; i++)
                    {
                        ulong id = binary.ReadUInt64();
                        if (id == ulong.MaxValue) return;
                        desired[id] = ReadFlags(binary);
                    }
                    // The keys are copied first because RemoveEffect changes _active during the
                    // loop.
                    foreach (var id in new List<ulong>(_active.Keys))
                        if (!desired.ContainsKey(id)) RemoveEffect(id);
                    foreach (var kv in desired)
                    {
                        // Unchanged entries are left alone so their emitters and saved originals
                        // survive; changed or new entries are rebuilt.
                        if (!_active.TryGetValue(kv.Key, out var current) || current.Flags != kv.Value.Flags
                            || current.Tint.r != kv.Value.Tint.r || current.Tint.g != kv.Value.Tint.g
                            || current.Tint.b != kv.Value.Tint.b)
                        {
                            RemoveEffect(kv.Key);
                            _active[kv.Key] = kv.Value;
                            RegisterOriginals(AI.ItemEating.Resolve(kv.Key), kv.Value);
                        }
                    }
                }
                else return;
                // The server relays each message to every client except itself and the sender,
                // re-serializing from its own state. For store and release, the id is read back
                // from offset 2 of the payload.
                if (_network.IsServer)
                    foreach (var client in _network.ConnectedClientsIds)
                        if (client != NetworkManager.ServerClientId && client != sender)
                            Send(client, op, op == SyncOp ? 0UL : BitConverter.ToUInt64(data, 2), op == StoreOp ? _active[BitConverter.ToUInt64(data, 2)] : null);
            }
            catch (Exception ex) when (ex is EndOfStreamException or OverflowException)
            { RaptorPlugin.Log.LogWarning("[ContainedItems] ignored malformed effect snapshot."); }
        }

        /// <summary>
        /// A newly connected client that is neither the server nor the owner gets a full snapshot
        /// from the server.
        /// </summary>
        private void Connected(ulong client)
        {
            if (_ready && _network != null && _network.IsServer && client != NetworkManager.ServerClientId && client != AI.OwnerClientId)
                Send(client, SyncOp, 0, null);
        }

        /// <summary>
        /// Restores every item, destroys the belly lights and clears all state. _ready becomes
        /// false, so Initialize must run again before the component does anything.
        /// </summary>
        private void OnDisable()
        {
            if (_network != null)
            {
                _network.OnClientConnectedCallback -= Connected;
                _network.CustomMessagingManager?.UnregisterNamedMessageHandler(_channel);
            }
            _radio?.Dispose();
            _radio = null;
            foreach (var id in new List<ulong>(_active.Keys)) RemoveEffect(id);
            _bellySkin?.Dispose();
            _bellySkin = null;
            foreach (var light in _bellyLights)
            {
                if (light != null) Destroy(light.gameObject);
            }
            _bellyLights = Array.Empty<Light>();
            _hdrpLightData = Array.Empty<Component>();
            _captured.Clear();
            _ready = false;
            _network = null;
            _teleporterGlowUntil = float.NegativeInfinity;
            _lastTeleporterGlow = false;
        }
    }
}
