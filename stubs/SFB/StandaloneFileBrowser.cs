// Stand-in for the Standalone File Browser (SFB) native file dialog: answers from the setting SFB_OPEN_FILE.
using System;
using System.Linq;

namespace SFB
{
    /// <summary>
    /// No desktop here: the "chosen" files are the paths in the environment variable SFB_OPEN_FILE
    /// (';'-separated); unset or empty means the dialog was cancelled (empty array).
    /// </summary>
    public static class StandaloneFileBrowser
    {
        public static string[] OpenFilePanel(string title, string directory, string extension, bool multiselect)
        {
            var setting = Environment.GetEnvironmentVariable("SFB_OPEN_FILE") ?? "";
            var paths = setting.Split(';').Select(p => p.Trim()).Where(p => p.Length > 0).ToArray();
            return multiselect ? paths : paths.Take(1).ToArray();
        }
    }
}
