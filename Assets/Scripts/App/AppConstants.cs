/*
 * Build-wide constants: the agreement versions that UserAgreementService compares profiles
 * against, the company website address, and the durations in seconds for the start and quit splash
 * animations.
 */
namespace Assets.Scripts.App
{
    public static class AppConstants
    {
        public const string CurrentDeviceAgreementVersion = "2.0";
        public const string CurrentUserAgreementVersion = "1.0";
        public const string CompanyWebsiteUrl = "https://games.example/arcotet";

        // Splash timings
        public const float SplashHoldSeconds = 2.5f;
        public const float SplashRiseSeconds = 2.0f;
        public const float QuitSplashFallSeconds = 1.5f;
        public const float QuitCurtainHoldSeconds = 2.0f;
    }
}
