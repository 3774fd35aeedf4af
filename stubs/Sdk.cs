// Stand-in for the diagnostics host's SDK: the base class of diagnostic plug-ins with the helpers
// that a diagnostic runs on, the telemetry record, the result item, the datatype metadata, and the
// fingerprint diagnostic's id and arguments.
using Google.Protobuf;
using Torritix.TechHub.Common;
using Torritix.TechHub.Common.Utilities.BaseClasses;
using Torritix.TechHub.Diagnostics.Common;
using Torritix.TechHub.Diagnostics.Metadata;
using Torritix.TechHub.DiagnosticResults;
using Torritix.TechHub.Metadata;
using Torritix.TechHub.Sdk.Common.Utilities.Logging;
using UIEngine;
using static Torritix.TechHub.Sdk.Common.Utilities.Helpers.DeviceEnumeration;

namespace Torritix.TechHub.Common.Utilities.BaseClasses
{
    public abstract class BaseDiagnosticPlugin
    {
        private const string ItemIdPrefix = "Biometric_";
        protected readonly IDtpLog _log;

        protected BaseDiagnosticPlugin(string logId, Guid diagnosticId)
        {
            _log = new DtpLog(logId);
            DiagnosticId = diagnosticId;
        }

        public Guid DiagnosticId { get; }

        public abstract List<string> GetItemIds(Guid diagnosticId);
        public abstract List<CommodityDataCommonFormat> CollectData(CancellationToken cancellationToken);
        public abstract bool IsCommodityDiagnosticsSupported(int ProcessID);

        /// <summary>
        /// Looks up the device of each item among the devices of the setup class.
        /// </summary>
        protected List<(string deviceId, bool deviceFound, bool deviceErrorDetected)> GetDeviceStatus(
            Guid datatypeGuid, List<string> itemIds, IProgress<ProgressUpdate> progress, string testName, string testKey, int appProcessId, Guid classGuid)
        {
            _log.Debug($"{testName}: device status of {itemIds?.Count ?? 0} items of datatype {datatypeGuid} for process {appProcessId}");
            var devices = new List<DeviceInformation>();
            GetAllDevInfoForClassGuid(classGuid.ToString("B"), devices);
            return (itemIds ?? []).Select(itemId =>
            {
                var pnpDeviceId = GetPnpDeviceId(itemId);
                var device = devices.FirstOrDefault(d => string.Equals(d.DeviceId, pnpDeviceId, StringComparison.OrdinalIgnoreCase));
                var found = device is { IsPresent: true };
                return (itemId, found, found && device.ProblemCode != 0);
            }).ToList();
        }

        protected void SendNoDeviceProgressUpdate(IProgress<ProgressUpdate> progress, string testName, string testKey, string deviceId, int overallProgress) =>
            SendCompletedProgressUpdate(progress, testName, testKey, deviceId, overallProgress, ResultType.NoDevice);

        protected void SendDeviceDriverErrorProgressUpdate(IProgress<ProgressUpdate> progress, string testName, string testKey, int overallProgress, string deviceId) =>
            SendCompletedProgressUpdate(progress, testName, testKey, deviceId, overallProgress, ResultType.DriverError);

        private void SendCompletedProgressUpdate(IProgress<ProgressUpdate> progress, string testName, string testKey, string deviceId, int overallProgress, ResultType result)
        {
            progress?.Report(new ProgressUpdate
            {
                OverallProgress = overallProgress,
                Progress = 100,
                TestName = testName,
                TestKey = testKey,
                DeviceId = deviceId,
                Result = result,
                ResultKey = GetMappedResultKey(result),
                IsDiagnosticCompleted = true,
            });
        }

        protected string GetMappedResultKey(ResultType result) => $"idiag.result.{result}".ToLowerInvariant();

        /// <summary>
        /// Maps a status from the UI onto a result; an empty or unknown status is NotRun.
        /// </summary>
        protected ResultType GetMappedResultType(string status) =>
            Enum.GetValues<ResultType>().FirstOrDefault(r => string.Equals(r.ToString(), status, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// The first result that is not a pass, or a pass when all are; true only for a pass.
        /// </summary>
        protected (string, bool) EvaluateOverallResult(List<string> resultKeys)
        {
            var results = resultKeys.Select(key => Enum.GetValues<ResultType>().FirstOrDefault(r => GetMappedResultKey(r) == key)).ToList();
            var overall = results.Count == 0 ? ResultType.NotRun : results.FirstOrDefault(r => r != ResultType.Pass, ResultType.Pass);
            return (overall.ToString(), overall == ResultType.Pass);
        }

        /// <summary>
        /// The device instance id behind an item id.
        /// </summary>
        protected string GetPnpDeviceId(string itemId) =>
            itemId.StartsWith(ItemIdPrefix, StringComparison.Ordinal) ? itemId[ItemIdPrefix.Length..] : itemId;
    }
}

namespace Torritix.TechHub.Common.Utilities.Extensions
{
    public static class DiagnosticPluginExtensions
    {
        /// <summary>
        /// The item ids of the testable records that the plug-in collects.
        /// </summary>
        public static List<string> GetValidItemIds(this BaseDiagnosticPlugin plugin) =>
            plugin.CollectData(CancellationToken.None).Where(r => r.IsTestable).Select(r => r.ItemId).ToList();
    }
}

namespace Torritix.TechHub.Common
{
    /// <summary>
    /// One telemetry record: the datatype, the item, whether it can be tested, and its data as JSON.
    /// </summary>
    public record CommodityDataCommonFormat(Guid DatatypeId, string ItemId, bool IsTestable, string Data)
    {
        public static CommodityDataCommonFormat GetCommonType(DatatypeMetadata metadata, IMessage info, string itemId, bool isTestable) =>
            new(metadata.GetDatatypeGuid(), itemId, isTestable, JsonFormatter.Default.Format(info));
    }
}

namespace Torritix.TechHub.Common.Utilities
{
    /// <summary>
    /// One result of a diagnostic for one item.
    /// </summary>
    public record DiagnosticsDatatypeItem<T>(T Data, string ItemId, DateTimeOffset Time);
}

namespace Torritix.TechHub.Diagnostics.Metadata
{
    public record DatatypeMetadata(string Name, Guid DatatypeGuid);
}

namespace Torritix.TechHub.Metadata
{
    public static class DatatypeMetadataExtensions
    {
        public static Guid GetDatatypeGuid(this DatatypeMetadata metadata) => metadata.DatatypeGuid;
    }
}

namespace Torritix.TechHub.DiagnosticResults
{
    public sealed partial class FingerprintDiagnosticResult
    {
        private static readonly DatatypeMetadata ResultMetadata = new(nameof(FingerprintDiagnosticResult), new Guid("0b7c5e0e-3f5a-4c8e-9d57-2f8f1c1a6e41"));

        /// <summary>
        /// The metadata of the datatype, the same for every result.
        /// </summary>
        public DatatypeMetadata Metadata => ResultMetadata;
    }

    public static class FingerprintDiagnosticInfo
    {
        public static readonly Guid Guid = new("c2f0a1d4-6b8e-4f37-a9d2-5e1b7c3f9a60");
    }

    public class FingerprintDiagnosticArguments
    {
        public int AppProcessId { get; set; }
        public uiEngineServerInterfaces UiEngineInterfaceProxy { get; set; }

        /// <summary>
        /// The fingerprint diagnostic has one kind of test, the functional one.
        /// </summary>
        public FingerprintDiagnosticType GetDiagnosticType() => FingerprintDiagnosticType.Functional;
    }
}
