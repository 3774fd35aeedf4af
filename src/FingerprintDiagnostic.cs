/*
 * Hosts the fingerprint diagnostic as a plugin. It supplies telemetry through a
 * BiometricSensorRetriever, refuses to run in remote sessions, and runs a UI-driven functional
 * test for each requested biometric device. RunFingerprintDiagAsync resolves device status, stores
 * the UI engine proxy from the arguments in a field, then calls RunTestAsync for each usable
 * device in turn, so the proxy is set before any test runs. RunTestAsync sends a start and a
 * completion progress update, waits for the UI engine to return a non-empty status, and maps that
 * status into a FingerprintDiagnosticResult. Cancellation reaches the lazily created wrapper
 * helper as a cancel flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Torritix.Client.Framework.Classes;
using Torritix.Client.Framework.Common.Annotations;
using Torritix.Client.Framework.Interfaces;
using Torritix.Common.DiagWrapper.Helper;
using Torritix.TechHub.Common;
using Torritix.TechHub.Common.Utilities;
using Torritix.TechHub.Common.Utilities.BaseClasses;
using Torritix.TechHub.Common.Utilities.Extensions;
using Torritix.TechHub.Common.Utilities.Helpers;
using Torritix.TechHub.Common.Utilities.WindowsPlatform;
using Torritix.TechHub.Diagnostics.Common;
using Torritix.TechHub.DiagnosticResults;
using Torritix.TechHub.Metadata;
using Google.Protobuf.WellKnownTypes;
using UIEngine;
using Utilities;

namespace Torritix.TechHub.Plugins
{
    /// <summary>
    /// Fingerprint diagnostic plugin
    /// </summary>
    [PluginAttribute(id:Id, name:Name, Version = Version, Description = Description)]
    public class FingerprintDiagnostic : BaseDiagnosticPlugin
    {
        private const string Id = "{7830012c-2899-4899-9469-d454d7ab0eef}";
        private const string Name = "Fingerprint Diagnostics Plugin";
        private const string LogId = "FinDiag";
        private const string Version = "1.0.0.0";
        private const string Description = "Run the fingerprint diagnostic test";
        /// <summary>
        /// Logged when a single device test throws inside RunTestAsync.
        /// </summary>
        internal const string ErrorMessage = "Failure during the Fingerprint diagnostic";

        private IDiagWrapperHelper _fingerprintWrapper;
        /// <summary>
        /// Set by RunFingerprintDiagAsync from the arguments and read by RunTestAsync. When it is
        /// null, no UI test runs and the status stays empty.
        /// </summary>
        private uiEngineServerInterfaces UiEngineInterfaceProxy;
        private IBiometricSensorRetriever _retriever;
        /// <summary>
        /// Shared with BiometricSensorRetriever, which logs it on every collection failure.
        /// </summary>
        internal const string CollectErrorMessage = "Failure executing the Biometric Telemetry Data Collection.";
        /// <summary>
        /// Passed to InvokeUI to name the UI test that the engine opens.
        /// </summary>
        internal const string IdmName = "FingerprintIDM";


        /// <summary>
        /// Wrapper helper for Fingerprint diagnostic
        /// </summary>
        public IDiagWrapperHelper FingerprintWrapper => LazyInitializer.EnsureInitialized(ref _fingerprintWrapper, () => new FingerprintDiagWrapperHelper());


        /// <summary>
        /// Constructor for Fingerprint Diagnostic Plugin
        /// </summary>
        /// <param name="agent">Plugin host</param>
        public FingerprintDiagnostic(IAgent agent) : base(LogId, FingerprintDiagnosticInfo.Guid)
        {
            // The retriever shares this plugin's log, so collection errors appear under the
            // plugin's log ID.
            _retriever = new BiometricSensorRetriever(_log);
            _log.Verbose("Constructed FingerprintDiagnostic");
        }


        /// <summary>
        /// Returns GetValidItemIds regardless of which diagnosticId is asked for.
        /// </summary>
        public override List<string> GetItemIds(Guid diagnosticId)
        {
            return this.GetValidItemIds();
        }

        /// <summary>
        /// Telemetry collection is fully delegated, so this never throws; failures arrive as an
        /// empty list.
        /// </summary>
        public override List<CommodityDataCommonFormat> CollectData(CancellationToken cancellationToken)
        {
            return _retriever.CollectData(cancellationToken);
        }

        public override bool IsCommodityDiagnosticsSupported(int ProcessID)
        {
            // The session check uses the caller's process ID, so a remote caller is refused even
            // when the plugin itself runs locally.
            if (RDPHelper.IsRemoteSession(ProcessID))
            {
                _log.Verbose("Cannot run Fingerprint test in Remote session");
                return false;
            }
            return true;
        }

        [DiagnosticMethod]
        private async Task<List<DiagnosticsDatatypeItem<FingerprintDiagnosticResult>>> RunFingerprintDiagAsync(List<string> itemIDs, FingerprintDiagnosticArguments arguments, IProgress<ProgressUpdate> progress, CancellationToken cancellationToken)
        {
            // Each entry flags whether the device was found and whether a driver error was
            // detected. Only found, error-free devices are actually tested.
            var deviceList = GetDeviceStatus(new FingerprintDiagnosticResult().Metadata.GetDatatypeGuid(),
                                             itemIDs,
                                             progress,
                                             GetTestName(),
                                             GetTestKey(),
                                             arguments.AppProcessId,
                                             WindowsNativeConstants.GUID_DEVCLASS_BIOMETRIC);
            if (!deviceList.Any())
            {
                return []; 
            }

            // Stored before the loop so that every RunTestAsync call below reads the same proxy.
            UiEngineInterfaceProxy = arguments.UiEngineInterfaceProxy;
            int totalDeviceCount = deviceList.Count();
            int deviceIndex = 1;
            var results = new List<DiagnosticsDatatypeItem<FingerprintDiagnosticResult>>();
            foreach (var device in deviceList)
            {
                // Progress after this device, e.g. device 2 of 3 gives (int)(200.0 / 3) = 66.
                int overallProgress = (int)((deviceIndex * 100.0) / totalDeviceCount);
                // Missing or faulty devices get a progress update but no result entry, so the
                // returned list can be shorter than itemIDs.
                if (!device.deviceFound)
                {
                    SendNoDeviceProgressUpdate(progress, GetTestName(), GetTestKey(), device.deviceId, overallProgress);
                }
                else if (device.deviceErrorDetected)
                {
                    SendDeviceDriverErrorProgressUpdate(progress, GetTestName(), GetTestKey(), overallProgress, device.deviceId);
                }
                else
                {
                    // Devices are tested one at a time in list order; each test awaits the UI
                    // before the next one starts.
                    var result = await RunTestAsync(arguments.GetDiagnosticType(), device.deviceId, progress, deviceIndex, totalDeviceCount, cancellationToken);
                    results.Add(new DiagnosticsDatatypeItem<FingerprintDiagnosticResult>(result, device.deviceId, DateTimeOffset.UtcNow));
                }
                deviceIndex++;
            }

            return results;
        }

        private string GetTestName()
        {
            return "Fingerprint Reader - Functional Tests";
        }

        private string GetTestKey()
        {
            return "idiag.fingerprint.test";
        }

        private async Task<FingerprintDiagnosticResult> RunTestAsync(FingerprintDiagnosticType diagnosticType, string itemId, IProgress<ProgressUpdate> progress, int deviceIndex, int totalDeviceCount, CancellationToken cancellationToken)
        {
            // The result starts as a failed single iteration and is overwritten once a status has
            // been evaluated.
            var result = new FingerprintDiagnosticResult
            {
                DiagnosticType = diagnosticType,
                OverallResult = new DiagnosticResult
                {
                    Iteration = 1,
                    TotalIterations = 1,
                    Result = false,
                    ResultString = string.Empty
                }
            };

            var progressData = new ProgressUpdate
            {
                OverallProgress = 0,
                Progress = 0,
                StartTime = Timestamp.FromDateTimeOffset(DateTimeOffset.UtcNow),
                TestName = GetTestName(),
                TestKey = GetTestKey(),
                Result = ResultType.NotRun,
                ResultKey = GetMappedResultKey(ResultType.NotRun),
                DeviceId = itemId
            };
            // If the token is already cancelled, Task.Run never starts the body and the await
            // throws instead of returning a result.
            return await Task.Run(async () =>
            {
                // Disposing the registration when the body ends stops a later cancellation from
                // setting the wrapper's flag after this test is finished.
                using var registration = cancellationToken.Register(() =>
                {
                    FingerprintWrapper.SetCancelFlag(true);
                });
                try
                {
                    progressData.StatusCode = "D1801";
                    progressData.REKey = $"Fingerprint_{progressData.StatusCode}";
                    // Clones are reported so that later changes to progressData do not alter
                    // updates already handed to the progress consumer.
                    progress?.Report(progressData.Clone());
                    _log.Debug($"{nameof(FingerprintDiagnostic)}: Starting execution of {nameof(RunTestAsync)}: {progressData.OverallProgress}% done");

                    var status = "";
                    if (UiEngineInterfaceProxy != null)
                    {
                        // The UI is opened with the PnP device ID derived from the item ID. Status
                        // is then polled until the engine returns a non-empty string.
                        await UiEngineInterfaceProxy.InvokeUI(IdmName, 0, GetPnpDeviceId(itemId), null, cancellationToken);

                        while (status == "")
                        {
                            status = await UiEngineInterfaceProxy.GetTestStatus();
                        }

                        // The error codes are fetched but not used; this step only completes the
                        // exchange with the UI engine.
                        await UiEngineInterfaceProxy.GetTestErrorCodes();
                    }

                    // Finalize progress reporting
                    progressData.Duration = Timestamp.FromDateTimeOffset(DateTimeOffset.UtcNow) - progressData.StartTime;
                    // Duration, progress, and result type are filled in only on success. The catch
                    // below sets just the result, so a failure update keeps Progress at 0.
                    progressData.Progress = 100;
                    progressData.Result = GetMappedResultType(status);
                    progressData.ResultKey = GetMappedResultKey(progressData.Result);

                    (result.OverallResult.ResultString, result.OverallResult.Result) = EvaluateOverallResult(new List<string>() { progressData.ResultKey });
                }
                catch (Exception ex)
                {
                    // Log the exception details
                    progressData.Result = ResultType.Fail;
                    // Any exception, including one raised by cancellation during the UI calls, is
                    // reported as Fail instead of being rethrown.
                    progressData.ResultKey = GetMappedResultKey(progressData.Result);
                    (result.OverallResult.ResultString, result.OverallResult.Result) = EvaluateOverallResult(new List<string>() { progressData.ResultKey });

                    _log.Error(ErrorMessage)
                        .Debug($"The Fingerprint diagnostic failed: {ex.Message}");
                }
                finally
                {
                    // Overall progress is recomputed for the completion update, e.g. device 1 of 4
                    // gives 25. The check below forces the last device to report exactly 100.
                    progressData.OverallProgress = (int)((double)deviceIndex / totalDeviceCount * 100);
                    progressData.IsDiagnosticCompleted = true;
                    if (deviceIndex == totalDeviceCount && progressData.OverallProgress != 100)
                    {
                        progressData.OverallProgress = 100;
                    }
                    progress?.Report(progressData.Clone());
                    _log.Info($"{nameof(FingerprintDiagnostic)}: Completed execution of {nameof(RunTestAsync)}: {progressData.OverallProgress}% done with result {result.OverallResult.ResultString}");
                }
                return result;
            }, cancellationToken);
        }
    }
}
