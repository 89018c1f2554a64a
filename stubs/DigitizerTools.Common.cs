// Stand-in for the host's digitizer tool base classes. No device is attached to these machines:
// ConnectDevice opens the device stand-in from the file that NCP_DEVICE_FILE names, in place of a
// local HID device or a remote IP and ports.
using CommandLineLocal;
using NCPTransport;
using System;
using ToolboxOne.Common;

namespace DigitizerTools.Common
{
    public abstract class FirmwareToolBase : ToolExecutorBase
    {
        protected AccessNcpTransport _device;

        protected bool ConnectDevice(string deviceId, int generalPort, int unsolicitedPort, bool verbose)
        {
            _device = AccessNcpTransport.Open(Environment.GetEnvironmentVariable("NCP_DEVICE_FILE"), verbose);
            return _device != null;
        }

        protected void DisconnectDevice()
        {
            _device?.Dispose();
            _device = null;
        }
    }

    public class FirmwareOptionBase
    {
        [Option("verbose", HelpText = "Log each request that the device answers", Required = false)]
        public bool Verbose { get; set; }

        public virtual string SpecificHelp { get; set; }
    }
}
