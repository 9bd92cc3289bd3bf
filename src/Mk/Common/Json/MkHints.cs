using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using Mk.Common.Server;
using UnityEngine;

namespace Mk.Common.Json
{
    /// <summary>
    /// The user's hint records by tag, kept in hints.json under Application.persistentDataPath and
    /// loaded on first use from that folder.
    /// </summary>
    public static class MkHints
    {
        private static readonly object sync = new object();
        private static Dictionary<string, MkDbHint> hints;
        private static string loadedFile;

        private static string FilePath
        {
            get { return Path.Combine(Application.persistentDataPath, "hints.json"); }
        }

        public static MkDbHint Get(string tag)
        {
            lock (sync)
            {
                string file = FilePath;
                if (file != loadedFile)
                {
                    hints = File.Exists(file) ? JsonSerializer.Deserialize<Dictionary<string, MkDbHint>>(File.ReadAllText(file)) : new Dictionary<string, MkDbHint>();
                    loadedFile = file;
                }
                MkDbHint dbHint;
                if (!hints.TryGetValue(tag, out dbHint))
                {
                    dbHint = hints[tag] = new MkDbHint();
                }
                return dbHint;
            }
        }

        /// <summary>
        /// Counts one showing at the current server time. The "do not show again" choice is stored only
        /// when the hint was the one on screen with its checkbox.
        /// </summary>
        public static void IncrementNShown(string tag, bool isCurrentUIHint, bool doNotShowAgainChecked)
        {
            lock (sync)
            {
                MkDbHint dbHint = Get(tag);
                dbHint.NShown++;
                dbHint.TLastShownMs = MkLogin.GetServerTNow();
                if (isCurrentUIHint)
                {
                    dbHint.DoNotShownAgain = doNotShowAgainChecked;
                }
                Directory.CreateDirectory(Application.persistentDataPath);
                File.WriteAllText(loadedFile, JsonSerializer.Serialize(hints));
            }
        }
    }
}
