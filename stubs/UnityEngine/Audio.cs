// Stand-in for UnityEngine's audio types: clips keep their samples, sources keep their settings and record what they play; nothing is heard.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine.Audio;

namespace UnityEngine {
public enum AudioRolloffMode { Logarithmic, Linear }

public sealed class AudioClip : Object {
    float[] _data;
    int _samples, _channels, _frequency;

    AudioClip() { }

    /// <summary>
    /// The stream argument is ignored here and the clip always keeps its full sample buffer; in
    /// Unity, stream marks a clip whose data is produced on the fly by a reader callback.
    /// </summary>
    public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) {
        if (name == null) throw new ArgumentNullException(nameof(name));
        if (channels <= 0) throw new ArgumentException("A clip needs at least one channel.");
        if (lengthSamples <= 0) throw new ArgumentException("A clip needs at least one sample.");
        if (frequency <= 0) throw new ArgumentException("A clip needs a positive sample rate.");
        return new AudioClip {
            name = name, _samples = lengthSamples, _channels = channels, _frequency = frequency,
            _data = new float[(long)lengthSamples * channels]
        };
    }

    public float length => _samples / (float)_frequency;
    public int samples => _samples;
    public int frequency => _frequency;

    // Offsets are in sample frames; data running past the end wraps to the start, as in Unity.
    public bool SetData(float[] data, int offsetSamples) {
        if (data == null) throw new ArgumentNullException(nameof(data));
        if (offsetSamples < 0 || offsetSamples >= _samples) { Debug.LogError("AudioClip.SetData failed; invalid offsetSamples."); return false; }
        long at = (long)offsetSamples * _channels;
        for (int i = 0; i < data.Length; i++) _data[(at + i) % _data.Length] = data[i];
        return true;
    }
}

public static class AudioSettings {
    /// <summary>
    /// This is a fixed value here; Unity reports the sample rate of the actual output device, which
    /// need not be 48000.
    /// </summary>
    public static int outputSampleRate => 48000;
    // The audio clock runs with the engine clock here.
    public static double dspTime => Time.time;
}

// Playback runs on the engine clock (Time.time): a clip plays for its length at the source's pitch, loops until stopped.
public sealed class AudioSource : Behaviour {
    // Stand-in only: one entry per Play/PlayScheduled/PlayOneShot that started a sound.
    public struct PlayRecord {
        public AudioSource source;
        public AudioClip clip;
        public float time;
        public bool loop;
    }

    // Stand-in only: what every source has played, in order.
    public static readonly List<PlayRecord> allPlayed = new List<PlayRecord>();

    // Runtime state is held per instance outside the component, so a copied (instantiated) source starts silent.
    sealed class Playback {
        public readonly List<PlayRecord> played = new List<PlayRecord>();
        public readonly List<float> oneShotEnds = new List<float>();
        public bool playing;
        public float startedAt, offset;
    }
    static readonly ConditionalWeakTable<AudioSource, Playback> s_playback = new ConditionalWeakTable<AudioSource, Playback>();
    Playback state => s_playback.GetValue(this, _ => new Playback());

    AudioClip _clip;
    float _volume = 1f, _pitch = 1f, _spatialBlend, _panStereo;

    // Stand-in only: this source's records.
    public List<PlayRecord> played => state.played;

    public AudioClip clip {
        get => _clip;
        set { if (!ReferenceEquals(_clip, value)) { Stop(); _clip = value; } }
    }
    public float volume { get => _volume; set => _volume = Mathf.Clamp01(value); }
    public float pitch {
        get => _pitch;
        set {
            Playback s = state;
            if (s.playing && Now >= s.startedAt) { s.offset = Position(s); s.startedAt = Now; }
            _pitch = Mathf.Clamp(value, -3f, 3f);
        }
    }
    public bool loop { get; set; }
    public bool mute { get; set; }
    public bool playOnAwake { get; set; } = true;
    public float spatialBlend { get => _spatialBlend; set => _spatialBlend = Mathf.Clamp01(value); }
    public float panStereo { get => _panStereo; set => _panStereo = Mathf.Clamp(value, -1f, 1f); }
    public float minDistance { get; set; } = 1f;
    public float maxDistance { get; set; } = 500f;
    public AudioRolloffMode rolloffMode { get; set; } = AudioRolloffMode.Logarithmic;
    public float dopplerLevel { get; set; }
    public int priority { get; set; }
    public bool bypassEffects { get; set; }
    public bool bypassListenerEffects { get; set; }
    public AudioMixerGroup outputAudioMixerGroup { get; set; }

    static float Now => Time.time;

    float Position(Playback s) => s.offset + Math.Max(0f, Now - s.startedAt) * Math.Abs(_pitch);

    bool ClipRunning(Playback s) {
        if (!s.playing || _clip == null) return false;
        if (loop || Now < s.startedAt) return true;
        return Position(s) < _clip.length;
    }

    public bool isPlaying {
        get {
            if (!isActiveAndEnabled) return false;
            Playback s = state;
            if (ClipRunning(s)) return true;
            foreach (float end in s.oneShotEnds) if (end > Now) return true;
            return false;
        }
    }

    public float time {
        get {
            Playback s = state;
            if (_clip == null) return 0f;
            if (!s.playing || Now < s.startedAt) return s.offset;
            float position = Position(s);
            if (loop) return position % _clip.length;
            return position < _clip.length ? position : 0f;
        }
        set {
            if (_clip == null) return;
            Playback s = state;
            if (s.playing && !ClipRunning(s)) s.playing = false;
            if (s.playing && Now >= s.startedAt) s.startedAt = Now;
            s.offset = Mathf.Clamp(value, 0f, _clip.length);
        }
    }

    public int timeSamples {
        get => _clip == null ? 0 : (int)(time * _clip.frequency);
        set { if (_clip != null) time = value / (float)_clip.frequency; }
    }

    bool CanPlay() {
        if (isActiveAndEnabled) return true;
        Debug.LogWarning("Can not play a disabled audio source");
        return false;
    }

    void Begin(float at) {
        Playback s = state;
        if (_clip == null || !CanPlay()) return;
        s.offset = s.playing ? 0f : s.offset;
        s.playing = true;
        s.startedAt = at;
        Record(s, _clip, at, loop);
    }

    void Record(Playback s, AudioClip played, float at, bool loops) {
        var record = new PlayRecord { source = this, clip = played, time = at, loop = loops };
        s.played.Add(record);
        allPlayed.Add(record);
    }

    public void Play() => Begin(Now);
    public void PlayScheduled(double time) => Begin(Math.Max(Now, (float)time));

    public void PlayOneShot(AudioClip clip) => PlayOneShot(clip, 1f);
    public void PlayOneShot(AudioClip clip, float volumeScale) {
        if (clip == null) { Debug.LogWarning("PlayOneShot was called with a null AudioClip."); return; }
        if (!CanPlay()) return;
        Playback s = state;
        s.oneShotEnds.RemoveAll(end => end <= Now);
        s.oneShotEnds.Add(Now + clip.length / Math.Max(Math.Abs(_pitch), 0.0001f));
        Record(s, clip, Now, false);
    }

    public void Stop() {
        Playback s = state;
        s.playing = false;
        s.offset = 0f;
        s.oneShotEnds.Clear();
    }

    public static void PlayClipAtPoint(AudioClip clip, Vector3 position, float volume) {
        if (clip == null) throw new NullReferenceException();
        var go = new GameObject("One shot audio");
        go.transform.position = position;
        var source = go.AddComponent<AudioSource>();
        source.clip = clip;
        source.spatialBlend = 1f;
        source.volume = volume;
        source.Play();
        Destroy(go, clip.length);
    }

    void OnEnable() { if (playOnAwake && _clip != null) Play(); }
    void OnDisable() => Stop();
}

public sealed class AudioListener : Behaviour { }

public sealed class AudioLowPassFilter : Behaviour {
    public float cutoffFrequency { get; set; } = 5000f;
    public float lowpassResonanceQ { get; set; } = 1f;
}
}

namespace UnityEngine.Audio {
public class AudioMixerGroup : Object { }
}
