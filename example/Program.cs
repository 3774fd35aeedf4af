// Example host: does the diagnostics host's part for the fingerprint plug-in on the stand-in machine
// described by the JSON file named on the command line. The UI's questions are answered on standard input.
using System.Reflection;
using Torritix.Client.Framework.Classes;
using Torritix.Client.Framework.Common.Annotations;
using Torritix.Client.Framework.Interfaces;
using Torritix.TechHub.Common.Utilities;
using Torritix.TechHub.Common.Utilities.BaseClasses;
using Torritix.TechHub.Diagnostics.Common;
using Torritix.TechHub.DiagnosticResults;
using UIEngine;
using Utilities;

StandInMachine.Current = StandInMachine.Load(args[0]);

var pluginType = Assembly.Load("Torritix.TechHub.Plugins.Fingerprint").GetTypes()
    .Single(t => t.IsDefined(typeof(PluginAttribute)));
var attribute = pluginType.GetCustomAttribute<PluginAttribute>();
Console.WriteLine($"Plug-in: {attribute.Name}, version {attribute.Version}");

var plugin = (BaseDiagnosticPlugin)Activator.CreateInstance(pluginType, new ExampleAgent());
foreach (var record in plugin.CollectData(CancellationToken.None))
{
    Console.WriteLine($"Record: {record}");
}
var itemIds = plugin.GetItemIds(plugin.DiagnosticId);
Console.WriteLine($"Item ids: {string.Join(", ", itemIds)}");

var processId = Environment.ProcessId;
var supported = plugin.IsCommodityDiagnosticsSupported(processId);
Console.WriteLine($"Supported for process {processId}: {supported}");
if (!supported)
{
    return;
}

var diagnosticMethod = pluginType.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
    .Single(m => m.IsDefined(typeof(DiagnosticMethodAttribute)));
var arguments = new FingerprintDiagnosticArguments
{
    AppProcessId = processId,
    UiEngineInterfaceProxy = new uiEngineServerInterfaces(Console.In, Console.Out),
};
var results = await (Task<List<DiagnosticsDatatypeItem<FingerprintDiagnosticResult>>>)diagnosticMethod.Invoke(
    plugin, [itemIds, arguments, new ConsoleProgress(), CancellationToken.None]);
foreach (var result in results)
{
    Console.WriteLine($"Result: {result.ItemId} {result.Data}");
}

class ExampleAgent : IAgent
{
}

/// <summary>
/// Prints each update when it is reported, so they keep their order.
/// </summary>
class ConsoleProgress : IProgress<ProgressUpdate>
{
    public void Report(ProgressUpdate value) => Console.WriteLine($"Progress: {value}");
}
