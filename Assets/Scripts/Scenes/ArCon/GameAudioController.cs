using UnityEngine;

namespace Assets.Scripts.Scenes.ArCon
{
    /// <summary>
    /// Music and sound effects at the volumes of the settings. The clips come from Resources/Media through
    /// GameAudioClipLoader ("BackgroundMusic", "VictoryFanfare" and one per MoveSoundOutcome, e.g. "GoodMove").
    /// The music plays while the game is on screen, uncovered, and the host lets audio play.
    /// </summary>
    public class GameAudioController : MonoBehaviour
    {
        private const float DefaultFanfareSeconds = 7f;
        /// <summary>
        /// Static, so one unlock serves every instance and every later game on the page.
        /// </summary>
        private static bool audioUnlocked;
        private DispatcherScript disp;
        private AudioSource music;
        private AudioSource sfx;
        private AudioClip victory;

        public float VictoryFanfareDurationSeconds
        {
            // A missing or zero-length clip falls back to 7 seconds, so timing that waits on the
            // fanfare still gets a positive length.
            get { return victory != null && victory.length > 0f ? victory.length : DefaultFanfareSeconds; }
        }

        /// <summary>A WebGL page may play audio only after a user gesture; other hosts always can.</summary>
        public static bool IsHostAudioContextRunning()
        {
            return Application.platform != RuntimePlatform.WebGLPlayer || audioUnlocked;
        }

        public void Init(DispatcherScript disp)
        {
            this.disp = disp;
            music = gameObject.AddComponent<AudioSource>();
            music.loop = true;
            music.clip = GameAudioClipLoader.LoadClip("BackgroundMusic");
            sfx = gameObject.AddComponent<AudioSource>();
            victory = GameAudioClipLoader.LoadClip("VictoryFanfare");
            ApplyVolumes(disp.MyUserConf.MyGameSettings.BackgroundMusicVolumePercent,
                disp.MyUserConf.MyGameSettings.SoundEffectsVolumePercent);
        }

        public void ApplyVolumes(int musicVolumePercent, int soundEffectsVolumePercent)
        {
            // Percent is mapped to 0..1 and clamped: 50 gives 0.5, 150 gives 1, -5 gives 0.
            music.volume = Mathf.Clamp01(musicVolumePercent / 100f);
            sfx.volume = Mathf.Clamp01(soundEffectsVolumePercent / 100f);
            RefreshMusicState();
        }

        public void RefreshMusicState()
        {
            // At volume 0 the music is stopped rather than played silently.
            bool play = IsHostAudioContextRunning() && music.volume > 0f
                && disp.GameControllerGO != null && disp.GameControllerGO.activeSelf && !disp.IsBlockingOverlayForAudio();
            if (play && !music.isPlaying)
            {
                music.Play();
            }
            else if (!play && music.isPlaying)
            {
                music.Stop();
            }
        }

        public void NotifyAudioUnlocked()
        {
            audioUnlocked = true;
            RefreshMusicState();
        }

        public void OnHostFocusGained()
        {
            RefreshMusicState();
        }

        public void StopSfx()
        {
            sfx.Stop();
        }

        public void PlayMove(MoveSoundOutcome outcome)
        {
            if (outcome != MoveSoundOutcome.None)
            {
                // The clip name is the enum member's name, so renaming a member needs a matching
                // clip.
                PlaySfx(GameAudioClipLoader.LoadClip(outcome.ToString()));
            }
        }

        public void PlayVictory()
        {
            PlaySfx(victory);
        }

        private void PlaySfx(AudioClip clip)
        {
            // All effects share one source, so a new effect cuts off the one still playing.
            sfx.clip = clip;
            sfx.Play();
        }
    }
}
