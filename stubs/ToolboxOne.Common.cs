// Stand-in for the host program's tool base class: the host parses a tool's options, hands them
// to the tool and returns the rc of its Execute.
using NLog;
using TelmetryInfra;

namespace ToolboxOne.Common
{
    public abstract class ToolExecutorBase
    {
        protected static readonly HostTelemetryClient _telemetryClient = new HostTelemetryClient();
        protected static readonly Logger _log = LogManager.GetCurrentClassLogger();

        public abstract string Author();

        public abstract string ToolDescription { get; }

        protected abstract void ConfigSpecificOptions(object option);

        protected abstract int Execute();

        /// <summary>
        /// The host's call: configure the tool with its parsed options, then run it.
        /// </summary>
        public int Run(object options)
        {
            ConfigSpecificOptions(options);
            return Execute();
        }
    }
}
