// Stand-in for the messages library: it turns the messages that the device sends into text lines
// through the mapping files, and sets the device's severity filter or telemetry activity.
// A mapping file: <Messages><Message Id="0x0101" Text="Pen down"/></Messages>
using MessagesManagement.Wrappers.Interfaces;
using Messaging.Providing;
using NCPTransport;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace MessagesManagement
{
    public class SetSeveritiesParams
    {
        public byte ModuleId { get; set; }
        public byte Severity { get; set; }
        public byte Mode { get; set; }
    }

    public class GetSeveritiesParams
    {
        public byte ModuleId { get; set; }
    }

    public class SeveritiesFilter
    {
        private readonly AccessNcpTransport _device;

        internal SeveritiesFilter(AccessNcpTransport device)
        {
            _device = device;
        }

        /// <summary>
        /// The modules that the firmware has.
        /// </summary>
        public bool GetSeverities(out List<GetSeveritiesParams> severities)
        {
            severities = _device.GetSeverities().Keys.Select(moduleId => new GetSeveritiesParams { ModuleId = moduleId }).ToList();
            return true;
        }

        public bool SetSeverities(SetSeveritiesParams[] severities)
        {
            return severities.All(filter => _device.SetSeverity(filter.ModuleId, filter.Severity, filter.Mode));
        }
    }

    public class TelemetryActivityConfigurator
    {
        private readonly AccessNcpTransport _device;

        internal TelemetryActivityConfigurator(AccessNcpTransport device)
        {
            _device = device;
        }

        public bool Configure(byte activity, byte sending, uint sendingTimeout)
        {
            return _device.ConfigureTelemetry(activity, sending, sendingTimeout);
        }
    }

    public class MessagesManager : IDisposable
    {
        private static readonly Logger _log = LogManager.GetCurrentClassLogger();
        private readonly AccessNcpTransport _device;
        private readonly MessageProviderSources _source;
        private readonly List<IWrapper> _wrappers;
        private readonly Dictionary<ushort, string> _texts;
        private volatile bool _disposed;

        private MessagesManager(AccessNcpTransport device, MessageProviderSources source, List<IWrapper> wrappers, Dictionary<ushort, string> texts)
        {
            _device = device;
            _source = source;
            _wrappers = wrappers;
            _texts = texts;
            if (source == MessageProviderSources.AuditLog)
            {
                Filter = new SeveritiesFilter(device);
            }
            else
            {
                ActivityConfigurator = new TelemetryActivityConfigurator(device);
            }
        }

        /// <summary>
        /// Set for AuditLog only.
        /// </summary>
        public SeveritiesFilter Filter { get; }

        /// <summary>
        /// Set for Telemetry only.
        /// </summary>
        public TelemetryActivityConfigurator ActivityConfigurator { get; }

        /// <summary>
        /// Returns null when a mapping file can't be loaded or the device has no entity at deviceIndex.
        /// </summary>
        public static MessagesManager Create(ref AccessNcpTransport device, MessageProviderSources source, List<IWrapper> wrappers, IList<string> mappingFilesPaths, byte deviceIndex)
        {
            if (deviceIndex >= device.EntityCount)
            {
                _log.Error($"The device has no entity {deviceIndex}");
                return null;
            }
            var texts = new Dictionary<ushort, string>();
            try
            {
                foreach (var message in mappingFilesPaths.SelectMany(path => XDocument.Load(path).Descendants("Message")))
                {
                    texts[Convert.ToUInt16((string)message.Attribute("Id"), 16)] = (string)message.Attribute("Text");
                }
            }
            catch (Exception ex)
            {
                _log.Error($"Mapping file loading failed: {ex.Message}");
                return null;
            }
            return new MessagesManager(device, source, wrappers, texts);
        }

        /// <summary>
        /// From now on each message that the device sends is written to every wrapper as a line.
        /// </summary>
        public bool Start()
        {
            _device.StartSending(_source, OnMessage);
            return true;
        }

        public void Dispose()
        {
            _disposed = true;
        }

        private void OnMessage(byte moduleId, ushort id, byte severity)
        {
            if (_disposed)
            {
                return;
            }
            var text = _texts.TryGetValue(id, out var mapped) ? mapped : $"0x{id:X4}";
            var line = $"Module 0x{moduleId:X2} Severity 0x{severity:X2}: {text}";
            foreach (var wrapper in _wrappers)
            {
                wrapper.Write(line);
            }
        }
    }
}
