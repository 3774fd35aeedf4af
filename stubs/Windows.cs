// Stand-ins for the Windows APIs that the plug-in and the host SDK query: the setup API's device
// enumeration, WMI's system drivers, the Windows Biometric Framework's units, the remote desktop
// session query and the device setup class GUIDs. They read Utilities.StandInMachine.Current.
using Utilities;

namespace Torritix.TechHub.Sdk.Common.Utilities.Helpers
{
    public static class DeviceEnumeration
    {
        /// <summary>
        /// A device as the setup API describes it; a property it lacks reads as empty.
        /// </summary>
        public class DeviceInformation
        {
            public string Name { get; set; } = "";
            public string Manufacturer { get; set; } = "";
            public string ClassGuid { get; set; } = "";
            public string[] HardwareIds { get; set; }
            public string DeviceId { get; set; } = "";
            public string PnPClass { get; set; } = "";
            public bool IsPresent { get; set; }
            public string Service { get; set; } = "";
            public string DriverVersion { get; set; } = "";
            public string InfFile { get; set; } = "";
            public string DriverProvider { get; set; } = "";
            public DateTime DriverDate { get; set; }
            public string PDO { get; set; } = "";

            /// <summary>
            /// Configuration manager problem code; 0 when the device works.
            /// </summary>
            public int ProblemCode { get; set; }
        }

        /// <summary>
        /// Adds every device of the setup class to items.
        /// </summary>
        public static void GetAllDevInfoForClassGuid(string classGuid, List<DeviceInformation> items)
        {
            items.AddRange(StandInMachine.Current.Devices.Where(d => string.Equals(d.ClassGuid, classGuid, StringComparison.OrdinalIgnoreCase)));
        }
    }

    public static class WmiQueryHelper
    {
        /// <summary>
        /// Name of the system driver of a service, or null when there is none.
        /// </summary>
        public static string QuerySystemDriverProperty(string service) =>
            StandInMachine.Current.SystemDrivers.GetValueOrDefault(service);
    }
}

namespace PInvoke
{
    public static class WinBio
    {
        public enum WinBioBiometricType
        {
            FacialFeatures = 2,
            Fingerprint = 8,
        }

        public enum WinBioSensorSubType
        {
            Unknown,
            Primary,
            Secondary,
        }

        /// <summary>
        /// A biometric unit and the device behind it.
        /// </summary>
        public class WinBioUnitSchema
        {
            public uint UnitId { get; set; }
            public WinBioBiometricType BiometricFactor { get; set; }
            public string DeviceInstanceId { get; set; }
            public WinBioSensorSubType SensorSubType { get; set; }
        }

        /// <summary>
        /// The units of one biometric type.
        /// </summary>
        public static WinBioUnitSchema[] EnumBiometricUnits(WinBioBiometricType type) =>
            StandInMachine.Current.BiometricUnits.Where(u => u.BiometricFactor == type).ToArray();
    }
}

namespace Torritix.TechHub.Common.Utilities.Helpers
{
    public static class RDPHelper
    {
        /// <summary>
        /// Whether the process runs in a remote desktop session.
        /// </summary>
        public static bool IsRemoteSession(int processId) => StandInMachine.Current.RemoteSession;
    }
}

namespace Torritix.TechHub.Common.Utilities.WindowsPlatform
{
    public static class WindowsNativeConstants
    {
        public static readonly Guid GUID_DEVCLASS_BIOMETRIC = new("53d29ef7-377c-4d14-864b-eb3a85769359");
    }
}
