/*
 * Keeps one shared WebView2 environment with a fixed user-data folder and tracks created WebView2
 * controls so they can be disposed before an update is applied. Views register through Register
 * and are disposed in one pass by TryDisposeRegistered. The environment is created lazily under a
 * one-slot semaphore so concurrent callers get the same instance.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace BrameLor.Wpf.Helpers;

/// <summary>
/// Освобождает зарегистрированные WebView2 (например, перед применением обновления на выходе).
/// </summary>
public static class WebView2HostCleanup
{
    /// <summary>
    /// Weak references keep registration from extending a view's lifetime. Collected entries stay
    /// in the bag until TryDisposeRegistered drains it.
    /// </summary>
    private static readonly ConcurrentBag<System.WeakReference<WebView2>> RegisteredViews = new();
    private static readonly SemaphoreSlim EnvironmentLock = new(1, 1);
    /// <summary>
    /// Set once on success and never cleared.
    /// </summary>
    private static CoreWebView2Environment? _sharedEnvironment;

    public static void Register(WebView2? view)
    {
        if (view is null)
        {
            return;
        }

        // Registering the same view twice adds two entries, so it will be disposed twice.
        RegisteredViews.Add(new WeakReference<WebView2>(view));
    }

    /// <summary>
    /// Общее WebView2-окружение с user data в %LOCALAPPDATA%\BrameLor\WebView2.
    /// Явный путь не зависит от папки exe и рабочего каталога процесса.
    /// </summary>
    public static async Task<CoreWebView2Environment> GetSharedEnvironmentAsync()
    {
        // This lock-free fast path is safe to repeat because the field is checked again under the
        // lock.
        if (_sharedEnvironment is not null)
        {
            return _sharedEnvironment;
        }

        // ConfigureAwait(true) resumes on the captured context, so creation continues on the
        // calling UI thread.
        await EnvironmentLock.WaitAsync().ConfigureAwait(true);
        try
        {
            if (_sharedEnvironment is not null)
            {
                return _sharedEnvironment;
            }

            var userData = VelopackSafePaths.GetWebView2UserDataFolder();
            Directory.CreateDirectory(userData);
            // If CreateAsync throws, the field stays null and the next call retries. The finally
            // block still releases the semaphore.
            _sharedEnvironment = await CoreWebView2Environment.CreateAsync(userDataFolder: userData)
                .ConfigureAwait(true);
            return _sharedEnvironment;
        }
        finally
        {
            EnvironmentLock.Release();
        }
    }

    public static void TryDisposeRegistered()
    {
        // TryTake empties the bag. Views that were already collected are skipped, and a failed
        // Dispose does not stop the rest.
        while (RegisteredViews.TryTake(out var weak))
        {
            try
            {
                if (weak.TryGetTarget(out var view))
                {
                    view.Dispose();
                }
            }
            catch (Exception)
            {
                // Best-effort cleanup перед apply; процесс всё равно завершается.
            }
        }
    }
}
