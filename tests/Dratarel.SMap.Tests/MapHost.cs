using Dratarel.SMap.Hosting;
using Microsoft.Web.WebView2.Core;

namespace Dratarel.SMap.Tests;

/// <summary>A map host started on the WebView2 stand-in, as the controls start it.</summary>
internal static class MapHost
{
    internal static async Task<(SMapWebViewHost Host, CoreWebView2 Page)> StartAsync(SMapOptions? options = null, bool ready = true)
    {
        var folder = Directory.CreateTempSubdirectory("smap-").FullName;
        var environment = await SMapWebViewEnvironment.GetAsync(folder);
        var page = (await environment.CreateCoreWebView2ControllerAsync(IntPtr.Zero)).CoreWebView2;
        options ??= new SMapOptions { BaseUrl = new Uri("http://127.0.0.1:9"), Token = "t", Nearest = false };
        options.OfflineDirectory ??= Path.Combine(folder, "offline");
        var host = new SMapWebViewHost { Options = options };
        page.AutoReady = ready;
        await host.StartAsync(page);
        if (ready) await host.ReadyTask.WaitAsync(TimeSpan.FromSeconds(10));
        return (host, page);
    }

    /// <summary>Waits up to five seconds for what the host does after an await of its own.</summary>
    internal static async Task WaitFor(Func<bool> done)
    {
        for (var i = 0; i < 100 && !done(); i++) await Task.Delay(50);
        Assert.True(done());
    }
}
