// SKELETON (issue 4): compiles the callers; real behaviour pending.
using Newtonsoft.Json.Linq;

namespace Assets.Scripts.Conf
{
    /// <summary>The local state: the settings, the saved games and the score of the guest or of the synced account.</summary>
    public class UserConf
    {
        public static UserConf Instance { get; } = new UserConf();

        public GameSettings MyGameSettings { get; } = new GameSettings();

        public StringStore MyUserGames { get; }

        public void LoadGameSettings()
        {
        }

        public void SaveGameSettings()
        {
        }

        public void LoadUserGames()
        {
        }

        public void ReloadLocalState()
        {
        }

        public string GetGameSettingsJson()
        {
            return null;
        }

        public long GetTotalScoreValue()
        {
            return 0;
        }

        public void ClearLocalTotalScoreKey()
        {
        }

        public void ApplySyncedView(StringStore userGames, JObject settings, long totalScore)
        {
        }
    }
}
