// Stand-in for TriLib's copy of the Standalone File Browser (TriLibCore.SFB): answers as the SFB stand-in does, from the setting SFB_OPEN_FILE.
using System;
using System.Collections.Generic;
using System.Linq;

namespace TriLibCore.SFB
{
    public struct ExtensionFilter
    {
        public string Name;
        public string[] Extensions;

        public ExtensionFilter(string filterName, params string[] filterExtensions)
        {
            Name = filterName;
            Extensions = filterExtensions;
        }
    }

    /// <summary>A chosen file; Name is its path.</summary>
    public class ItemWithStream
    {
        public string Name { get; set; }
    }

    /// <summary>
    /// No desktop here: the "chosen" files are those of the SFB stand-in's OpenFilePanel (the paths in
    /// the setting SFB_OPEN_FILE). The callback runs at once, with the items or with null when the
    /// setting is unset or empty (cancelled).
    /// </summary>
    public static class StandaloneFileBrowser
    {
        public static void OpenFilePanelAsync(string title, string directory, ExtensionFilter[] extensions, bool multiselect, Action<IList<ItemWithStream>> cb)
        {
            var items = global::SFB.StandaloneFileBrowser.OpenFilePanel(title, directory, "", multiselect)
                .Select(p => new ItemWithStream { Name = p }).ToList();
            cb?.Invoke(items.Count > 0 ? items : null);
        }
    }
}
