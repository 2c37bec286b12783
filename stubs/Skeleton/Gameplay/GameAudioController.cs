// SKELETON (issue 9): compiles the callers; real behaviour pending.
using UnityEngine;

namespace Assets.Scripts.Scenes.ArCon
{
    /// <summary>Music and sound effects at the volumes of the settings.</summary>
    public class GameAudioController : MonoBehaviour
    {
        public float VictoryFanfareDurationSeconds
        {
            get { return 0f; }
        }

        public static bool IsHostAudioContextRunning()
        {
            return false;
        }

        public void Init(DispatcherScript disp)
        {
        }

        public void ApplyVolumes(int musicVolumePercent, int soundEffectsVolumePercent)
        {
        }

        public void RefreshMusicState()
        {
        }

        public void NotifyAudioUnlocked()
        {
        }

        public void OnHostFocusGained()
        {
        }

        public void StopSfx()
        {
        }
    }
}
