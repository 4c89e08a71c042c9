/*
 * Plays jetpack audio for one raptor on three AudioSources, driven by the caller passing the
 * current phase to Tick. The main source plays the mod's intro clip, then a loop clip once a
 * pitch-adjusted intro time has passed. The flame source runs its own independent intro and loop
 * in the same way. The engine source plays the game's jetpack sustain clip, found once and cached,
 * during Takeoff and Flying only. Stop halts all three sources and resets their progress, so the
 * next valid Tick starts again from the intro.
 */
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;

namespace LethalRaptor;

// Local-client jetpack audio: an intro then a loop clip from the mod, the
// game's native jetpack sustain, and a separate flame intro/loop layer.
public sealed class RaptorJetpackAudio : MonoBehaviour
{
    public RaptorAI? AI;
    public UnityEngine.AudioSource? Source;
    public UnityEngine.AudioSource? NativeEngineSource;
    public UnityEngine.AudioSource? FlameSource;
    private AudioClip? _nativeSustain;
    /// <summary>
    /// Throttles the search for the native sustain clip using unscaled time.
    /// </summary>
    private float _nextNativeSearchAt;
    private bool _nativeLogged;
    private bool _active;
    private bool _looping;
    private float _introEndAt;
    private bool _flameActive;
    private bool _flameLooping;
    private float _flameIntroEndAt;

    internal void Tick(RaptorJetpackPhase phase)
    {
        // Any of these conditions stops all audio and resets its state, so when the conditions
        // clear, playback starts afresh.
        if (Source == null || AI == null || AI.isEnemyDead || AI.IsTruckResting || phase == RaptorJetpackPhase.Inactive)
        {
            Stop();
            return;
        }

        // The engine and flame layers are updated before the main source's first-activation
        // return, so they also start on the first tick.
        UpdateNativeEngine(phase);
        UpdateFlame(phase);

        if (!_active)
        {
            _active = true;
            // If audio starts while the raptor is already Flying, the intro is skipped and the
            // loop plays at once.
            if (phase == RaptorJetpackPhase.Flying) StartLoop();
            else StartIntro();
            return;
        }

        // The switch to the loop is timed by the computed intro end rather than by the clip
        // finishing. Once looping, a source that has stopped is restarted.
        if (!_looping && Time.time >= _introEndAt)
        {
            StartLoop();
        }
        else if (_looping && !Source.isPlaying)
        {
            Source.Play();
        }
    }

    // Borrow the sustain loop that the game's JetpackItem owns.
    private static AudioClip? FindNativeSustain()
    {
        // The item catalogue is searched first, and the first prefab whose JetpackItem has a
        // sustain clip wins.
        List<Item>? items = StartOfRound.Instance?.allItemsList?.itemsList;
        if (items != null)
            foreach (Item item in items)
            {
                if (item == null || item.spawnPrefab == null) continue;
                JetpackItem? jetpack = item.spawnPrefab.GetComponent<JetpackItem>();
                if (jetpack != null && jetpack.jetpackSustainSFX != null) return jetpack.jetpackSustainSFX;
            }

        // Preloaded prefab data is also valid if the item catalogue is not ready.
        foreach (JetpackItem jetpack in Resources.FindObjectsOfTypeAll<JetpackItem>())
            if (jetpack != null && jetpack.jetpackSustainSFX != null) return jetpack.jetpackSustainSFX;
        return null;
    }

    private void UpdateNativeEngine(RaptorJetpackPhase phase)
    {
        if (NativeEngineSource == null) return;
        if (phase != RaptorJetpackPhase.Takeoff && phase != RaptorJetpackPhase.Flying)
        {
            if (NativeEngineSource.isPlaying) NativeEngineSource.Stop();
            return;
        }
        // When the clip is not found, the search is retried at most every 2.5 s of unscaled time.
        // Once found, it stays cached, because Stop does not clear it.
        if (_nativeSustain == null && Time.unscaledTime >= _nextNativeSearchAt)
        {
            _nextNativeSearchAt = Time.unscaledTime + 2.5f;
            _nativeSustain = FindNativeSustain();
        }
        if (_nativeSustain == null) return;
        // The clip is reassigned only when it differs, so a sustain that is already playing is not
        // restarted every tick.
        if (!ReferenceEquals(NativeEngineSource.clip, _nativeSustain))
        {
            NativeEngineSource.Stop();
            NativeEngineSource.clip = _nativeSustain;
            NativeEngineSource.loop = true;
        }
        if (!NativeEngineSource.isPlaying) NativeEngineSource.Play();
        // This logs once per activation, because Stop resets _nativeLogged.
        if (!_nativeLogged)
        {
            _nativeLogged = true;
            RaptorPlugin.Log.LogInfo($"[JetpackAudio] Raptor={AI!.NetworkObjectId} native jetpack sustain playing");
        }
    }

    private void UpdateFlame(RaptorJetpackPhase phase)
    {
        if (FlameSource == null) return;
        if (!_flameActive)
        {
            _flameActive = true;
            if (phase == RaptorJetpackPhase.Flying) StartFlameLoop();
            else StartFlameIntro();
            return;
        }
        if (!_flameLooping && Time.time >= _flameIntroEndAt) StartFlameLoop();
        else if (_flameLooping && !FlameSource.isPlaying) FlameSource.Play();
    }

    private void StartFlameIntro()
    {
        AudioClip? clip = RaptorPlugin.JetpackFlameIntro;
        // A missing intro clip falls back straight to the loop.
        if (clip == null) { StartFlameLoop(); return; }
        _flameLooping = false;
        FlameSource!.Stop();
        FlameSource.clip = clip;
        FlameSource.loop = false;
        FlameSource.Play();
        // The intro's duration is scaled by pitch: a 2 s clip at pitch 2 ends after 1 s. The 0.01
        // floor avoids dividing by zero at pitch 0.
        _flameIntroEndAt = Time.time + clip.length / Mathf.Max(0.01f, Mathf.Abs(FlameSource.pitch));
        RaptorPlugin.Log.LogInfo($"[JetpackAudio] Raptor={AI!.NetworkObjectId} flame intro started");
    }

    private void StartFlameLoop()
    {
        AudioClip? clip = RaptorPlugin.JetpackFlameLoop;
        if (clip == null) return;
        _flameLooping = true;
        FlameSource!.Stop();
        FlameSource.clip = clip;
        FlameSource.loop = true;
        FlameSource.Play();
        RaptorPlugin.Log.LogInfo($"[JetpackAudio] Raptor={AI!.NetworkObjectId} flame loop started");
    }

    private void StartIntro()
    {
        AudioClip? clip = RaptorPlugin.JetpackIntro;
        if (clip == null)
        {
            StartLoop();
            return;
        }
        _looping = false;
        Source!.Stop();
        Source.clip = clip;
        Source.loop = false;
        Source.Play();
        _introEndAt = Time.time + clip.length / Mathf.Max(0.01f, Mathf.Abs(Source.pitch));
        RaptorPlugin.Log.LogInfo($"[JetpackAudio] Raptor={AI!.NetworkObjectId} intro started; duration={clip.length:0.00}s");
    }

    private void StartLoop()
    {
        AudioClip? clip = RaptorPlugin.JetpackLoop;
        // Without a loop clip, _looping stays false, so Tick calls StartLoop again on each frame
        // after the intro time has passed.
        if (clip == null) return;
        _looping = true;
        Source!.Stop();
        Source.clip = clip;
        Source.loop = true;
        Source.Play();
        RaptorPlugin.Log.LogInfo($"[JetpackAudio] Raptor={AI!.NetworkObjectId} loop started");
    }

    internal void Stop()
    {
        if (Source != null && Source.isPlaying) Source.Stop();
        if (NativeEngineSource != null && NativeEngineSource.isPlaying) NativeEngineSource.Stop();
        if (FlameSource != null && FlameSource.isPlaying) FlameSource.Stop();
        _flameActive = false;
        _flameLooping = false;
        _flameIntroEndAt = 0f;
        _active = false;
        _looping = false;
        _introEndAt = 0f;
        _nativeLogged = false;
    }

    private void OnDisable()
    {
        Stop();
    }
}
