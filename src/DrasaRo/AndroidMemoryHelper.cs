using System;
using System.Threading;
using Android.App;
using Android.Content;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Handlers;
using _Microsoft.Android.Resource.Designer;

namespace DrasaRo;

/// <summary>
/// Provides memory management helpers for the application
/// </summary>
[Preserve(AllMembers = true)]
public static class MemoryHelper
{
    /// <summary>
    /// Held in a static field so the timer is not collected and keeps firing.
    /// </summary>
    private static System.Threading.Timer _memoryMonitorTimer;

    /// <summary>
    /// Initialize memory monitoring for Android
    /// </summary>
    public static void InitializeMemoryMonitoring()
    {
        // Force garbage collection to start with clean state
        GC.Collect(2, GCCollectionMode.Forced, true, true);

        // Set up a timer to check memory usage periodically
        _memoryMonitorTimer = new System.Threading.Timer(state =>
        {
            try
            {
                // Check if we're using too much memory
                if (GC.GetTotalMemory(false) > 350_000_000L) // 350MB threshold
                {
                    // Blocking, compacting full collection, so it pauses every managed thread
                    // while it runs.
                    GC.Collect(2, GCCollectionMode.Forced, true, true);
                    GC.WaitForPendingFinalizers();
                }
            }
            catch (System.Exception)
            {
                // Ignore any errors in the monitor
            }
        }, null, TimeSpan.FromMinutes(2), TimeSpan.FromMinutes(2));
    }

    /// <summary>
    /// Safely perform a garbage collection 
    /// </summary>
    public static void CleanupMemory()
    {
        // Forced and blocking; calling it on the UI thread stalls drawing until it finishes.
        GC.Collect(2, GCCollectionMode.Forced, true, true);
        GC.WaitForPendingFinalizers();
        // Second collection to clean up any objects freed by the first collection's finalizers
        GC.Collect(2, GCCollectionMode.Forced, true, true);
    }
}

// Resource class implementation
public class Resource : ResourceConstant
{
    public Resource() : base()
    {
    }
}
