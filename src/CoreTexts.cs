/*
 * Maps the status keys the core raises to Portuguese display text. A key with no entry, or null,
 * is returned unchanged, so a missing entry shows the raw key instead of failing.
 */
using System.Collections.Generic;

namespace OmegaLauncher.Core
{
    /// <summary>
    /// Text for each status key the core raises.
    /// </summary>
    internal static class CoreTexts
    {
        private static readonly Dictionary<string, string> Texts = new Dictionary<string, string>
        {
            { "NOSERVER", "Nenhum servidor configurado." },
            { "CHECKFILE", "Verificando arquivos..." },
            { "CHECKCOMPLETE", "Verificacao concluida." },
            { "UPDATEPENDING", "Atualizacao pendente." },
            { "NEEDFULLCLIENT", "E preciso baixar o cliente completo." },
            { "LISTPATCH", "Baixando a lista de arquivos..." },
            { "DOWNLOADING", "Baixando arquivos..." },
            { "EXTRACTING", "Instalando o cliente..." },
            { "STARTING", "Iniciando o cliente..." }
        };

        /// <summary>An unknown key returns itself.</summary>
        public static string GetText(string key)
        {
            string text;
            // The null check is needed because Dictionary.TryGetValue throws on a null key; a null
            // key comes back as null.
            return key != null && Texts.TryGetValue(key, out text) ? text : key;
        }
    }
}
