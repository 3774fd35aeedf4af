using System;
using Torritix.TechHub.TelemetryData;
using Google.Protobuf.WellKnownTypes;

namespace Torritix.TechHub.Plugins
{
    /// <summary>
    /// This class is a shared data model for the biometric sensor data to collect and process
    /// </summary>
    public class BiometricSensorDataEx
    {

        /// <summary>
        /// Item ID of the Device
        /// </summary>
        public string ItemId { get; set; }

        /// <summary>
        /// Timestamp associated with metric datum
        /// </summary>
        public DateTimeOffset CollectionTime { get; set; }

        /// <summary>
        /// Current information about the device
        /// </summary>
        public BiometricDeviceInfo Info { get; set; }


        /// <summary>
        /// True only when the device matched a fingerprint unit enumerated by the Windows Biometric
        /// Framework and its hardware ID does not mention "face". Only such devices can run the
        /// functional test.
        /// </summary>
        public bool IsTestable { get; set; }
    }
}
