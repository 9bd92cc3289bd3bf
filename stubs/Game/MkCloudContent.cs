// Stand-in for the cloud content sync (Mk.Common.Server.MkCloudContent): the image files of a local folder.
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;

namespace Mk.Common.Server
{
    public class MkCloudContent
    {
        private readonly string folder;
        private ReadOnlyCollection<string> files = Array.AsReadOnly(new string[0]);

        public MkCloudContent(string folder)
        {
            this.folder = folder;
        }

        /// <summary>The .png and .jpg files of the folder by name; a new instance only when the list changed.</summary>
        public ReadOnlyCollection<string> CurrentFiles
        {
            get
            {
                string[] now = Directory.Exists(folder) ? Directory.GetFiles(folder)
                    .Where(f => Path.GetExtension(f).ToLowerInvariant() is ".png" or ".jpg")
                    .OrderBy(f => f, StringComparer.Ordinal).ToArray() : new string[0];
                if (!now.SequenceEqual(files))
                {
                    files = Array.AsReadOnly(now);
                }
                return files;
            }
        }
    }
}
