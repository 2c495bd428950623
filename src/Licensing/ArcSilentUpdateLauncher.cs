namespace AlnoRex.Licensing
{
    /// <summary>
    /// Starts the update the server offered. No installer helper ships with the add-in, so the
    /// download link (http/https only) is handed to the shell.
    /// </summary>
    internal static class ArcSilentUpdateLauncher
    {
        public static bool TryStart(string downloadUrl, string languageCode, out string error)
        {
            return ArcUpdateCheckService.TryOpenDownloadUrl(downloadUrl, out error);
        }
    }
}
