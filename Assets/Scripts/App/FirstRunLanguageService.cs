/*
 * Keeps a PlayerPrefs flag recording whether the device language was chosen on first run; any
 * stored nonzero value counts as chosen, and MarkSelected saves immediately.
 */
using UnityEngine;

namespace Assets.Scripts.App
{
    public static class FirstRunLanguageService
    {
        private const string SelectedKey = "DEVICE_LANGUAGE_SELECTED";

        public static bool NeedsSelection()
        {
            return PlayerPrefs.GetInt(SelectedKey, 0) == 0;
        }

        public static void MarkSelected()
        {
            PlayerPrefs.SetInt(SelectedKey, 1);
            PlayerPrefs.Save();
        }

        public static void ResetForTests()
        {
            PlayerPrefs.DeleteKey(SelectedKey);
        }
    }
}
