/*
 * Enumerates the devices of one biometric device class, matches them against the fingerprint units
 * reported by the Windows Biometric Framework, and turns each one into a telemetry record.
 * CollectData calls GetAllBiometricSensorData. That method lists devices by class GUID, enumerates
 * fingerprint units once, and hands each device and the shared unit array to
 * CreateBiometricSensorDataEx. Each resulting BiometricSensorDataEx becomes a
 * CommodityDataCommonFormat entry tagged with fingerprint result metadata. Failures are logged and
 * produce empty lists or skipped devices instead of propagating exceptions.
 */
using Torritix.TechHub.Common;
using Torritix.TechHub.Sdk.Common.Utilities.Helpers;
using Torritix.TechHub.Sdk.Common.Utilities.Logging;
using Torritix.TechHub.TelemetryData;
using Google.Protobuf.WellKnownTypes;
using static PInvoke.WinBio;
using static Torritix.TechHub.Sdk.Common.Utilities.Helpers.DeviceEnumeration;
using System;
using System.Collections.Generic;
using System.Threading;
using Torritix.TechHub.DiagnosticResults;
using Torritix.TechHub.Diagnostics.Metadata;

namespace Torritix.TechHub.Plugins
{
    public interface IBiometricSensorRetriever
    {
        /// <summary>
        /// Retrieve all supported devices. Called by Manager via the plugin to get the data
        /// </summary>
        /// <param name="cancellationToken">Optional cancellation token</param>
        /// <returns></returns>
        List<CommodityDataCommonFormat> CollectData(CancellationToken cancellationToken);
    }

    /// <summary>
    /// This class retrieves the Biometric data for a specific device or all devices
    /// </summary>
    public class BiometricSensorRetriever : DebugExProperty, IBiometricSensorRetriever
    {
        private readonly IDtpLog _log;
        /// <summary>
        /// Class GUID passed to DeviceEnumeration.GetAllDevInfoForClassGuid to select which devices
        /// are listed.
        /// </summary>
        private const string BiometricSensorGuid = "{53d29ef7-377c-4d14-864b-eb3a85769359}";

        /// <summary>
        /// Maps WinBio sensor subtypes to telemetry subtypes. Any subtype missing from this map
        /// falls back to Unknown in CreateBiometricSensorDataEx.
        /// </summary>
        private readonly IReadOnlyDictionary<WinBioSensorSubType, BiometricSensorSubType> _biometricSensorTypes =
            new Dictionary<WinBioSensorSubType, BiometricSensorSubType>
            {
                { WinBioSensorSubType.Primary, BiometricSensorSubType.Primary },
                { WinBioSensorSubType.Secondary, BiometricSensorSubType.Secondary },
                { WinBioSensorSubType.Unknown, BiometricSensorSubType.Unknown },
            };


        public BiometricSensorRetriever(IDtpLog log) : base(log)
        {
            _log = log;
        }


        /// <summary>
        /// Produces one common-format entry per device that was successfully built. Any failure,
        /// including cancellation, ends in an empty list.
        /// </summary>
        public List<CommodityDataCommonFormat> CollectData(CancellationToken cancellationToken)
        {
            try
            {
                // Cancellation is checked only here, before enumeration starts. The resulting
                // OperationCanceledException is caught below and becomes an empty list, so callers
                // never see it thrown.
                cancellationToken.ThrowIfCancellationRequested();

                var combinedData = GetAllBiometricSensorData();
                // GetAllBiometricSensorData returns null when no devices of the class exist, and
                // an empty list when every device failed to build.
                if (combinedData == null || combinedData.Count == 0)
                {
                    return [];
                }
                var results = new List<CommodityDataCommonFormat>(combinedData.Count);

                foreach (var device in combinedData)
                {
                    // A fresh FingerprintDiagnosticResult is created for each device only to
                    // supply its Metadata, so every entry carries the fingerprint result datatype.
                    var commonData = CommodityDataCommonFormat.GetCommonType(
                        new FingerprintDiagnosticResult().Metadata,
                        device.Info,
                        device.ItemId,
                        device.IsTestable);
                    results.Add(commonData);
                }
                return results;
            }
            catch (Exception e)
            {
                _log.Error(FingerprintDiagnostic.CollectErrorMessage)
                   .Debug(e, nameof(CollectData));
                return [];
            }
        }


        /// <summary>
        /// Get all Fingerprint and Hello devices information
        /// </summary>
        public List<BiometricSensorDataEx> GetAllBiometricSensorData()
        {

            var items = new List<DeviceInformation>();
            // Fills items in place. The list was just created, so only an empty result leads to
            // the null return below.
            DeviceEnumeration.GetAllDevInfoForClassGuid(BiometricSensorGuid, items);
            if (items == null || items.Count == 0)
            {
                return null;
            }

            // Fingerprint units are enumerated once and shared across all devices instead of being
            // queried per device.
            var fingerprintUnits = EnumBiometricUnits(WinBioBiometricType.Fingerprint);

            var deviceList = new List<BiometricSensorDataEx>(items.Count);
            foreach (var item in items)
            {
                // A null result means building this device threw. The device is logged and
                // skipped, so one bad device does not drop the others.
                var ex = CreateBiometricSensorDataEx(item, fingerprintUnits);
                if (ex == null)
                {
                    _log.Error(FingerprintDiagnostic.CollectErrorMessage)
                       .Debug($"{nameof(GetAllBiometricSensorData)}: Fail to get this {item.DeviceId} info, skip to next.");
                    continue;
                }

                deviceList.Add(ex);
            }

            return deviceList;
        }

        /// <summary>
        /// Create BiometricSensorDataEx object from device information
        /// </summary>
        private BiometricSensorDataEx CreateBiometricSensorDataEx(DeviceInformation biometricInfo, WinBioUnitSchema[] fingerprintUnits)
        {
            // Any exception while reading device fields is caught below and turned into a null
            // return. For example, an empty HardwareIds list throws at the HardwareIds[0] read.
            // The WMI driver query is skipped when Service is empty, leaving DriverName null.
            try
            {

                // Query the driver name of the device's service
                var driverName = string.IsNullOrEmpty(biometricInfo.Service)
                    ? null : WmiQueryHelper.QuerySystemDriverProperty(biometricInfo.Service);

                // ItemId is the device ID with a "Biometric_" prefix, e.g. "Biometric_X" for
                // device "X". DriverDate is marked UTC without shifting its clock value because
                // Timestamp.FromDateTime rejects non-UTC kinds.
                var data = new BiometricSensorDataEx
                {
                    ItemId = $"Biometric_{biometricInfo.DeviceId}",
                    CollectionTime = DateTimeOffset.UtcNow,
                    Info = new BiometricDeviceInfo()
                    {
                        Name = biometricInfo.Name,
                        Manufacturer = biometricInfo.Manufacturer,
                        ClassGuid = biometricInfo.ClassGuid,
                        HardwareId = biometricInfo.HardwareIds[0],
                        DeviceInstanceId = biometricInfo.DeviceId,
                        PNPClass = biometricInfo.PnPClass,
                        IsPresent = biometricInfo.IsPresent,
                        Service = biometricInfo.Service,
                        DriverVersion = biometricInfo.DriverVersion,
                        InfName = biometricInfo.InfFile,
                        DriverProvider = biometricInfo.DriverProvider,
                        DriverDate = Timestamp.FromDateTime(DateTime.SpecifyKind(biometricInfo.DriverDate, DateTimeKind.Utc)),
                        DeviceBusID = biometricInfo.PDO,
                        //driver name
                        DriverName = driverName
                    }
                };
                // Capability starts with the PnP class. The fingerprint and face checks below
                // append further entries.
                data.Info.Capability.Add(biometricInfo.PnPClass);

                if (fingerprintUnits != null)
                {
                    foreach (var unit in fingerprintUnits)
                    {
                        // Device IDs are compared case-insensitively. The loop does not stop at
                        // the first match, so if several units match, the last one's UnitId and
                        // subtype win. Only devices matched here become testable.
                        if (string.Equals(unit.DeviceInstanceId, biometricInfo.DeviceId, StringComparison.OrdinalIgnoreCase))
                        {
                            data.Info.WinBioUnitID = unit.UnitId;
                            data.Info.BiometricSensorType = _biometricSensorTypes.TryGetValue(unit.SensorSubType, out var type)
                                                                    ? type : BiometricSensorSubType.Unknown;
                            data.Info.Capability.Add("FingerprintReader");
                            data.Info.Description = "Fingerprint";
                            //Only finger print that works with WinBio can be tested.
                            data.IsTestable = true;
                        }
                    }
                }

                // The face check runs after the fingerprint match, so a hardware ID containing
                // "face" in any letter case makes the device untestable even if a WinBio
                // fingerprint unit matched it.
                if (!string.IsNullOrEmpty(data.Info.HardwareId) && data.Info.HardwareId.ToLower().Contains("face"))
                {
                    data.Info.Capability.Add("Face recognition");
                    data.Info.Description = "Hello Face ";
                    data.IsTestable = false;
                }
                return data;
            }
            catch (Exception e)
            {
                _log.Error(FingerprintDiagnostic.CollectErrorMessage)
                    .Debug($"{nameof(BiometricSensorDataEx)}: An exception occurred : {e}");
                return null;
            }
        }

    }
}
