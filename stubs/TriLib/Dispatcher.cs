// Stand-in for TriLib's main-thread Dispatcher (TriLibCore.Utils), on top of the Unity stand-in's main-thread queue.
using System;
using UnityEngine;

namespace TriLibCore.Utils
{
    public static class Dispatcher
    {
        /// <summary>Runs the action now when on the main thread, else on the main thread during the next frame.</summary>
        public static void InvokeAsync(Action action)
        {
            Host.RunOnMainThread(action);
        }
    }
}
