/*
 * Checks VersioningModule end to end. Each case starts a fresh GameServer on a loopback port and a
 * connected module with its loaders set, drives loads and pushes, and waits on callbacks through
 * TaskCompletionSource with a ten-second limit. GameServer counts every line it receives, so
 * Requests tells how many GetVersion calls reached it. The census and template caches are
 * singletons that outlive a case, so Start clears them first. Templates are read from the Cdn
 * folder either directly or through a small HTTP server that can hold one path to catch a load
 * midway.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using com.garrarel.snowstorm.core.module.versioning;
using com.garrarel.snowstorm.rpc;
using com.garrarel.snowstorm.rpc.request;
using com.garrarel.snowstorm.template;
using com.garrarel.snowstorm.template.loaders;
using com.garrarel.snowstorm.versioning.census;
using com.garrarel.snowstorm.versioning.loaders;
using allalor.common.patterns;
using Xunit;

// The module is joined as the example joins it, against the game-server stand-in on a free loopback port.
// One class, so the cases that share the singleton caches run one after another.
public class VersioningModuleTests
{
    /// <summary>
    /// Four folders up from the test binaries, so this path depends on the depth of the build
    /// output.
    /// </summary>
    private static readonly string Cdn = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../stubs/cdn"));
    private static Dictionary<string, CensusItem> Census { get { return Singleton<CensusCache>.Instance.Cache; } }
    private static Dictionary<string, Template> Templates { get { return Singleton<TemplateManager>.Instance.TemplateCache.Cache; } }
    private GameServer _server;
    private RPCConnection _connection;

    private VersioningModule Start(string cdnPath, int? version)
    {
        Census.Clear();
        Templates.Clear();
        // Port 0 lets the system pick a free port, which Port reads back.
        _server = new GameServer(0, cdnPath, version);
        _connection = new RPCConnection("127.0.0.1", _server.Port);
        VersioningModule module = new VersioningModule();
        _connection.Register(module);
        module.SetLoaders(new TemplateLoader(), new JSONLoader());
        return module;
    }

    private static T Wait<T>(TaskCompletionSource<T> done)
    {
        Assert.True(done.Task.Wait(10000), "timed out");
        return done.Task.Result;
    }

    private static bool Load(VersioningModule module, List<string> loaded)
    {
        TaskCompletionSource<bool> done = new TaskCompletionSource<bool>();
        module.RequestVersionAndLoadCensusAndTemplates(s => done.TrySetResult(s), (item, template) => loaded.Add(item.Id));
        return Wait(done);
    }

    // Serves the stand-in CDN over http on a free loopback port; the request for heldPath sets arrived
    // and waits for release.
    private static string ServeOverHttp(string heldPath, ManualResetEventSlim arrived, ManualResetEventSlim release)
    {
        // Binding port 0 finds a free port, which is then released so HttpListener can take it.
        TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        string url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
        probe.Stop();
        HttpListener http = new HttpListener();
        http.Prefixes.Add(url);
        http.Start();
        // Requests are served one at a time, so while heldPath waits no other file is served
        // either.
        Task.Run(() =>
        {
            while (true)
            {
                HttpListenerContext context = http.GetContext();
                string path = context.Request.Url.AbsolutePath.TrimStart('/');
                if (path == heldPath)
                {
                    arrived.Set();
                    release.Wait();
                }
                byte[] body = File.ReadAllBytes(Path.Combine(Cdn, path));
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        });
        return url;
    }

    [Fact]
    public void LoadersMustBeSetBeforeLoading()
    {
        VersioningModule module = new VersioningModule();
        Assert.False(module.AreLoadersSet);
        // The module has no connection here, so the assertion expects the missing loaders to be
        // reported before any call to the server.
        Assert.Throws<InvalidOperationException>(() => module.RequestVersionAndLoadCensusAndTemplates(s => { }));
        Assert.Throws<ArgumentNullException>(() => module.SetLoaders(null, new JSONLoader()));
        Assert.Throws<ArgumentNullException>(() => module.SetLoaders(new TemplateLoader(), null));
        module.SetLoaders(new TemplateLoader(), new JSONLoader());
        Assert.True(module.AreLoadersSet);
    }

    [Fact]
    public void InitialLoadAsksOnceForAllQueuedCallersAndLoadsEveryTemplate()
    {
        // A null heldPath matches no request, so every file is served at once; the http base path
        // makes JSONLoader use HttpClient.
        string cdn = ServeOverHttp(null, null, null);
        VersioningModule module = Start(cdn, 1);
        TaskCompletionSource<bool> first = new TaskCompletionSource<bool>(), second = new TaskCompletionSource<bool>();
        List<string> loaded = new List<string>();
        module.RequestVersionAndLoadCensusAndTemplates(s => first.TrySetResult(s), (item, template) => loaded.Add(item.Id + " " + template.Data["name"]));
        module.RequestVersionAndLoadCensusAndTemplates(s => second.TrySetResult(s));
        Assert.True(Wait(first));
        Assert.True(Wait(second));
        // Both callers queued before the reply were served by one GetVersion.
        Assert.Equal(1, _server.Requests);
        // Templates arrive in census order, since CensusItemLoader walks the items one after
        // another.
        Assert.Equal(new[] { "sword Sword", "shield Shield" }, loaded);
        Assert.Equal(1, module.CurrentVersion);
        Assert.Equal(1, module.CurrentLoadedVersion);
        Assert.Equal(cdn, module.CdnPath);

        loaded.Clear();
        // A second load at the same version sends one more GetVersion but reloads no template.
        Assert.True(Load(module, loaded));
        Assert.Empty(loaded);
        Assert.Equal(2, _server.Requests);
    }

    [Fact]
    public void VersionErrorFailsEveryQueuedCallerAndEmptiesTheQueue()
    {
        VersioningModule module = Start(Cdn, null);
        TaskCompletionSource<bool> first = new TaskCompletionSource<bool>(), second = new TaskCompletionSource<bool>(), retried = new TaskCompletionSource<bool>();
        module.RequestVersionAndLoadCensusAndTemplates(s =>
        {
            first.TrySetResult(s);
            // A request made from inside the failing callback must start a fresh GetVersion and
            // fail on its own, giving two requests in all.
            module.RequestVersionAndLoadCensusAndTemplates(r => retried.TrySetResult(r));
        });
        module.RequestVersionAndLoadCensusAndTemplates(s => second.TrySetResult(s));
        Assert.False(Wait(first));
        Assert.False(Wait(second));
        Assert.False(Wait(retried));
        Assert.Equal(2, _server.Requests);
    }

    [Fact]
    public void HotReloadLoadsNewAndUpdatedTemplatesAndHoldsCallsBackMeanwhile()
    {
        VersioningModule module = Start(Cdn, 1);
        Assert.True(Load(module, new List<string>()));
        List<string> events = new List<string>();
        int requestsBeforeUnlock = -1;
        TaskCompletionSource<bool> reloaded = new TaskCompletionSource<bool>();
        module.OnHotReloadingIncoming += () => events.Add("incoming");
        module.OnNewVersionPushed += version =>
        {
            events.Add("pushed " + version);
            // This goes through RPCLock.Send; the assertions below expect it to be held until the
            // reload completes.
            _connection.RPC(RequestInfo.OnlineOnly("GetVersion"));
        };
        module.OnNewOrUpdatedCensusItemsReady += items =>
        {
            foreach (CensusItem item in items)
                events.Add(item.Id + " V" + item.Version);
        };
        module.OnNewVersionReloadComplete += success =>
        {
            // The pause gives a request that was not held time to reach the server before Requests
            // is read.
            Thread.Sleep(200);
            requestsBeforeUnlock = _server.Requests;
            reloaded.TrySetResult(success);
        };

        _server.Push(2);
        Assert.True(Wait(reloaded));
        Assert.Equal(new[] { "incoming", "pushed 2", "sword V2", "shield V2", "potion V2" }, events);
        Assert.Equal(7, (int)Templates["sword"].Data["damage"]);
        Assert.True(Templates.ContainsKey("potion"));
        // Shield is reported as updated yet leaves the cache, which TemplateLoader does only for
        // an archived item.
        Assert.False(Templates.ContainsKey("shield"));
        Assert.Equal(1, requestsBeforeUnlock);
        // The held GetVersion reaches the server only after the reload-complete handler returns.
        Assert.True(SpinWait.SpinUntil(() => _server.Requests == 2, 10000));
    }

    [Fact]
    public void VersionGotWhileServerReloadsLoadsOnlyOnPush()
    {
        VersioningModule module = Start(Cdn, 1);
        // Locked makes GameServer answer with cacheLockState 0 instead of 2.
        _server.Locked = true;
        TaskCompletionSource<bool> done = new TaskCompletionSource<bool>();
        module.RequestVersionAndLoadCensusAndTemplates(s => done.TrySetResult(s));
        // The version is taken but no load starts, so the callback waits for the push.
        Assert.False(done.Task.Wait(500));
        Assert.Equal(1, module.CurrentVersion);
        Assert.Empty(Templates);

        _server.Push(2);
        Assert.True(Wait(done));
        Assert.Equal(2, module.CurrentLoadedVersion);
        Assert.True(SpinWait.SpinUntil(() => !_connection.RPCLock.IsLocked, 10000));
    }

    [Fact]
    public void CancelStopsTheLoadAndTheNextRequestLoadsTheRestAgain()
    {
        ManualResetEventSlim arrived = new ManualResetEventSlim(), release = new ManualResetEventSlim();
        VersioningModule module = Start(ServeOverHttp("templates/V1/shield.json", arrived, release), 1);
        TaskCompletionSource<bool> cancelled = new TaskCompletionSource<bool>();
        module.RequestVersionAndLoadCensusAndTemplates(s => cancelled.TrySetResult(s));
        Assert.True(arrived.Wait(10000));
        Assert.True(SpinWait.SpinUntil(() => module.CurrentLoadingState != null, 10000));

        module.CancelCurrentTemplateLoading();
        Assert.Null(module.CurrentVersion);
        Assert.Null(module.CurrentLoadedVersion);
        // The assertion expects the census cache to keep only sword, the item whose template
        // finished before the hold.
        Assert.Equal(new[] { "sword" }, Census.Keys);
        release.Set();
        // Shield still lands in the cache after release, since the loader checks Cancelled only
        // before each next item and TemplateLoader stores the template before returning.
        Assert.True(SpinWait.SpinUntil(() => Templates.ContainsKey("shield"), 10000));

        List<string> loaded = new List<string>();
        Assert.True(Load(module, loaded));
        // Only shield is loaded again, and the cancelled caller is never called back.
        Assert.Equal(new[] { "shield" }, loaded);
        Assert.False(cancelled.Task.IsCompleted);

        module.CancelCurrentTemplateLoading();
        _server.Push(2);
        // A push after a cancel, with nothing loading, must still load version 2 and release the
        // RPC lock.
        Assert.True(SpinWait.SpinUntil(() => Templates.ContainsKey("potion") && !_connection.RPCLock.IsLocked, 10000));
    }

    [Fact]
    public void UnreadableCensusOrTemplateEndsTheLoadWithFalse()
    {
        string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        Directory.CreateDirectory(Path.Combine(folder, "versioning/V1"));
        Directory.CreateDirectory(Path.Combine(folder, "templates/V1"));
        // A truncated census makes JToken.Parse throw, so CensusLoadingUtils logs it, leaves the
        // census cache empty and calls back false.
        File.WriteAllText(Path.Combine(folder, "versioning/V1/census.json"), "[{");
        VersioningModule module = Start(folder, 1);
        TaskCompletionSource<bool> first = new TaskCompletionSource<bool>(), retried = new TaskCompletionSource<bool>();
        module.RequestVersionAndLoadCensusAndTemplates(s =>
        {
            first.TrySetResult(s);
            module.RequestVersionAndLoadCensusAndTemplates(r => retried.TrySetResult(r));
        });
        Assert.False(Wait(first));
        Assert.False(Wait(retried));
        Assert.Equal(2, _server.Requests);
        Assert.Empty(Census);

        File.Copy(Path.Combine(Cdn, "versioning/V1/census.json"), Path.Combine(folder, "versioning/V1/census.json"), true);
        File.Copy(Path.Combine(Cdn, "templates/V1/sword.json"), Path.Combine(folder, "templates/V1/sword.json"));
        // A new server and connection at version 1, with a valid census but only the sword
        // template.
        module = Start(folder, 1);
        List<string> loaded = new List<string>();
        // Shield has no file, so CensusItemLoader sets Success false; sword is still loaded, yet
        // no version counts as loaded.
        Assert.False(Load(module, loaded));
        Assert.Equal(new[] { "sword" }, loaded);
        Assert.Null(module.CurrentLoadedVersion);
        Directory.Delete(folder, true);
    }
}
