/*
 * Plays the raptor's one-shot regurgitation and death sounds by polling its AI each time Tick is
 * called. Flags limit the regurgitation clip to one play per Regurgitating stretch and the death
 * clip to one play per component.
 */
using UnityEngine;

namespace LethalRaptor
{
    public sealed class RaptorEventAudio : MonoBehaviour
    {
        public RaptorAI AI;
        public AudioSource RegurgitationSource;
        public Transform DeathOrigin;
        /// <summary>
        /// _playedRegurgitate resets when the AI leaves the state or on disable; _playedDeath never
        /// resets.
        /// </summary>
        bool _playedRegurgitate, _playedDeath;

        internal void Tick()
        {
            if (AI == null) return;
            // Death takes precedence and returns before any regurgitation handling.
            if (AI.isEnemyDead) { PlayDeathOnce(); return; }
            if (AI.currentBehaviourStateIndex != (int)RaptorAI.State.Regurgitating)
            {
                _playedRegurgitate = false;
                return;
            }
            // Waits until the pose player shows the "Regurgitate" clip, so the sound lines up with
            // the animation rather than the state change. The flag is set even when no clip is
            // loaded.
            if (!_playedRegurgitate && RegurgitationSource != null && AI.PosePlayer != null &&
                AI.PosePlayer.ClipName == "Regurgitate")
            {
                _playedRegurgitate = true;
                if (RaptorPlugin.Regurgitate != null)
                    RegurgitationSource.PlayOneShot(RaptorPlugin.Regurgitate);
            }
        }

        internal void PlayDeathOnce()
        {
            if (_playedDeath || AI == null || RaptorPlugin.Death == null) return;
            _playedDeath = true;
            // Plays from a separate object, so the sound keeps going independently of this
            // component.
            var oneShotObject = new GameObject("LethalRaptor_DeathOneShot");
            oneShotObject.transform.position = DeathOrigin != null ? DeathOrigin.position : AI.transform.position + Vector3.up * 1.3f;
            var source = oneShotObject.AddComponent<AudioSource>();
            // Full 3D sound that is at full volume within 3 m and fades out to 35 m.
            source.playOnAwake = false; source.loop = false; source.spatialBlend = 1f; source.minDistance = 3f; source.maxDistance = 35f;
            var occlusion = oneShotObject.AddComponent<OccludeAudio>();
            occlusion.useReverb = false;
            source.clip = RaptorPlugin.Death;
            source.Play();
            // Removes the object 0.4 s after the clip's length.
            Destroy(oneShotObject, RaptorPlugin.Death.length + 0.4f);
        }

        void OnDisable() { if (RegurgitationSource != null) RegurgitationSource.Stop(); _playedRegurgitate = false; }
    }
}
