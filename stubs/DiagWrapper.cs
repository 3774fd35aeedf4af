// Stand-ins for the native diagnostic wrappers: the contract they meet, the helper that holds one,
// and the fingerprint wrapper, which here only keeps its cancel flag (there is no device to stop).

namespace Torritix.Common.DiagWrapper.DTO
{
    /// <summary>
    /// Contract of a native diagnostic wrapper.
    /// </summary>
    public interface IDiagWrapper
    {
        void SetCancelFlag(bool cancel);
    }
}

namespace Torritix.Common.DiagWrapper.Helper
{
    public interface IDiagWrapperHelper
    {
        void SetCancelFlag(bool cancel);
    }
}

namespace Torritix.TechHub.Common.Utilities.Helpers
{
    using Torritix.Common.DiagWrapper.DTO;
    using Torritix.Common.DiagWrapper.Helper;

    /// <summary>
    /// Holds one native wrapper and hands the calls on to it.
    /// </summary>
    public class BaseDiagWrapperHelper<T> : IDiagWrapperHelper where T : IDiagWrapper, new()
    {
        public T Wrapper { get; } = new();

        public void SetCancelFlag(bool cancel) => Wrapper.SetCancelFlag(cancel);
    }
}

namespace FingerprintDiagnosticWrapper
{
    using Torritix.Common.DiagWrapper.DTO;

    public class FingerprintDiagWrapper : IDiagWrapper
    {
        public bool CancelFlag { get; private set; }

        public void SetCancelFlag(bool cancel) => CancelFlag = cancel;
    }
}
