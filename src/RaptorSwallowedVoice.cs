/*
 * When the local player is close enough to a live Raptor, the remote voice AudioSource of each
 * player talking on a walkie is moved into the nearest Raptor's belly. There it becomes a 3D
 * source with linear falloff over 16 m, muffled at 500 Hz, and its raw blocks are copied into a
 * ring that a separate belly GameObject plays back. LateUpdateAll is a static router shared by
 * every RaptorSwallowedRadio instance; it runs once per frame and keeps one RoutedSpeaker per
 * speaker in a shared dictionary. Begin records each setting it will change, Apply re-applies the
 * overrides every frame, and Restore puts them back. RaptorSwallowedVoiceDsp runs on the audio
 * thread, filtering and counting blocks that the router reads for its diagnostic logs.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace LethalRaptor;

// Dissonance already owns one AudioSource and writes the remote voice in
// OnAudioFilterRead. Do not create a second receive model: when a Raptor is in
// range of the listener, divert that existing native sink to a point inside the
// Raptor and pass the native audio through a bounded pre-source ring.
// RaptorRadioChunkOutput then creates independent 100 ms clips with SetData,
// which Dissonance does not use while it owns an OnAudioFilterRead source.
internal sealed class RaptorSwallowedRadio : IDisposable
{
    /// <summary>
    /// Shared cutoff: RaptorSwallowedVoice.MuffleCutoffHz and RaptorSwallowedVoiceDsp.CutoffHz both
    /// read this value, so changing it moves the AudioLowPassFilter, the occlusion override and the
    /// DSP stages together.
    /// </summary>
    internal const float VoiceLowPassHz = 500f;
    /// <summary>
    /// Used twice: squared (256) as the belly selection limit in LateUpdateAll, and as the
    /// AudioSource maxDistance in Apply.
    /// </summary>
    internal const float VoiceRangeMeters = 16f;
    /// <summary>
    /// Throttle for RefreshNativeRadioReception: at 0.05 s, the game's voice-effect pass is re-run
    /// at most about 20 times a second.
    /// </summary>
    private const float NativeVoiceRefreshPeriod = 0.05f;

    // Real transmissions are explicit.  This short tail only bridges Unity's
    // input/network gaps and OnAudioFilterRead bursts; after it expires the
    // Raptor belly output returns to silence.
    internal const float PttReleaseHoldSeconds = .9f;
    /// <summary>
    /// The ring keeps receiving raw blocks for only 0.16 s after the last PTT frame, while the
    /// route itself is held for 0.9 s.
    /// </summary>
    private const float PttCaptureTailSeconds = .16f;
    /// <summary>
    /// Reflection cache: the method lookup runs once, and a missing method or a throwing call sets
    /// _nativeRefreshDisabled for the rest of the process.
    /// </summary>
    private static MethodInfo _nativeVoiceRefresh;
    private static bool _lookedUpNativeVoiceRefresh;
    private static bool _nativeRefreshDisabled;
    private static float _nextNativeVoiceRefresh;
    /// <summary>
    /// Set after the first successful refresh; it is also reported in the voice-sample diagnostic
    /// log.
    /// </summary>
    private static bool _loggedNativeVoiceRefresh;
    private readonly RaptorAI _ai;
    /// <summary>
    /// Disposed receivers are skipped during belly selection even if they are still in the list.
    /// </summary>
    private bool _disposed;
    /// <summary>
    /// Registers in the static receiver list; only Dispose removes it again.
    /// </summary>
    internal RaptorSwallowedRadio(RaptorAI ai) { _ai = ai; ActiveReceivers.Add(this); }
    /// <summary>
    /// Per-instance tick does nothing; all routing happens in the static LateUpdateAll.
    /// </summary>
    internal void Tick() { }

    /// <summary>
    /// Belly point in Raptor local space (1.7 up, 0.8 forward), converted with TransformPoint, so
    /// the Raptor's scale applies as well.
    /// </summary>
    private static readonly Vector3 BellyLocal = new(0f, 1.7f, .8f);
    private static readonly List<RaptorSwallowedRadio> ActiveReceivers = [];
    /// <summary>
    /// Keyed by playerClientId, so a speaker has at most one route no matter how many Raptors are
    /// near.
    /// </summary>
    private static readonly Dictionary<ulong, RoutedSpeaker> Routes = [];
    /// <summary>
    /// Frame number of the last router pass, used to drop repeat calls within the same frame.
    /// </summary>
    private static int _lastFrame = -1;
    internal static bool IsTransmitting(PlayerControllerB speaker)
    {
        // Either the player-level walkie speaking flag or a held, active walkie
        // that the player is speaking into counts as transmitting.
        if (speaker.speakingToWalkieTalkie) return true;
        // With no walkie list, only the player-level flag above can report a transmission.
        if (WalkieTalkie.allWalkieTalkies == null) return false;
        foreach (WalkieTalkie radio in WalkieTalkie.allWalkieTalkies)
        {
            // All three radio conditions must hold; holding an unused walkie does not count.
            if (radio != null && radio.playerHeldBy == speaker &&
                radio.isBeingUsed && radio.clientIsHoldingAndSpeakingIntoThis)
                return true;
        }
        return false;
    }
    /// <summary>
    /// Order per frame: gate on the listener, pick the nearest belly, refresh the game's voice mix
    /// if needed, then create, hold or restore one route per remote speaker, and finally restore
    /// the routes of speakers not seen this frame.
    /// </summary>
    internal static void LateUpdateAll()
    {
        // Every RaptorAI ticks this shared router, so it runs at most once per frame;
        // otherwise multiple Raptors in range would capture the same remote speaker
        // several times.
        if (_lastFrame == UnityEngine.Time.frameCount) return;
        _lastFrame = UnityEngine.Time.frameCount;
        var round = StartOfRound.Instance;
        var local = round != null ? round.localPlayerController : null;
        // The same eligibility check is called with distance 0 first, so a listener who fails it
        // before any belly is measured has every route restored.
        if (local == null || round == null ||
            !RaptorContainedItemRules.RadioListenerEligible(
                true, local.isPlayerDead, local.holdingWalkieTalkie, 0f))
        {
            RestoreAll(); return;
        }
        // Distances are measured from the gameplay camera, falling back to the player's body.
        Vector3 listener = local.gameplayCamera != null
            ? local.gameplayCamera.transform.position : local.transform.position;
        // Pick the nearest eligible Raptor belly within voice range of the listener.
        RaptorAI raptor = null;
        Vector3 belly = Vector3.zero;
        // Starts at 16² = 256, so only bellies within 16 m qualify; for example, a belly at 10 m
        // gives 100, which becomes the new bound. Because the comparison is <=, an equally distant
        // later receiver wins.
        float best = VoiceRangeMeters * VoiceRangeMeters;
        foreach (RaptorSwallowedRadio receiver in ActiveReceivers)
        {
            RaptorAI candidate = receiver._ai;
            if (receiver._disposed || candidate == null || candidate.isEnemyDead ||
                !candidate.gameObject.activeInHierarchy) continue;
            Vector3 candidateBelly = candidate.transform.TransformPoint(BellyLocal);
            float distance = (candidateBelly - listener).sqrMagnitude;
            // The eligibility check is repeated with the real distance, so it can reject a belly
            // that is within range.
            if (distance <= best && RaptorContainedItemRules.RadioListenerEligible(
                    true, local.isPlayerDead, local.holdingWalkieTalkie,
                    Mathf.Sqrt(distance)))
            { best = distance; raptor = candidate; belly = candidateBelly; }
        }
        // With no belly in range, all speakers get their normal voice back.
        if (raptor == null) { RestoreAll(); return; }
        bool anyRoute = false;
        foreach (var player in round.allPlayerScripts)
        {
            if (player != null && player != local && player.isPlayerControlled &&
                !player.isPlayerDead && IsTransmitting(player))
            { anyRoute = true; break; }
        }
        // The native refresh runs only while someone transmits or a route still exists.
        if (anyRoute || Routes.Count > 0) RefreshNativeRadioReception(round, local);
        // Speakers that keep or gain a route this frame; any route not listed here is restored
        // after the loop.
        var seen = new HashSet<ulong>();
        foreach (var player in round.allPlayerScripts)
        {
            if (player == null || player == local || !player.isPlayerControlled || player.isPlayerDead) continue;
            ulong id = player.playerClientId;
            bool explicitPTT = IsTransmitting(player);
            Routes.TryGetValue(id, out RoutedSpeaker heldRoute);
            // A route survives 0.9 s after the last PTT frame. For example, last PTT at t=10.0: at
            // 10.5 it is held; at 10.95 it is skipped, left out of seen, and restored below.
            bool holdRoute = heldRoute != null &&
                Time.time - heldRoute.LastTransmissionAt <= PttReleaseHoldSeconds;
            if (!explicitPTT && !holdRoute) continue;
            AudioSource source = player.currentVoiceChatAudioSource;
            // A missing source skips the speaker without adding it to seen, so an existing route
            // is restored at the end.
            if (source == null) continue;

            Transform sourceTransform = source.transform;
            // A voice source that is the player's own transform or one of its ancestors is never
            // diverted, and any existing route for it is undone.
            if (sourceTransform == player.transform || player.transform.IsChildOf(sourceTransform))
            {
                // Local/private voice never enters this receive path.
                if (Routes.ContainsKey(id)) Restore(id); continue;
            }
            seen.Add(id);
            // A new route is needed when none exists or the speaker's voice source has changed.
            if (!Routes.TryGetValue(id, out RoutedSpeaker route) || route.Source != source)
            {
                // The old route is restored first, so the previous source gets its settings back
                // before the new one is altered.
                if (route != null) Restore(id);
                // Do not allocate a route or move Dissonance's source merely because
                // Unity retains a silent remote source. A new route starts only at
                // explicit PTT; release follows the native source's own end.
                if (!explicitPTT) continue;
                // Begin allocates audio callback surfaces and touches Unity/Dissonance
                // components. If that fails, leave the native voice where it is rather
                // than throwing out of the shared tick into every other Raptor.
                try { route = Begin(player, source, raptor); }
                catch (Exception e)
                {
                    RaptorPlugin.Log.LogWarning("[WalkieRoute] could not initialize native voice routing: " +
                        RaptorPrivacy.Error(e)); continue;
                }
                // Stored only after Begin succeeds.
                Routes[id] = route;
            }
            // Updated every frame, so the route moves to whichever belly is nearest now.
            route.Raptor = raptor;
            if (explicitPTT)
            {
                route.LastTransmissionAt = Time.time;
                route.TransmitFrames++;
            }
            else route.PttGapFrames++;
            // The ring is attached only during PTT and for 0.16 s after it. For example, last PTT
            // at 10.0: at 10.1 blocks are relayed, at 10.2 they are not, though the route stays
            // until 10.9.
            if (route.Dsp != null)
                route.Dsp.RelayRing = explicitPTT ||
                                      Time.time - route.LastTransmissionAt <= PttCaptureTailSeconds
                    ? route.PCM : null;
            // Runs on every frame the route is kept, so the source follows the moving belly and
            // the overrides are re-applied.
            Apply(route, belly);
            // Compares against the count taken at Begin, so blocks processed by a reused DSP
            // component before this route do not count.
            if (!route.ConfirmedSamples && route.Dsp != null &&
                route.Dsp.VoicedBlocks > route.InitialVoiceBlocks)
            {
                route.ConfirmedSamples = true;
                RaptorPlugin.Log.LogInfo("[WalkieRoute] NON-SILENT voice DSP samples (not proof of audibility): " +
                    $"speaker={id}; Raptor={raptor.NetworkObjectId}; cutoff=500Hz; range={VoiceRangeMeters:0}m; " +
                    $"sourcePlaying={source.isPlaying}; mute={source.mute}; volume={source.volume:F2}; " +
                    $"voice2D={player.currentVoiceChatIngameSettings?.set2D}; " +
                    $"nativeMixRefresh={_loggedNativeVoiceRefresh}");
            }
            // One-time info log, the first time output consumes non-silent samples.
            if (!route.ConfirmedOutput && route.PCM != null && route.PCM.NonSilentOutputBlocks > 0)
            {
                route.ConfirmedOutput = true;
                RaptorPlugin.Log.LogInfo("[WalkieRoute] BELLY PCM OUTPUT consumed non-silent samples: " +
                    $"speaker={id}; Raptor={raptor.NetworkObjectId}; " +
                    $"queuedClips={route.ChunkOutput?.QueuedClips}; " +
                    $"submittedPeak={route.ChunkOutput?.PeakSubmitted:F3}; " +
                    $"inputBlocks={route.PCM.NonSilentBlocks}; " +
                    $"outputBlocks={route.PCM.NonSilentOutputBlocks}; " +
                    $"outputGain={route.PCM.LastOutputGain:F1}x; outputPeak={route.PCM.PeakOutput:F3}; " +
                    "outputMixer=Master (not VoicePlayer mixer), normal SetData+PlayScheduled clips; live audibility unconfirmed");
            }
            // One-time warning when input has arrived but no output has after 1.5 s.
            if (!route.ConfirmedOutput && !route.WarnedNoOutput &&
                route.PCM != null && route.PCM.NonSilentBlocks > 0 &&
                Time.time - route.BeganAt > 1.5f)
            {
                route.WarnedNoOutput = true;
                RaptorPlugin.Log.LogWarning("[WalkieRoute] NO BELLY PCM OUTPUT after 1.5s despite " +
                    $"{route.PCM.NonSilentBlocks} non-silent input blocks; speaker={id}; " +
                    $"outputPresent={route.ChunkOutput != null}; queuedClips={route.ChunkOutput?.QueuedClips}. " +
                    "No normal playback clips have received decoded speech.");
            }
            // One-time warning when the DSP has seen no voiced block within 3 s of the route
            // starting.
            if (!route.ConfirmedSamples && !route.WarnedNoSamples && Time.time - route.BeganAt > 3f)
            {
                route.WarnedNoSamples = true;
                RaptorPlugin.Log.LogWarning($"[WalkieRoute] NO VOICE PCM for speaker={id} after 3s. " +
                    $"Dissonance sourcePlaying={source.isPlaying}; mute={source.mute}; " +
                    $"decodedBlocks={route.Dsp?.VoicedBlocks ?? -1}, " +
                    $"source={source.name}. Native voice playback is routed to the belly; " +
                    "verify the transmitter's mic and actual PTT state on both clients.");
            }
        }
        // Iterates a copy of the keys because Restore removes entries from Routes.
        foreach (ulong id in new List<ulong>(Routes.Keys))
            if (!seen.Contains(id)) Restore(id);
    }

    // Re-runs the game's own voice-effect pass (StartOfRound.UpdatePlayerVoiceEffects)
    // with the listener temporarily flagged as holding a walkie, throttled to
    // NativeVoiceRefreshPeriod. A failed lookup or call disables it for the session.
    internal static void RefreshNativeRadioReception(
        StartOfRound round, PlayerControllerB listener)
    {
        // The next allowed time is advanced before the lookup, so even a failing attempt uses up
        // its 0.05 s slot.
        if (_nativeRefreshDisabled || Time.time < _nextNativeVoiceRefresh) return;
        _nextNativeVoiceRefresh = Time.time + NativeVoiceRefreshPeriod;
        if (!_lookedUpNativeVoiceRefresh)
        {
            _lookedUpNativeVoiceRefresh = true;
            // Looks for a parameterless instance method, public or not.
            _nativeVoiceRefresh = typeof(StartOfRound).GetMethod(
                "UpdatePlayerVoiceEffects",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                null, Type.EmptyTypes, null);
            if (_nativeVoiceRefresh == null)
            {
                _nativeRefreshDisabled = true;
                RaptorPlugin.Log.LogWarning(
                    "[WalkieRoute] native radio reception refresh unavailable; " +
                    "UpdatePlayerVoiceEffects was not found.");
                return;
            }
        }
        // The previous flag is saved so the finally block restores it even when Invoke throws.
        bool wasHoldingWalkieTalkie = listener.holdingWalkieTalkie;
        try
        {
            // Only the flag is changed for the duration of the call; the
            // listener's inventory is not touched.
            listener.holdingWalkieTalkie = true;
            // An exception thrown inside the invoked method reaches the catch below wrapped by
            // reflection, and it disables further refreshes.
            _nativeVoiceRefresh.Invoke(round, null);
            if (!_loggedNativeVoiceRefresh)
            {
                _loggedNativeVoiceRefresh = true;
                RaptorPlugin.Log.LogInfo(
                    "[WalkieRoute] native receiver voice mix refreshed with scoped held-radio state; " +
                    "listener inventory unchanged.");
            }
        }
        catch (Exception e)
        {
            _nativeRefreshDisabled = true;
            RaptorPlugin.Log.LogWarning(
                "[WalkieRoute] native radio reception refresh failed: " +
                RaptorPrivacy.Error(e));
        }
        finally { listener.holdingWalkieTalkie = wasHoldingWalkieTalkie; }
    }

    /// <summary>
    /// Records the source's current state, attaches the filters and the ring, and creates the belly
    /// output. On failure the exception is rethrown, and the caller logs it without storing a
    /// route.
    /// </summary>
    private static RoutedSpeaker Begin(PlayerControllerB speaker, AudioSource source, RaptorAI ai)
    {
        // BeforeRelativeToSpeaker lets Restore place the source at the same offset from a speaker
        // who has since moved.
        var route = new RoutedSpeaker
        {
            Speaker = speaker,
            Source = source,
            Raptor = ai,
            SourceState = new RaptorVoiceAudioState(source),
            BeforePosition = source.transform.position,
            BeforeLocalPosition = source.transform.localPosition,
            BeforeRelativeToSpeaker = source.transform.position - speaker.transform.position,
            SourceParent = source.transform.parent,
            BypassListenerBefore = source.bypassListenerEffects,
            BeganAt = Time.time,
            LastTransmissionAt = Time.time,
            HadVoiceSettings = speaker.currentVoiceChatIngameSettings != null,
            Before2D = speaker.currentVoiceChatIngameSettings != null &&
                       speaker.currentVoiceChatIngameSettings.set2D
        };
        route.LowPass = source.GetComponent<AudioLowPassFilter>();
        // Records whether the filter was added here, so Restore knows whether to destroy it or
        // restore the saved settings.
        route.LowPassCreated = route.LowPass == null;
        if (route.LowPassCreated) route.LowPass = source.gameObject.AddComponent<AudioLowPassFilter>();
        else if (route.LowPass != null)
        {
            route.LowPassEnabled = route.LowPass.enabled;
            route.LowPassCutoff = route.LowPass.cutoffFrequency;
            route.LowPassResonance = route.LowPass.lowpassResonanceQ;
        }
        // OccludeAudio is only reused, never added; its override state is saved when present.
        route.Occlusion = source.GetComponent<OccludeAudio>();
        if (route.Occlusion != null)
        {
            route.HadOcclusion = true;
            route.PreviousOcclusion = route.Occlusion.overridingLowPass;
            route.PreviousOcclusionCutoff = route.Occlusion.lowPassOverride;
        }
        route.Dsp = source.GetComponent<RaptorSwallowedVoiceDsp>();
        route.DspCreated = route.Dsp == null;
        if (route.DspCreated) route.Dsp = source.gameObject.AddComponent<RaptorSwallowedVoiceDsp>();
        if (route.Dsp != null)
        {
            route.DspWasEnabled = route.Dsp.enabled;
            route.Dsp.Configure(AudioSettings.outputSampleRate);
            // Baseline for the voiced-sample check in LateUpdateAll.
            route.InitialVoiceBlocks = route.Dsp.VoicedBlocks;
        }
        // The ring rate is at least 8000: an output rate of 0 gives 8000, and 48000 stays 48000.
        int ringSampleRate = Math.Max(8000, AudioSettings.outputSampleRate);
        route.PCM = new RaptorVoiceRing(ringSampleRate);
        // Attached at once, so blocks from the first PTT frame are already captured.
        if (route.Dsp != null) route.Dsp.RelayRing = route.PCM;
        try
        {
            route.BellyObject = new GameObject("Raptor_SwallowedRadio_Output_" + speaker.playerClientId);
            route.BellyObject.transform.position = ai.transform.TransformPoint(BellyLocal);
            route.ChunkOutput = route.BellyObject.AddComponent<RaptorRadioChunkOutput>();
            // Output is cut into 0.1 s chunks at the ring's sample rate.
            route.ChunkOutput.Initialize(route.PCM, ringSampleRate, 0.1f);
        }
        catch
        {
            // Undo the output sidecar if it cannot be created after the native
            // sink has been redirected.
            if (route.Dsp != null) route.Dsp.RelayRing = null;
            // Clears the ring link and removes the partly built belly output before rethrowing.
            if (route.ChunkOutput != null) route.ChunkOutput.Shutdown();
            if (route.BellyObject != null) UnityEngine.Object.Destroy(route.BellyObject);
            throw;
        }
        RaptorPlugin.Log.LogInfo($"[WalkieRoute] native Dissonance voice routed: " +
                                 $"speaker={speaker.playerClientId}; Raptor={ai.NetworkObjectId}; source={source.name}; " +
                                 $"sourcePlaying={source.isPlaying}; mute={source.mute}; volume={source.volume:F2}; " +
                                 $"independent scheduled nonstreaming PCM clips=ON, mixer=Master");
        return route;
    }

    /// <summary>
    /// Turns the diverted voice into a muffled 3D source at the belly; the overrides are set again
    /// on every call.
    /// </summary>
    private static void Apply(RoutedSpeaker route, Vector3 belly)
    {
        // Dissonance disables distance attenuation for 2D voice. The walkie path
        // supplies its own explicit 500 Hz cutoff, so the source must be normal 3D
        // within this 16 m range.
        if (route.Speaker.currentVoiceChatIngameSettings != null)
            route.Speaker.currentVoiceChatIngameSettings.set2D = false;
        // Fully 3D with linear falloff from 0.8 m to 16 m: at 8.4 m the volume is about (16 − 8.4)
        // / 15.2 = half.
        route.Source.spatialBlend = 1f;
        route.Source.panStereo = 0f;
        route.Source.rolloffMode = AudioRolloffMode.Linear;
        route.Source.minDistance = 0.8f;
        route.Source.maxDistance = VoiceRangeMeters;
        // Both effect bypasses are switched off so the low-pass filter and the
        // listener's effects apply to this source.
        route.Source.bypassEffects = false;
        route.Source.bypassListenerEffects = false;
        // Keep the speaker's voice in the selected creature: a shared
        // mouth would let a nearby, unrelated Raptor speak it.
        route.Source.transform.position = belly;
        // Tells Restore that the transform was moved and must be put back.
        route.ChangedSourcePosition = true;
        // The belly output object sits at the same point as the diverted source.
        if (route.BellyObject != null) route.BellyObject.transform.position = belly;
        if (route.Occlusion != null)
        {
            // The occlusion override is pinned to the same 500 Hz cutoff.
            route.Occlusion.overridingLowPass = true;
            route.Occlusion.lowPassOverride = RaptorSwallowedVoice.MuffleCutoffHz;
        }
        if (route.LowPass != null)
        {
            route.LowPass.enabled = true;
            route.LowPass.cutoffFrequency = RaptorSwallowedVoice.MuffleCutoffHz;
            route.LowPass.lowpassResonanceQ = 1f;
        }
        if (route.Dsp != null)
        {
            route.Dsp.enabled = true;
            // Process returns early unless activated here, so filtering and relay start only while
            // a route is applied.
            route.Dsp.SetActive(true);
        }
    }

    /// <summary>
    /// Undoes one route. Safe to call for an unknown id, and the entry is removed before teardown.
    /// </summary>
    private static void Restore(ulong id)
    {
        if (!Routes.TryGetValue(id, out RoutedSpeaker route)) return;
        Routes.Remove(id);
        // Capture final diagnostics before releasing the output clips.
        int inputBlocks = route.PCM?.NonSilentBlocks ?? 0;
        int outputBlocks = route.PCM?.NonSilentOutputBlocks ?? 0;
        float inputPeak = route.PCM?.PeakInput ?? 0f;
        float outputPeak = route.PCM?.PeakOutput ?? 0f;
        float gain = route.PCM?.LastOutputGain ?? 1f;
        float listenerDistance = 0f;
        PlayerControllerB localPlayer = StartOfRound.Instance?.localPlayerController;
        if (localPlayer != null && route.Raptor != null)
            listenerDistance = Mathf.Sqrt(((localPlayer.gameplayCamera != null
                    ? localPlayer.gameplayCamera.transform.position
                    : localPlayer.transform.position) -
                                          route.Raptor.transform.TransformPoint(BellyLocal)).sqrMagnitude);
        // Unlinking the ring first stops the audio thread from writing into a ring that is about
        // to be cleared.
        if (route.Dsp != null) route.Dsp.RelayRing = null;
        int queuedClips = route.ChunkOutput?.QueuedClips ?? 0;
        float submittedPeak = route.ChunkOutput?.PeakSubmitted ?? 0f;
        if (route.ChunkOutput != null) route.ChunkOutput.Shutdown();
        if (route.PCM != null) route.PCM.Clear();
        // It exists only while this normal native source is being swallowed.
        if (route.BellyObject != null) UnityEngine.Object.Destroy(route.BellyObject);
        // If the source has been destroyed, only the belly output and the 2D flag are handled.
        if (route.Source != null)
        {
            route.SourceState.Restore(route.Source);
            // bypassListenerEffects is restored separately because RaptorVoiceAudioState does not
            // store it.
            route.Source.bypassListenerEffects = route.BypassListenerBefore;
            // While the source is still under its original parent, restore its local
            // offset; otherwise place it relative to the speaker (or where it was).
            if (route.ChangedSourcePosition)
            {
                // The saved local offset is valid only under the same parent; otherwise the
                // speaker-relative offset, or failing that the saved world position, is used.
                if (route.SourceParent != null && route.Source.transform.parent == route.SourceParent)
                    route.Source.transform.localPosition = route.BeforeLocalPosition;
                else route.Source.transform.position = route.Speaker != null
                    ? route.Speaker.transform.position + route.BeforeRelativeToSpeaker
                    : route.BeforePosition;
            }
            if (route.LowPass != null)
            {
                // A filter added by Begin is destroyed; a pre-existing one gets its saved enabled
                // state, cutoff and resonance back.
                if (route.LowPassCreated) UnityEngine.Object.Destroy(route.LowPass);
                else
                {
                    route.LowPass.enabled = route.LowPassEnabled;
                    route.LowPass.cutoffFrequency = route.LowPassCutoff;
                    route.LowPass.lowpassResonanceQ = route.LowPassResonance;
                }
            }
            if (route.Occlusion != null && route.HadOcclusion)
            {
                route.Occlusion.overridingLowPass = route.PreviousOcclusion;
                route.Occlusion.lowPassOverride = route.PreviousOcclusionCutoff;
            }
            if (route.Dsp != null)
            {
                // Deactivated before being destroyed or disabled, so Process stops filtering right
                // away.
                route.Dsp.SetActive(false);
                if (route.DspCreated) UnityEngine.Object.Destroy(route.Dsp);
                else route.Dsp.enabled = route.DspWasEnabled;
            }
        }
        // The 2D flag is restored only if voice settings existed when the route began.
        if (route.HadVoiceSettings && route.Speaker != null && route.Speaker.currentVoiceChatIngameSettings != null)
            route.Speaker.currentVoiceChatIngameSettings.set2D = route.Before2D;
        RaptorPlugin.Log.LogInfo($"[WalkieRoute] restored normal voice: speaker={id}; " +
                                 $"duration={Time.time - route.BeganAt:F2}s; liveFrames={route.TransmitFrames}; " +
                                 $"gapFrames={route.PttGapFrames}; " +
                                 $"inputPCMBlocks={inputBlocks}; outputPCMBlocks={outputBlocks}; " +
                                 $"inputPeak={inputPeak:F3}; outputPeak={outputPeak:F3}; gain={gain:F1}x; " +
                                 $"listenerDistance={listenerDistance:F1}m; staticClipsQueued={queuedClips}; " +
                                 $"staticPeak={submittedPeak:F3}");
    }

    private static void RestoreAll()
    {
        // Iterates a copy of the keys because Restore removes entries.
        foreach (ulong id in new List<ulong>(Routes.Keys)) Restore(id);
    }
    /// <summary>
    /// Repeat calls do nothing. Only the last receiver restores every route; otherwise the next
    /// router pass reassigns or restores them.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        ActiveReceivers.Remove(this);
        if (ActiveReceivers.Count == 0) RestoreAll();
    }

    /// <summary>
    /// Per-speaker record of everything a route changed, plus its timing and diagnostic counters.
    /// </summary>
    private sealed class RoutedSpeaker
    {
        internal PlayerControllerB Speaker;
        internal AudioSource Source;
        internal RaptorAI Raptor;
        internal RaptorVoiceAudioState SourceState;
        /// <summary>
        /// Three saved placements, one for each case Restore can use.
        /// </summary>
        internal Vector3 BeforePosition, BeforeLocalPosition, BeforeRelativeToSpeaker;
        internal Transform SourceParent;
        internal bool BypassListenerBefore;
        internal bool ChangedSourcePosition;
        internal AudioLowPassFilter LowPass;
        internal bool LowPassCreated;
        internal bool LowPassEnabled; internal float LowPassCutoff, LowPassResonance;
        internal OccludeAudio Occlusion;
        internal bool PreviousOcclusion, HadOcclusion; internal float PreviousOcclusionCutoff;
        internal RaptorSwallowedVoiceDsp Dsp;
        internal bool DspCreated, DspWasEnabled;
        internal bool Before2D, HadVoiceSettings;
        internal float BeganAt;
        internal float LastTransmissionAt;
        /// <summary>
        /// Frames with live PTT versus frames held only by the 0.9 s release window.
        /// </summary>
        internal int TransmitFrames, PttGapFrames;
        internal int InitialVoiceBlocks;
        internal bool ConfirmedSamples, WarnedNoSamples;
        internal GameObject BellyObject;
        internal RaptorRadioChunkOutput ChunkOutput;
        internal RaptorVoiceRing PCM;
        internal bool ConfirmedOutput, WarnedNoOutput;
    }
}

// Snapshot of the AudioSource settings that a route overrides.
internal readonly struct RaptorVoiceAudioState
{
    /// <summary>
    /// Only these six settings are saved; Restore writes them back in a fixed order.
    /// </summary>
    private readonly float _spatialBlend, _minDistance, _maxDistance, _panStereo;
    private readonly AudioRolloffMode _rolloffMode;
    private readonly bool _bypassEffects;
    internal RaptorVoiceAudioState(AudioSource source)
    {
        _spatialBlend = source.spatialBlend;
        _minDistance = source.minDistance;
        _maxDistance = source.maxDistance;
        _rolloffMode = source.rolloffMode;
        _bypassEffects = source.bypassEffects;
        _panStereo = source.panStereo;
    }
    internal void Restore(AudioSource source)
    {
        source.spatialBlend = _spatialBlend;
        source.rolloffMode = _rolloffMode;
        source.minDistance = _minDistance;
        source.maxDistance = _maxDistance;
        source.bypassEffects = _bypassEffects;
        source.panStereo = _panStereo;
    }
}

internal static class RaptorSwallowedVoice
{
    /// <summary>
    /// Same value as VoiceRangeMeters, but a separate constant.
    /// </summary>
    internal const float DefaultHearingDistance = 16f;
    internal const float NearDistance = 1.25f;
    internal const float MuffleCutoffHz = RaptorSwallowedRadio.VoiceLowPassHz;
    /// <summary>
    /// Clamps the hearing distance to 3–30 m (50 gives 30, 1 gives 3) and sets a linear 3D falloff
    /// starting at 1.25 m.
    /// </summary>
    internal static void ApplyRange(AudioSource source, float hearingDistance)
    {
        float maxDistance = Mathf.Clamp(hearingDistance, 3f, 30f);
        source.spatialBlend = 1f;  // Controlled distance fade only
        source.rolloffMode = AudioRolloffMode.Linear;
        source.minDistance = NearDistance;
        source.maxDistance = maxDistance;
        source.bypassEffects = false;
        source.panStereo = 0f;
    }
}

// Three cascaded one-pole low-pass stages at CutoffHz, applied in
// OnAudioFilterRead. While a relay ring is set, each raw block is also copied
// into it before filtering.
public sealed class RaptorSwallowedVoiceDsp : MonoBehaviour
{
    internal const float CutoffHz = RaptorSwallowedRadio.VoiceLowPassHz;
    /// <summary>
    /// Volatile because the main thread sets it and the audio thread reads it.
    /// </summary>
    private volatile bool _active;
    /// <summary>
    /// Set and cleared by the router on the main thread; Process reads it on the audio thread.
    /// </summary>
    internal RaptorVoiceRing RelayRing;
    private float _coefficient;
    /// <summary>
    /// Per-channel state for three filter stages; blocks with more than eight channels are passed
    /// through untouched.
    /// </summary>
    private readonly float[] _stageOne = new float[8], _stageTwo = new float[8], _stageThree = new float[8];
    /// <summary>
    /// Updated with Interlocked on the audio thread and read through Volatile on the main thread.
    /// </summary>
    private int _processedBlocks, _voicedBlocks;
    // Energy totals are accumulated only for non-silent blocks.
    private long _inputEnergyMicro, _outputEnergyMicro;
    internal int ProcessedBlocks => System.Threading.Volatile.Read(ref _processedBlocks);
    internal int VoicedBlocks => System.Threading.Volatile.Read(ref _voicedBlocks);
    internal long InputEnergyMicro => System.Threading.Interlocked.Read(ref _inputEnergyMicro);
    internal long OutputEnergyMicro => System.Threading.Interlocked.Read(ref _outputEnergyMicro);
    private void Awake()
    {
        int sampleRate = AudioSettings.outputSampleRate;
        // Falls back to 48000 when Unity reports a rate of 0.
        Configure(sampleRate > 0 ? sampleRate : 48000);
    }
    internal void Configure(int sampleRate)
    {
        int clampedRate = Math.Max(8000, sampleRate);
        // One-pole coefficient 1 − exp(−2π·fc/fs). At 48000 Hz: exp(−0.0654) ≈ 0.9367, so about
        // 0.063. At 8000 Hz it is about 0.325.
        _coefficient = (float)(1.0 - Math.Exp(-2.0 * Math.PI * CutoffHz / clampedRate));
    }
    internal void SetActive(bool active) => _active = active;

    // Filter state is kept per channel for up to eight interleaved channels.
    private void OnAudioFilterRead(float[] data, int channels) => Process(data, channels);
    internal void Process(float[] data, int channels)
    {
        // Inactive, null or unsupported-channel blocks are left unfiltered and are not relayed or
        // counted.
        if (!_active || data == null || channels < 1 || channels > _stageOne.Length) return;
        float coefficient = _coefficient;
        // A coefficient outside (0, 1) would not give a stable filter, so the block is left as is.
        if (coefficient <= 0f || coefficient >= 1f) return;
        // The ring receives the raw pre-filter block; only the in-place data is filtered.
        RelayRing?.Write(data, channels);
        double inEnergy = 0, outEnergy = 0;
        // A trailing partial frame is left unprocessed.
        for (int offset = 0; offset + channels <= data.Length; offset += channels)
        {
            for (int channel = 0; channel < channels; channel++)
            {
                float input = data[offset + channel];
                float one = _stageOne[channel] + coefficient * (input - _stageOne[channel]);
                float two = _stageTwo[channel] + coefficient * (one - _stageTwo[channel]);
                // A third stage at the same cutoff steepens the roll-off.
                float filtered = _stageThree[channel] +
                                 coefficient * (two - _stageThree[channel]);
                _stageOne[channel] = one;
                _stageTwo[channel] = two;
                _stageThree[channel] = filtered;
                data[offset + channel] = filtered;
                inEnergy += (double)input * input;
                outEnergy += (double)filtered * filtered;
            }
        }
        System.Threading.Interlocked.Increment(ref _processedBlocks);
        // A block counts as voiced when its mean squared input exceeds 1e-6, an RMS of 0.001. For
        // example, 1024 samples with an energy of 0.01 give about 9.8e-6 and count.
        if (data.Length != 0 && inEnergy / data.Length > 1e-6)
        {
            System.Threading.Interlocked.Increment(ref _voicedBlocks);
            // Energies are scaled by a million so they can be summed atomically as longs.
            System.Threading.Interlocked.Add(ref _inputEnergyMicro, (long)(inEnergy * 1e6));
            System.Threading.Interlocked.Add(ref _outputEnergyMicro, (long)(outEnergy * 1e6));
        }
    }
}
