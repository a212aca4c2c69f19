namespace LanraLix.App.Services
{
    /// <summary>Fixed edition flags used by the project-owned Lite shell and release build.</summary>
    public static class AppEdition
    {
        public const bool IsLite = true;

        public const string ProductName = "MCSL Lite";

        /// <summary>
        /// These flags follow IsLite; with IsLite true, offline login, version download and ads are
        /// all off.
        /// </summary>
        public static bool AllowsOfflineLogin => !IsLite;

        public static bool AllowsVersionDownload => !IsLite;

        public static bool ShowsAds => !IsLite;
    }
}
