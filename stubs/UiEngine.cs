// Stand-in for the proxy to the host's UI engine: instead of opening a UI module it prints what the
// module asks of the user and reads the user's answer, the test status, from its input.

namespace UIEngine
{
    public class uiEngineServerInterfaces
    {
        private readonly TextReader _input;
        private readonly TextWriter _output;

        public uiEngineServerInterfaces(TextReader input, TextWriter output)
        {
            _input = input;
            _output = output;
        }

        /// <summary>
        /// Opens the UI module for a device.
        /// </summary>
        public Task InvokeUI(string name, int mode, string pnpDeviceId, object parameter, CancellationToken cancellationToken)
        {
            _output.WriteLine($"{name}: test the fingerprint reader {pnpDeviceId}, then enter its status (Pass or Fail):");
            return Task.CompletedTask;
        }

        /// <summary>
        /// The status the user gave; empty while there is none, null when the input has ended.
        /// </summary>
        public Task<string> GetTestStatus() => Task.FromResult(_input.ReadLine()?.Trim());

        public Task<string[]> GetTestErrorCodes() => Task.FromResult(Array.Empty<string>());
    }
}
