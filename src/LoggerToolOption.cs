/*
 * Declares the logger tool's command-line options; the command-line library fills these
 * properties, and the executor copies them into LoggerLogic. Null paths make the executor search
 * the current directory for the XML files it needs, and a zero capture timeout means waiting for
 * the quit key.
 */
using CommandLineLocal;
using NCPTransport;
using System.Collections.Generic;
using static Digitizer.LoggerTool.LoggerErrors;
using static Digitizer.LoggerTool.InputFileType;
using ToolboxOne.Common;
using DigitizerTools.Common;

namespace Digitizer.LoggerTool
{
    public class LoggerToolOption : FirmwareOptionBase
    {
        private string _SpecificHelp = @"Specific Usage Example: ToolboxOne Digitizer -t Logger [-LogsSource] [value] [-MappingFilesPaths] [value] [-TelemetryActivity] [value] [-TelemetrySending] [value] [-TelemetrySendingTimeout] [value] [-AuditLogSevrityFilterFilePath] [value] [-s] [value] [--LoggerCapturingTimout] [value] [--device] [value] [--LoggerOutputLogFilePath] [value] [--verbose]

Real World Example: ToolBoxOne Digitizer -t Logger --LogsSource AuditLog --AuditLogSevrityFilterFilePath C:\LoggerSevirityFilter.xml --MappingFilesPaths C:\NCPLoggerMessages.xml --LoggerCapturingTimout 50000 --LoggerOutputLogFilePath C:\LoggerToolLogs\Log.txt";

        /// <summary>
        /// Returns the fixed usage text above.
        /// </summary>
        public override string SpecificHelp
        {
            get
            {
                return _SpecificHelp;
            }
            set
            {
                base.SpecificHelp = _SpecificHelp;
            }
        }

        [Option('s', "sid", HelpText = "Device entity index", DefaultValue = (byte)0)]
        public byte DeviceIndex { get; set; }

        [Option("LogsSource", HelpText = "Logs source: AuditLog / Telemetry", DefaultValue = null, Required = true)]
        public string LogsSource { get; set; }
        /// <summary>
        /// Entries are split on commas. Leaving the option out lets the executor discover files
        /// matching NCPLoggerMessages.xml or TelemetryMW.xml.
        /// </summary>
        [OptionList("MappingFilesPaths", Separator = ',', HelpText = "The paths to one or more files that map the messages to modules ids separated by a comma", DefaultValue = null, Required = false)]
        public IList<string> MappingFilesPaths { get; set; }
        /// <summary>
        /// This option, TelemetrySending and TelemetrySendingTimeout must be given together or not
        /// at all, or configuration fails.
        /// </summary>
        [Option("TelemetryActivity", HelpText = "Enable / disable the FW telemetry activity", DefaultValue = null, Required = false)]
        public byte? TelemetryActivity { get; set; }
        [Option("TelemetrySending", HelpText = "Telemetry activity configuration to be sent to MW ", DefaultValue = null, Required = false)]
        public byte? TelemetrySending { get; set; }
        [Option("TelemetrySendingTimeout", HelpText = "Telemetry sending timeout", DefaultValue = null, Required = false)]
        public uint? TelemetrySendingTimeout { get; set; }
        /// <summary>
        /// Needed for AuditLog; when absent, a LoggerSevirityFilter.xml found in the current
        /// directory is used.
        /// </summary>
        [Option("AuditLogSevrityFilterFilePath", HelpText = "The path to a file describing the severity levels per module", DefaultValue = null, Required = false)]
        public string SevrityFilterFilePath { get; set; }
        /// <summary>
        /// Milliseconds; the default 0 keeps capture running until the quit key is pressed or
        /// StopLogger is called.
        /// </summary>
        [Option("LoggerCapturingTimout", HelpText = "Logger capturing time (ms), when defined logger will exit after timeout expired" ,DefaultValue = 0, Required = false)]
        public int CapturingTimeout { get; set; }
        [Option("device", HelpText = "For local execution: Device HID ID if exists more than one device. For remote execution: IP of remote machine in format x.x.x.x", Required = false)]
        public string DeviceID { set; get; }
        [Option("generalPort", HelpText = "General port for remote execution", Required = false, DefaultValue = 8000)]
        public int GeneralPort { set; get; }
        [Option("unsolicitedPort", HelpText = "Unsolicited port for remote execution", Required = false, DefaultValue = 8001)]
        public int UnsolicitedPort { set; get; }
        /// <summary>
        /// When left out, logging stays at its default target, and that file is renamed with a
        /// timestamp on close.
        /// </summary>
        [Option("LoggerOutputLogFilePath", HelpText = "Tool logs output path. Example: C:\\LoggerToolLogs\\MyLogFile.txt", Required = false, DefaultValue = null)]
        public string LoggerOutputLogFilePath { set; get; }
    }
}
