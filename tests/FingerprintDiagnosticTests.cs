using System.Reflection;
using FingerprintDiagnosticWrapper;
using Torritix.Client.Framework.Common.Annotations;
using Torritix.TechHub.Common.Utilities;
using Torritix.TechHub.Common.Utilities.Helpers;
using Torritix.TechHub.Diagnostics.Common;
using Torritix.TechHub.DiagnosticResults;
using Torritix.TechHub.TelemetryData;
using UIEngine;
using Utilities;
using Xunit;
using static PInvoke.WinBio;
using static Torritix.TechHub.Sdk.Common.Utilities.Helpers.DeviceEnumeration;

namespace Torritix.TechHub.Plugins.Tests
{
    /// <summary>
    /// The plug-in's jobs as the host calls them, on a stand-in machine. The tests share
    /// StandInMachine.Current, so they stay in this one class, which xunit runs in sequence.
    /// </summary>
    public class FingerprintDiagnosticTests
    {
        /// <summary>
        /// The biometric setup class GUID in the "B" format, which GetDeviceStatus passes to the
        /// enumeration; the class comparison there ignores case.
        /// </summary>
        private const string BiometricClass = "{53d29ef7-377c-4d14-864b-eb3a85769359}";
        private const string Reader = @"USB\VID_1234&PID_0001\5&2A1B&0&1";
        private const string FaultyReader = @"USB\VID_1234&PID_0002\6&1C2D&0&3";
        private const string FaceCamera = @"USB\VID_5678&PID_0A10&MI_02\7&3E4F&0&2";

        /// <summary>
        /// By default the device is present, working, of the biometric class and served by
        /// fpsensor, the one service with a system driver. A null hardwareId leaves HardwareIds
        /// null.
        /// </summary>
        private static DeviceInformation Device(string deviceId, string hardwareId, string service = "fpsensor", string classGuid = BiometricClass, int problemCode = 0) => new()
        {
            DeviceId = deviceId,
            HardwareIds = hardwareId == null ? null : [hardwareId],
            ClassGuid = classGuid,
            PnPClass = "Biometric",
            IsPresent = true,
            Service = service,
            ProblemCode = problemCode,
        };

        private static FingerprintDiagnostic Plugin(params DeviceInformation[] devices)
        {
            // Unit 7 stores the reader's id in lower case, yet its record is expected to carry
            // unit 7, so the unit lookup must ignore case. The face camera is enrolled as a
            // fingerprint unit (9).
            StandInMachine.Current = new StandInMachine
            {
                Devices = [.. devices],
                BiometricUnits =
                [
                    new() { UnitId = 7, BiometricFactor = WinBioBiometricType.Fingerprint, DeviceInstanceId = Reader.ToLowerInvariant(), SensorSubType = WinBioSensorSubType.Secondary },
                    new() { UnitId = 8, BiometricFactor = WinBioBiometricType.Fingerprint, DeviceInstanceId = FaultyReader },
                    new() { UnitId = 9, BiometricFactor = WinBioBiometricType.Fingerprint, DeviceInstanceId = FaceCamera },
                ],
                SystemDrivers = { ["fpsensor"] = "Fingerprint Sensor Driver" },
            };
            // The tests pass no agent.
            return new FingerprintDiagnostic(null);
        }

        /// <summary>
        /// Four devices: the reader, the face camera with no service, a root device without
        /// hardware ids, and a device of another setup class that must not be reported.
        /// </summary>
        private static FingerprintDiagnostic PluginOnMixedMachine() => Plugin(
            Device(Reader, @"USB\VID_1234&PID_0001"),
            Device(FaceCamera, @"USB\VID_5678&PID_0A10&MI_02&FACE", service: ""),
            Device(@"ROOT\BIOMETRIC\0000", null),
            Device(@"USB\VID_5678&PID_0A10&MI_00\7&3E4F&0&0", @"USB\VID_5678&PID_0A10&MI_00", classGuid: "{ca3e7ab9-b4c3-4ae6-8251-579ef933890f}"));

        [Fact]
        public void CollectData_ReportsEachReadableBiometricDevice()
        {
            var log = new StringWriter();
            // DtpLog writes to standard error, so the log is captured here, before the plug-in is
            // built, and searched below.
            Console.SetError(log);
            var plugin = PluginOnMixedMachine();

            var records = plugin.CollectData(CancellationToken.None);

            // Records keep device order, and each item id is the device id behind the "Biometric_"
            // prefix that GetPnpDeviceId strips.
            Assert.Equal(["Biometric_" + Reader, "Biometric_" + FaceCamera], records.Select(r => r.ItemId));
            Assert.All(records, r => Assert.Equal(new FingerprintDiagnosticResult().Metadata.DatatypeGuid, r.DatatypeId));
            // Data is protobuf JSON written by JsonFormatter.Default, so it parses back with the
            // message's parser.
            var reader = BiometricDeviceInfo.Parser.ParseJson(records[0].Data);
            Assert.True(records[0].IsTestable);
            Assert.Equal((Reader, @"USB\VID_1234&PID_0001", "Fingerprint Sensor Driver", 7u, BiometricSensorSubType.Secondary, "Fingerprint"),
                         (reader.DeviceInstanceId, reader.HardwareId, reader.DriverName, reader.WinBioUnitID, reader.BiometricSensorType, reader.Description));
            Assert.Equal(["Biometric", "FingerprintReader"], reader.Capability);
            var face = BiometricDeviceInfo.Parser.ParseJson(records[1].Data);
            Assert.False(records[1].IsTestable);
            // The face camera's empty service has no entry in SystemDrivers, so its driver name is
            // null.
            Assert.Null(face.DriverName);
            Assert.Equal(["Biometric", "FingerprintReader", "Face recognition"], face.Capability);
            // The root device without hardware ids is logged with its id and skipped, and the call
            // still returns.
            Assert.Contains("Failure executing the Biometric Telemetry Data Collection.", log.ToString());
            Assert.Contains(@"ROOT\BIOMETRIC\0000", log.ToString());

            // A token that is already cancelled yields an empty list.
            Assert.Empty(plugin.CollectData(new CancellationToken(true)));
        }

        [Fact]
        public void GetItemIds_ReturnsTheTestableItemsOnly()
        {
            var plugin = PluginOnMixedMachine();

            Assert.Equal(["Biometric_" + Reader], plugin.GetItemIds(FingerprintDiagnosticInfo.Guid));
        }

        [Fact]
        public void IsCommodityDiagnosticsSupported_RefusesARemoteSession()
        {
            var plugin = Plugin();

            // RemoteSession is changed on the shared machine after the plug-in is built, so the
            // check has to read it on each call.
            Assert.True(plugin.IsCommodityDiagnosticsSupported(Environment.ProcessId));
            StandInMachine.Current.RemoteSession = true;
            Assert.False(plugin.IsCommodityDiagnosticsSupported(Environment.ProcessId));
        }

        private static async Task<List<DiagnosticsDatatypeItem<FingerprintDiagnosticResult>>> RunDiagnostic(
            FingerprintDiagnostic plugin, List<string> itemIds, uiEngineServerInterfaces ui, IProgress<ProgressUpdate> progress, CancellationToken cancellationToken)
        {
            // Single throws unless exactly one method carries the attribute.
            var method = typeof(FingerprintDiagnostic).GetMethods(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)
                .Single(m => m.IsDefined(typeof(DiagnosticMethodAttribute)));
            var arguments = new FingerprintDiagnosticArguments { AppProcessId = Environment.ProcessId, UiEngineInterfaceProxy = ui };
            return await (Task<List<DiagnosticsDatatypeItem<FingerprintDiagnosticResult>>>)method.Invoke(plugin, [itemIds, arguments, progress, cancellationToken]);
        }

        /// <summary>
        /// Report adds at once on the calling thread, so updates keep their order;
        /// Progress&lt;T&gt; would post them to a context instead.
        /// </summary>
        private class ProgressList : List<ProgressUpdate>, IProgress<ProgressUpdate>
        {
            public void Report(ProgressUpdate value) => Add(value);
        }

        [Fact]
        public async Task RunFingerprintDiag_TestsEachWorkingDeviceAndReportsTheOthers()
        {
            // A nonzero problem code marks the second reader as having a driver error.
            var plugin = Plugin(Device(Reader, "USB"), Device(FaultyReader, "USB", problemCode: 10));
            var screen = new StringWriter();
            var progress = new ProgressList();

            // The three items are a working device, one that is not on the machine and a faulty
            // one. The first answer is an empty line, no status yet, so the run must read again
            // until it gets "Pass".
            var results = await RunDiagnostic(plugin, ["Biometric_" + Reader, @"Biometric_USB\UNKNOWN", "Biometric_" + FaultyReader],
                                              new uiEngineServerInterfaces(new StringReader("\nPass\n"), screen), progress, CancellationToken.None);

            // Only the working device yields a result item.
            var result = Assert.Single(results);
            Assert.Equal("Biometric_" + Reader, result.ItemId);
            Assert.Equal((true, "Pass"), (result.Data.OverallResult.Result, result.Data.OverallResult.ResultString));
            Assert.Contains($"FingerprintIDM: test the fingerprint reader {Reader},", screen.ToString());
            // The first update announces the test before any device completes.
            Assert.Equal(("D1801", "Fingerprint_D1801", ResultType.NotRun), (progress[0].StatusCode, progress[0].REKey, progress[0].Result));
            // Completions follow item order, and the overall values match 100*k/3 rounded down for
            // k = 1, 2, 3: 33, 66, 100.
            Assert.Equal([(33, ResultType.Pass), (66, ResultType.NoDevice), (100, ResultType.DriverError)],
                         progress.Skip(1).Select(p => (p.OverallProgress, p.Result)));
            Assert.All(progress.Skip(1), p => Assert.True(p.IsDiagnosticCompleted && p.Progress == 100));
        }

        /// <summary>
        /// Answers the UI's question and cancels the run while the test waits on it.
        /// </summary>
        private class CancellingUser(CancellationTokenSource cancellation, string answer) : TextReader
        {
            public override string ReadLine()
            {
                // The token is cancelled before the answer returns, so the plug-in sees the status
                // while cancellation is already requested.
                cancellation.Cancel();
                return answer;
            }
        }

        [Fact]
        public async Task RunFingerprintDiag_FailStatusFailsAndCancellingSetsTheWrapperCancelFlag()
        {
            var plugin = Plugin(Device(Reader, "USB"));
            using var cancellation = new CancellationTokenSource();
            var progress = new ProgressList();

            var results = await RunDiagnostic(plugin, ["Biometric_" + Reader],
                                              new uiEngineServerInterfaces(new CancellingUser(cancellation, "Fail"), TextWriter.Null), progress, cancellation.Token);

            Assert.Equal((false, "Fail"), (results[0].Data.OverallResult.Result, results[0].Data.OverallResult.ResultString));
            Assert.Equal(ResultType.Fail, progress[^1].Result);
            // The cancel reaches the native wrapper through the helper's SetCancelFlag.
            Assert.True(((BaseDiagWrapperHelper<FingerprintDiagWrapper>)plugin.FingerprintWrapper).Wrapper.CancelFlag);
        }

        [Fact]
        public async Task RunFingerprintDiag_WithoutUiTheResultIsNotRun()
        {
            var plugin = Plugin(Device(Reader, "USB"));
            var progress = new ProgressList();

            // With no UI proxy there is nobody to ask, so the item is expected to end as NotRun
            // rather than fail.
            var results = await RunDiagnostic(plugin, ["Biometric_" + Reader], null, progress, CancellationToken.None);

            Assert.Equal((false, "NotRun"), (results[0].Data.OverallResult.Result, results[0].Data.OverallResult.ResultString));
            // The key is the result name, lower-cased, after "idiag.result.".
            Assert.Equal((100, ResultType.NotRun, "idiag.result.notrun"), (progress[^1].OverallProgress, progress[^1].Result, progress[^1].ResultKey));
        }
    }
}
