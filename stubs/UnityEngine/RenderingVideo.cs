// Stand-in for UnityEngine.Video's player and UnityEngine.UI's RawImage: they keep their settings and play state; nothing is decoded or shown.
namespace UnityEngine.Video {
public enum VideoSource { VideoClip, Url }
public enum VideoRenderMode { RenderTexture }

public sealed class VideoPlayer : Behaviour {
    bool _playing;

    public VideoSource source { get; set; } = VideoSource.VideoClip;
    public VideoRenderMode renderMode { get; set; }
    public string url { get; set; } = "";
    public RenderTexture targetTexture { get; set; }
    public bool isLooping { get; set; }
    public bool playOnAwake { get; set; } = true;
    public bool isPlaying => _playing && isActiveAndEnabled;

    // Playing needs a URL; nothing here sets a clip.
    public void Play() {
        if (!isActiveAndEnabled) return;
        _playing = source == VideoSource.Url && !string.IsNullOrEmpty(url);
    }

    public void Stop() => _playing = false;

    void OnEnable() { if (playOnAwake) Play(); }
    void OnDisable() => Stop();
}
}

namespace UnityEngine.UI {
public class RawImage : MonoBehaviour {
    public Texture texture { get; set; }
    public Color color { get; set; } = Color.white;
    public bool raycastTarget { get; set; } = true;
}
}
