// Stand-in for the host's telemetry client: it sends nothing and writes what it is given to the
// log at Debug level.
using NLog;
using System;

namespace TelmetryInfra
{
    public class HostTelemetryClient
    {
        private static readonly Logger _log = LogManager.GetCurrentClassLogger();

        public void TrackException(Exception exception)
        {
            _log.Debug($"Telemetry exception: {exception.Message}");
        }

        public void TrackEvent(string eventName)
        {
            _log.Debug($"Telemetry event: {eventName}");
        }

        public void Flush()
        {
            _log.Debug("Telemetry flush");
        }
    }
}
