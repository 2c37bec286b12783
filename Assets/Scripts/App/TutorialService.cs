/*
 * Keeps a PlayerPrefs flag for tutorial completion. The tutorial is offered at startup only to a
 * logged-out user who has not completed it, and any stored value other than 1 counts as not
 * completed.
 */
using UnityEngine;

namespace Assets.Scripts.App
{
    public static class TutorialService
    {
        private const string CompletedKey = "TUTORIAL_COMPLETED";

        public static bool IsCompleted
        {
            get { return PlayerPrefs.GetInt(CompletedKey, 0) == 1; }
        }

        public static bool ShouldShowAtStartup()
        {
            if (Assets.Scripts.Auth.AuthSession.Instance.IsLoggedIn)
            {
                return false;
            }

            return !IsCompleted;
        }

        public static void MarkCompleted()
        {
            PlayerPrefs.SetInt(CompletedKey, 1);
            PlayerPrefs.Save();
        }

        public static void ResetForTests()
        {
            PlayerPrefs.DeleteKey(CompletedKey);
        }
    }
}
