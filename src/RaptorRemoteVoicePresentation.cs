using UnityEngine;

namespace LethalRaptor
{
    // Runs late in the frame to update the stomach's remote voice anchors and the swallowed
    // radios. Presentation only.
    [DefaultExecutionOrder(32000)]
    public sealed class RaptorRemoteVoicePresentation : MonoBehaviour
    {
        public RaptorStomach Stomach;

        void LateUpdate()
        {
            if (Stomach != null)
                Stomach.UpdateRemoteVoiceAnchors();

            // Runs even without a Stomach, so swallowed radios still update.
            RaptorSwallowedRadio.LateUpdateAll();
        }
    }
}
