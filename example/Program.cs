/*
 * Runs a console client for the game server. It opens an RPCConnection to the host and port given
 * as arguments, registers a VersioningModule on it, gives the module its template and JSON
 * loaders, and prints each module event. It then reads commands from standard input until that
 * input ends. The load command asks the module for the version and a load, printing each template
 * as it arrives; cancel stops the current template loading. PrintState shows the module's versions
 * and CDN path next to every template in the shared TemplateManager singleton.
 */
using System;
using System.Linq;
using com.garrarel.snowstorm.core.module.versioning;
using com.garrarel.snowstorm.rpc;
using com.garrarel.snowstorm.template;
using com.garrarel.snowstorm.template.loaders;
using com.garrarel.snowstorm.versioning.loaders;
using allalor.common.patterns;

// <host> <port>: connects to the game server, then reads the commands load and cancel.
public static class Program
{
    private static VersioningModule Module;

    public static void Main(string[] args)
    {
        // A missing argument throws IndexOutOfRangeException and a non-numeric port throws
        // FormatException; the constructor connects at once and starts its reader thread.
        RPCConnection connection = new RPCConnection(args[0], int.Parse(args[1]));
        Module = new VersioningModule();
        connection.Register(Module);
        Module.SetLoaders(new TemplateLoader(), new JSONLoader());

        Module.OnHotReloadingIncoming += () => Console.WriteLine("event: hot reload incoming");
        Module.OnNewVersionPushed += version => Console.WriteLine("event: new version pushed {0}", version);
        Module.OnNewOrUpdatedCensusItemsReady += items =>
        {
            foreach (var item in items)
                Console.WriteLine("event: new or updated {0} V{1}{2}", item.Id, item.Version, item.Archived ? " archived" : "");
        };
        Module.OnNewVersionReloadComplete += success => PrintState("event: reload complete " + success);

        string line;
        while ((line = Console.ReadLine()) != null)
        {
            if (line == "load")
            {
                Module.RequestVersionAndLoadCensusAndTemplates(success => PrintState("load complete " + success),
                    (item, template) => Console.WriteLine("template {0} V{1}: {2}", item.Id, item.Version, template.Data.ToString(Newtonsoft.Json.Formatting.None)));
            }
            else if (line == "cancel")
            {
                Module.CancelCurrentTemplateLoading();
                PrintState("cancelled");
            }
            else
            {
                Console.WriteLine("commands: load, cancel");
            }
        }
    }

    private static void PrintState(string what)
    {
        Console.WriteLine("{0}: CurrentVersion={1} CurrentLoadedVersion={2} CdnPath={3} templates=[{4}]", what,
            Module.CurrentVersion, Module.CurrentLoadedVersion, Module.CdnPath,
            string.Join(", ", Singleton<TemplateManager>.Instance.TemplateCache.Cache.Values.Select(t => t.Id + " " + t.Data.ToString(Newtonsoft.Json.Formatting.None))));
    }
}
