/*
 * Fetches the changelog text from the configured URL. On any failure, including a missing URL, it
 * logs the error and returns a fixed fallback message, so callers get text to show instead of an
 * exception.
 */
using System;
using System.Threading.Tasks;

namespace OmegaLauncher.Core
{
    internal static class ChangelogLoader
    {
        public static async Task<string> LoadAsync()
        {
            try
            {
                using (var http = HttpDownload.CreateClient())
                    return await http.GetStringAsync(CoreGlobals.ChangelogUrl).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                CoreDiagnostics.Log("Changelog", "falhou: " + ex.Message);
                return "Nao foi possivel carregar as novidades.";
            }
        }
    }
}
