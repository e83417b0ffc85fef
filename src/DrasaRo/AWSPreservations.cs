using Amazon.CognitoIdentityProvider;
using Amazon.CognitoIdentityProvider.Model;
using Amazon.Extensions.CognitoAuthentication;
using SQLite;
using BruTile.MbTiles;
using BruTile;
using BruTile.Predefined;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Maui.Controls;
using Microsoft.Maui.ApplicationModel;

namespace DrasaRo;

/// <summary>
/// Marks types and members that the linker must keep
/// </summary>
[AttributeUsage(AttributeTargets.All)]
public sealed class PreserveAttribute : Attribute
{
    public bool AllMembers { get; set; }

    public bool Conditional { get; set; }

    public PreserveAttribute()
    {
    }
}

[Preserve(AllMembers = true)]
public static class AWSLinkerPreserve
{
    public static void EnsurePreserved()
    {
        var config = new AmazonCognitoIdentityProviderConfig();
        // The client is only built so the linker sees its types; the null credentials are never
        // used to send a request.
        var client = new AmazonCognitoIdentityProviderClient(null, config);

        // Each call is referenced so trimming keeps the request, response and marshaller types the
        // sign-in code reaches at run time; the tasks are not awaited.
        client.InitiateAuthAsync(new InitiateAuthRequest()).GetAwaiter();
        client.GetUserAsync(new GetUserRequest()).GetAwaiter();
        client.ForgotPasswordAsync(new ForgotPasswordRequest()).GetAwaiter();
        client.ConfirmForgotPasswordAsync(new ConfirmForgotPasswordRequest()).GetAwaiter();
        client.SignUpAsync(new SignUpRequest()).GetAwaiter();
        client.ResendConfirmationCodeAsync(new ResendConfirmationCodeRequest()).GetAwaiter();
        client.RespondToAuthChallengeAsync(new RespondToAuthChallengeRequest()).GetAwaiter();

        // Constructing the pool and user keeps the authentication extension types linked in.
        var userPool = new CognitoUserPool("region_poolId", "clientId", client);
        var user = new CognitoUser("username", "clientId", userPool, client);
    }
}

/// <summary>
/// Provides crash prevention and thread safety measures
/// </summary>
[Preserve(AllMembers = true)]
public static class CrashPrevention
{
    private static readonly object _syncLock = new object();
    /// <summary>
    /// Fixed ring of 100 slots; the 101st registration overwrites the first.
    /// </summary>
    private static readonly object[] _safetyHandles = new object[100];
    private static int _handleIndex = 0;
    private static bool _isLowMemory = false;
    private static System.Threading.Timer _memoryMonitorTimer;

    /// <summary>
    /// Initialize safety mechanisms
    /// </summary>
    public static void Initialize()
    {
        // Initialize memory monitor
        _memoryMonitorTimer = new System.Threading.Timer(
            MonitorMemory,
            null,
            TimeSpan.FromSeconds(1),
            TimeSpan.FromSeconds(5)
        );

        // Pre-load critical resources
        Microsoft.Maui.Controls.Device.BeginInvokeOnMainThread(() =>
        {
            try
            {
                // Pre-initialize common controls
                var stackLayout = new Microsoft.Maui.Controls.StackLayout();
                var grid = new Microsoft.Maui.Controls.Grid();
            }
            catch (Exception)
            {
                // Ignore pre-loading errors
            }
        });
    }

    // Monitor memory usage in a background thread
    private static void MonitorMemory(object state)
    {
        try
        {
            // Check if memory usage is getting high
            _isLowMemory = GC.GetTotalMemory(false) > 300_000_000L; // 300MB threshold

            if (_isLowMemory)
            {
                CleanupMemory();
            }
        }
        catch (Exception)
        {
            // Ignore monitoring errors
        }
    }

    /// <summary>
    /// Helps prevent memory corruption by triggering garbage collection
    /// </summary>
    public static void CleanupMemory()
    {
        lock (_syncLock)
        {
            // Force garbage collection in a controlled way
            GC.Collect(2, GCCollectionMode.Forced, true, true);
            // Finalizers can free more objects, so a second full collection follows to reclaim
            // them.
            GC.WaitForPendingFinalizers();
            GC.Collect(2, GCCollectionMode.Forced, true, true);
        }
    }

    /// <summary>
    /// Prevents animations from causing a crash by stabilizing resources
    /// </summary>
    public static void SafeNavigationTransition()
    {
        // This runs on the main thread, so the collection and the 50 ms sleep block the UI for
        // their whole length.
        Microsoft.Maui.Controls.Device.BeginInvokeOnMainThread(() =>
        {
            // Force collection before heavy UI change
            CleanupMemory();

            // Give resources time to stabilize
            Thread.Sleep(50);
        });
    }

    /// <summary>
    /// Register a resource to prevent it from being collected
    /// </summary>
    public static void RegisterResource(object resource)
    {
        if (resource == null) return;

        lock (_syncLock)
        {
            // The slot holds a strong reference, so the object stays alive until its slot is
            // overwritten.
            _safetyHandles[_handleIndex] = resource;
            // Wraps back to 0 after the last slot, keeping the index inside the array.
            _handleIndex = (_handleIndex + 1) % _safetyHandles.Length;
        }
    }

    /// <summary>
    /// Forcibly prevents an object from being garbage collected
    /// </summary>
    public static void PreventCollection(object obj)
    {
        // Same as RegisterResource, so it holds a strong reference in the ring.
        RegisterResource(obj);
    }
}

/// <summary>
/// Thread-safe operations for UI updates
/// </summary>
[Preserve(AllMembers = true)]
public static class ThreadSafety
{
    private static readonly SemaphoreSlim _uiSemaphore = new SemaphoreSlim(1, 1);

    /// <summary>
    /// Perform a UI operation safely with thread protection
    /// </summary>
    public static async Task RunSafeUIOperation(Func<Task> operation)
    {
        try
        {
            // Only one caller passes at a time; later callers wait here until the running
            // operation ends, which also orders them.
            await _uiSemaphore.WaitAsync();

            try
            {
                // Throws if Application.Current is null, for example before the app starts.
                await Application.Current.Dispatcher.DispatchAsync(async () =>
                {
                    await operation();
                });
            }
            finally
            {
                // Released in finally so a throwing operation does not keep later callers waiting
                // forever.
                _uiSemaphore.Release();
            }
        }
        catch (Exception)
        {
            // Safety net
            throw;
        }
    }

    /// <summary>
    /// Perform a UI operation safely with thread protection
    /// </summary>
    public static async Task RunSafeUIOperation(Action operation)
    {
        await RunSafeUIOperation(async () =>
        {
            operation();
            // Lets a synchronous action use the same queue as the async overload.
            await Task.CompletedTask;
        });
    }

    /// <summary>
    /// Risk-free operation that can timeout rather than hang
    /// </summary>
    public static async Task<T> RunWithTimeout<T>(Func<Task<T>> operation, TimeSpan timeout, T defaultValue)
    {
        var task = operation();
        // On timeout the operation keeps running and is not cancelled; its later result or
        // exception is not observed.
        if (await Task.WhenAny(task, Task.Delay(timeout)) == task)
        {
            return await task;
        }

        // If we get here, the operation timed out
        return defaultValue;
    }
}

/// <summary>
/// Forces preservation of critical types for the AOT compiler
/// </summary>
public static class AOTRegistrations
{
    public static void RegisterTypes()
    {
        // Register SQLite types
        var conn = new SQLiteConnection(":memory:");

        // Register BruTile types needed for MBTiles. The empty in-memory database has no
        // metadata table, so the tile source throws; the references are what AOT needs.
        try
        {
            var mbTilesSource = new MbTilesTileSource(new SQLiteConnectionString(":memory:"));

            // Force reference to methods that will be called via reflection
            var tileInfo = new TileInfo { Index = new TileIndex(0, 0, 0) };
            // The returned task is not awaited; the call exists only as a reference for AOT.
            mbTilesSource.GetTileAsync(tileInfo);
        }
        catch (SQLiteException)
        {
        }

        var list = new List<int> { 0, 1, 2 };
    }
}
