// Stand-in for the digitizer device and its NCP transport. No device is attached to these
// machines, so this one plays a device from an XML file: the firmware's modules with their current
// severity, and the messages it sends, for example
// <Device><Module Id="0x01" Severity="0x02"/><Message Source="AuditLog" ModuleId="0x01" Id="0x0101" Severity="0x01"/></Device>
// It has one entity (index 0), answers get and set of the severities per module, keeps the
// telemetry activity values, and once capture starts sends the messages of the requested source
// whose severity is at or below their module's; telemetry ones only while the activity is not 0.
using Messaging.Providing;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace NCPTransport
{
    public class AccessNcpTransport : IDisposable
    {
        private static readonly Logger _log = LogManager.GetCurrentClassLogger();
        private readonly Dictionary<byte, byte> _severities;
        private readonly List<(MessageProviderSources Source, byte ModuleId, ushort Id, byte Severity)> _messages;
        private readonly bool _verbose;
        private byte _telemetryActivity;
        private volatile bool _disposed;

        private AccessNcpTransport(XDocument deviceFile, bool verbose)
        {
            _verbose = verbose;
            _severities = deviceFile.Descendants("Module")
                                    .ToDictionary(module => Convert.ToByte((string)module.Attribute("Id"), 16),
                                                  module => Convert.ToByte((string)module.Attribute("Severity"), 16));
            _messages = deviceFile.Descendants("Message")
                                  .Select(message => (Enum.Parse<MessageProviderSources>((string)message.Attribute("Source")),
                                                      Convert.ToByte((string)message.Attribute("ModuleId"), 16),
                                                      Convert.ToUInt16((string)message.Attribute("Id"), 16),
                                                      Convert.ToByte((string)message.Attribute("Severity"), 16)))
                                  .ToList();
        }

        public byte EntityCount => 1;

        /// <summary>
        /// Returns null when the file is not given or can't be read as a device.
        /// </summary>
        public static AccessNcpTransport Open(string deviceFilePath, bool verbose)
        {
            try
            {
                return new AccessNcpTransport(XDocument.Load(deviceFilePath), verbose);
            }
            catch (Exception ex)
            {
                _log.Error($"No device answers at '{deviceFilePath}': {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Module id to its current severity.
        /// </summary>
        public Dictionary<byte, byte> GetSeverities()
        {
            Answered("get severities");
            return new Dictionary<byte, byte>(_severities);
        }

        /// <summary>
        /// Fails for a module the firmware doesn't have.
        /// </summary>
        public bool SetSeverity(byte moduleId, byte severity, byte mode)
        {
            Answered($"set severity 0x{severity:X2} of module 0x{moduleId:X2}, mode 0x{mode:X2}");
            if (!_severities.ContainsKey(moduleId))
            {
                return false;
            }
            _severities[moduleId] = severity;
            return true;
        }

        public bool ConfigureTelemetry(byte activity, byte sending, uint sendingTimeout)
        {
            Answered($"telemetry activity {activity}, sending {sending}, sending timeout {sendingTimeout}");
            _telemetryActivity = activity;
            return true;
        }

        /// <summary>
        /// Sends the source's messages that pass to onMessage (module id, message id, severity) on
        /// another thread, as unsolicited messages arrive.
        /// </summary>
        public void StartSending(MessageProviderSources source, Action<byte, ushort, byte> onMessage)
        {
            Answered($"start sending {source} messages");
            Task.Run(() =>
            {
                foreach (var message in _messages.Where(message => message.Source == source))
                {
                    if (_disposed)
                    {
                        return;
                    }
                    if (_severities.TryGetValue(message.ModuleId, out var severity) && message.Severity <= severity &&
                        (source != MessageProviderSources.Telemetry || _telemetryActivity != 0))
                    {
                        onMessage(message.ModuleId, message.Id, message.Severity);
                    }
                }
            });
        }

        public void Dispose()
        {
            _disposed = true;
        }

        private void Answered(string request)
        {
            if (_verbose)
            {
                _log.Info("Device answered: " + request);
            }
        }
    }
}
