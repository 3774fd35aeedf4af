// Stand-in for the Windows machine that the plug-in runs on: its devices, its Windows Biometric
// Framework units, its system drivers and whether processes run in a remote session. The Windows
// stand-ins (DeviceEnumeration, WinBio, WmiQueryHelper, RDPHelper) read the current machine.
using System.Text.Json;
using System.Text.Json.Serialization;
using static PInvoke.WinBio;
using static Torritix.TechHub.Sdk.Common.Utilities.Helpers.DeviceEnumeration;

namespace Utilities
{
    public class StandInMachine
    {
        private static readonly JsonSerializerOptions JsonOptions = new() { Converters = { new JsonStringEnumConverter() } };

        /// <summary>
        /// The machine that the Windows stand-ins read.
        /// </summary>
        public static StandInMachine Current { get; set; } = new();

        public List<DeviceInformation> Devices { get; set; } = [];
        public List<WinBioUnitSchema> BiometricUnits { get; set; } = [];

        /// <summary>
        /// Driver name of each system driver, by its service name.
        /// </summary>
        public Dictionary<string, string> SystemDrivers { get; set; } = [];
        public bool RemoteSession { get; set; }

        /// <summary>
        /// Reads a machine from its JSON description.
        /// </summary>
        public static StandInMachine Load(string path) =>
            JsonSerializer.Deserialize<StandInMachine>(File.ReadAllText(path), JsonOptions);
    }
}
