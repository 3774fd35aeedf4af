using Torritix.Common.DiagWrapper.DTO;
using Torritix.TechHub.Common.Utilities.Helpers;

namespace Torritix.TechHub.Plugins
{
    /// <summary>
    /// Wrapper Helper class for Fingerprint Diagnostic
    /// </summary>
    internal class FingerprintDiagWrapperHelper : BaseDiagWrapperHelper<FingerprintDiagnosticWrapper.FingerprintDiagWrapper>
    {
    }
}
