/*
 * Opens a native file panel filtered to model extensions and passes the chosen item's name to a
 * caller's callback rather than loading the model. LoadModelFromFilePicker stores the callbacks
 * and starts the asynchronous panel. Its result arrives in OnItemsWithStreamSelectedFinish, which
 * parks the list in targetItem and queues a coroutine through the Dispatcher that reports the
 * first item. A cancelled panel (null list) tears down when AutoDestroy is set.
 */
using TriLibCore;
using System;
using System.Collections;
using TriLibCore.Utils;
using TriLibCore.SFB;
using System.Collections.Generic;

public class SYVEVOAvatarLoader : IOAssetLoader
{
    protected Action<string> OnSelect;

    /// <summary>
    /// Written by the panel callback and read by the dispatched coroutine, so it carries the
    /// selection from one to the other.
    /// </summary>
    private IList<ItemWithStream> targetItem;

    public static SYVEVOAvatarLoader Create()
    {
        var gameObject = new UnityEngine.GameObject("AssetLoaderFilePicker");
        var fileSelector = gameObject.AddComponent<SYVEVOAvatarLoader>();
        fileSelector.AutoDestroy = true;
        return fileSelector;
    }

    public void LoadModelFromFilePicker(string title, Action<string> onSelect, Action<IContextualizedError> onError, bool haltTask = false, string[] extensions = null, string defaultPath = null)
    {
        OnSelect = onSelect;
        OnError = onError;
        HaltTask = haltTask;
        if (extensions == null)
        {
            // The default covers FBX and VRM; GetCustomExtensions still appends an "All Files"
            // entry.
            extensions = new string[] { "fbx", "vrm" };
        }
        try
        {
            StandaloneFileBrowser.OpenFilePanelAsync(title, defaultPath, GetCustomExtensions(extensions), false, OnItemsWithStreamSelectedFinish);
        }
        catch (Exception)
        {
            Dispatcher.InvokeAsync(DestroyMe);
            throw;
        }
    }

    private void OnItemsWithStreamSelectedFinish(IList<ItemWithStream> itemsWithStream)
    {
        if(itemsWithStream != null)
        {
            targetItem = itemsWithStream;
            Dispatcher.InvokeAsync(HandleFileLoadingFinish);
        }
        else
        {
            if(AutoDestroy)
            {
                DestroyMe();
            }
        }
    }

    private void HandleFileLoadingFinish()
    {
        StartCoroutine(DoHandleFileLoadingFinish());
    }

    private IEnumerator DoHandleFileLoadingFinish()
    {
        // Runs at most once: the first item goes to OnSelect and the break drops the rest. An
        // empty list calls nothing and skips DestroyMe.
        foreach (var itemWithStream in targetItem)
        {
            OnSelect(itemWithStream.Name);
            if (AutoDestroy)
            {
                DestroyMe();
            }
            break;
        }
        yield break;
    }

    private static ExtensionFilter[] GetCustomExtensions(params string[] extensions)
    {
        var filters = new List<ExtensionFilter>();
        var acceptedExtensions = new List<string>();
        for (var i = 0; i < extensions.Length; i++)
        {
            var extension = extensions[i];
            filters.Add(new ExtensionFilter($".{extension}", extension));
            acceptedExtensions.Add(extension);
        }
        filters.Add(new ExtensionFilter("All Files", "*"));
        // For ["fbx","vrm"] the result is Accepted Files {fbx, vrm}, .fbx, .vrm, All Files {*};
        // inserting at index 0 puts the combined filter first.
        filters.Insert(0, new ExtensionFilter("Accepted Files", acceptedExtensions.ToArray()));
        return filters.ToArray();
    }
}
