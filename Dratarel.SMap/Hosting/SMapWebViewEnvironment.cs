using System;
using System.Linq;
using System.Reflection;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;

namespace Dratarel.SMap.Hosting;

/// <summary>
/// Shared CoreWebView2 environment. The first environment in a user-data
/// folder fixes its browser options, so every host on the same thread that
/// asks for the same location receives one creation task.
/// </summary>
internal static class SMapWebViewEnvironment
{
    internal static string DefaultUserDataFolder
    {
        get
        {
            // Characters other than letters, digits, '.', '-' and '_' become '_', so "My App!"
            // gives "My_App_"; a missing entry assembly falls back to "app".
            var name = new string((Assembly.GetEntryAssembly()?.GetName().Name ?? "app")
                .Select(c => char.IsLetterOrDigit(c) || c is '.' or '-' or '_' ? c : '_').ToArray());

            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData,
                Environment.SpecialFolderOption.DoNotVerify), "Dratarel", "SMap", "WebView2",
                name.Length == 0 ? "app" : name);
        }
    }

    /// <summary>
    /// Keyed by folder and managed thread id, so two threads asking for the same folder each get
    /// their own creation task.
    /// </summary>
    private static readonly Dictionary<(string Folder, int Thread), Task<CoreWebView2Environment>> Environments = new();

    internal static Task<CoreWebView2Environment> GetAsync(string userDataFolder)
    {
        var folder = string.IsNullOrEmpty(userDataFolder) ? DefaultUserDataFolder : userDataFolder;
        var key = (folder, Environment.CurrentManagedThreadId);
        lock (Environments)
        {
            // A faulted or canceled task is replaced so a later call retries creation; a running
            // or completed task is shared as is.
            if (!Environments.TryGetValue(key, out var task) || task.IsFaulted || task.IsCanceled)
                Environments[key] = task = CoreWebView2Environment.CreateAsync(userDataFolder: folder);
            return task;
        }
    }
}
