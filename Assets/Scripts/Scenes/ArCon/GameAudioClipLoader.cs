/*
 * Loads an audio clip by name from the Resources Media folder; Resources.Load expects the name
 * without a file extension and returns null when nothing is found.
 */
using UnityEngine;

namespace Assets.Scripts.Scenes.ArCon
{
    /// <summary>Načítá zvukové klipy z Resources.</summary>
    public static class GameAudioClipLoader
    {
        const string ResourcesClipPath = "Media/";
        const string EditorMediaFolder = "Assets/Resources/Media/";

        public static AudioClip LoadClip(string fileName)
        {
            AudioClip fromResources = Resources.Load<AudioClip>(ResourcesClipPath + fileName);
            if (fromResources != null) return fromResources;
            return null;
        }
    }
}
