/*
 * Plain result of UpdateChecker.CheckForUpdate; failures set only Succeeded, IsConnectionError,
 * ErrorMessage and CurrentVersion.
 */
namespace App.Licensing
{
    internal class UpdateResult
    {
        public bool Succeeded;
        public bool IsConnectionError;
        public bool IsNewer;
        public string CurrentVersion;
        public string LatestVersion;
        public string DownloadUrl;
        public string Changelog;
        public string ErrorMessage;
    }
}
