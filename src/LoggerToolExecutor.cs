/*
 * Runs the logger tool as a firmware tool. It reads parsed options and finds input XML files in
 * the current directory when paths are not given. It then connects to the device and drives a
 * LoggerLogic through configure, start, wait and close. Capture stops on the quit key, on
 * StopLogger, or when the optional timeout elapses; all three meet on one static AutoResetEvent.
 * Each failure becomes a LoggerErrors value returned from Execute, with 0 for success, and
 * DisconnectDevice runs after both the normal and the exception path.
 */
using CommandLineLocal;
using DigitizerTools.Common;
using MessagesManagement.Wrappers;
using MessagesManagement.Wrappers.Interfaces;
using Messaging.Providing;
using NCPTransport;
using NLog;
using NLog.Config;
using NLog.Targets;
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Threading;
using ToolboxOne.Common;

namespace Digitizer.LoggerTool
{
    public enum InputFileType
    {
        LoggerSevirityFile,
        MappingFiles,
    }
    /// <summary>
    /// Codes start at 1 so that 0 stays free for success; the rest follow in order, ending with
    /// Fatal at 12.
    /// </summary>
    public enum LoggerErrors
    {
        UnknownLogsSource= 1,
        MappingFileError,
        SeverityFilterFileError,
        InvalidTelemetryConfigurationValues,
        TelemetryActivityConfigurationFailure,
        SeverityFilterGetConfigurationError,
        SeverityFilterSetConfigurationError,
        MessagesManagerCreationFailure,
        LogsCapturingFailToStart,
        ErrorRenamingLogFile,
        DeviceConnectionError,
        Fatal,
    }

    public class LoggerToolExecutor : FirmwareToolBase
    {
        private LoggerToolOption _options;
        private LoggerLogic _logic;
        /// <summary>
        /// Static, so one stop signal is shared by every executor instance. StopLogger sets it to
        /// end either kind of wait.
        /// </summary>
        private static readonly AutoResetEvent  _stopLoggerEvent= new AutoResetEvent(false);
        
        public override string Author()
        {
            return "Jordan";
        }
        
        public override string ToolDescription
        {
            get
            {
                return "Provide " + String.Join(",", Enum.GetNames(typeof(Messaging.Providing.MessageProviderSources))) + " logs";
            }
        }

        /// <summary>
        /// Parsed afresh on each read, and null for text that names no member. Enum.TryParse in
        /// this form is case-sensitive and also accepts numeric text.
        /// </summary>
        private MessageProviderSources? _source
        {
            get
            {
                if (Enum.TryParse(_options.LogsSource, out MessageProviderSources value))
                {
                    return value;
                }
                return null;
            }
        }

        protected override void ConfigSpecificOptions(object option)
        {
            // The as cast yields null for an option object of any other type.
            _options = option as LoggerToolOption;
        }

        protected override int Execute()
        {
            // Source falls back to the enum's default value when LogsSource does not parse;
            // ValidateOptions rejects that case before the value is used.
            this._logic = new LoggerLogic(ToolExecutorBase._telemetryClient)
            {
                DeviceIndex = this._options.DeviceIndex,
                Source = this._source.GetValueOrDefault(),
                CapturingTimout = this._options.CapturingTimeout,
                TelemetryActivity = this._options.TelemetryActivity,
                TelemetrySending = this._options.TelemetrySending,
                TelemetrySendingTimeout = this._options.TelemetrySendingTimeout,
            };
            
            int rc;
            try
            {
                // Short-circuit order: options are validated only after the mapping files are
                // found, and each check sets rc on failure.
                if (VerifyMappingFilesExistence(out rc) &&
                    ValidateOptions(out rc))
                {

                    if (!ConnectDevice(this._options.DeviceID, this._options.GeneralPort, this._options.UnsolicitedPort, this._options.Verbose))
                    {
                        rc = (int)LoggerErrors.DeviceConnectionError;
                    }
                    else
                    {
                        var wrapList = new List<IWrapper>() { new NLogWrapper() };

                        // Called before ConfigureLogger, so the NLog file target is redirected
                        // before the manager is created.
                        this._logic.SetLogsLocationAndName(NLogWrapper.NLOG_WRAPPER_TARGET_NAME, this._options.LoggerOutputLogFilePath);
                        if (!this._logic.ConfigureLogger(ref _device, out rc, ref wrapList))
                        {
                            _log.Error("Failed configuring logger");
                        }
                        else if (!this._logic.StartCaptureLogs(out rc))
                        {
                            _log.Error("Failed to start capturing logs");
                        }
                        else if (this._options.CapturingTimeout == 0)
                        {
                            // A zero timeout waits for the quit key or StopLogger; otherwise the
                            // timed wait can also end early on StopLogger.
                            WaitForUserQuitKeyOrStopCalled();
                        }
                        else
                        {
                            WaitForTimeoutExpired();
                        }
                    }
                }
                // CloseLogger runs on every path that does not throw, even after failed
                // validation. Its code is kept only when nothing failed earlier, so the first
                // error wins.
                this._logic.CloseLogger(out var closeRc);
                if (rc == 0)
                {
                    rc = closeRc;
                }
            }
            catch (Exception ex)
            {
                rc = (int)LoggerErrors.Fatal;
                _log.Fatal($"Exception thrown: {ex}");
                _telemetryClient.TrackException(ex);
                // CloseLogger may not have run, so the manager is disposed here; the log file is
                // not renamed on this path.
                this._logic.Manager?.Dispose();
            }

            if (rc != 0)
            {
                // The code is logged by its enum name; for example, 2 appears as MappingFileError.
                _log.Error($"{(LoggerErrors)rc}");
            }

            DisconnectDevice();

            return rc;
        }
        public void StopLogger()
        {
            _log.Info("Stop Logger called");
            _stopLoggerEvent?.Set();
        }
        private bool VerifyMappingFilesExistence(out int rc)
        {
            if (TryGetInputFilesFromToolBoxOneFolder(out rc, InputFileType.MappingFiles))
            {
                _logic.MappingFilesPaths = this._options.MappingFilesPaths;
            }
            else
            {
                return false;
            }
            // Stops at the first empty or missing path and reports that one.
            foreach (var mappingFilePath in this._options.MappingFilesPaths)
            {
                if (string.IsNullOrWhiteSpace(mappingFilePath) || !File.Exists(mappingFilePath))
                {
                    _log.Error("Invalid mapping file path " + mappingFilePath);
                    rc = (int)LoggerErrors.MappingFileError;
                    break;
                }
            }

            return rc == 0;
        }
        private bool TryGetInputFilesFromToolBoxOneFolder(out int rc, InputFileType inputFileType)
        {
            rc = 0;
            // Only *.xml files directly in the current directory are searched. Matching uses
            // Contains on the full path, so a longer file name or a directory name that contains
            // the wanted name also matches.
            var folderFiles = Directory.GetFiles(Directory.GetCurrentDirectory(), "*.xml").ToList();

            switch (inputFileType)
            {
                case InputFileType.LoggerSevirityFile:
                    _log.Error($"Going to get logger sevirity Files from ToolBoxOne folder: " + Directory.GetCurrentDirectory() + " , search pattern: *.xml"); 
                    if (_options.SevrityFilterFilePath == null)
                    {
                        // Find returns the first match or null, so when there are several
                        // candidates, the order from GetFiles decides.
                        _options.SevrityFilterFilePath = folderFiles.Find(x => x.Contains("LoggerSevirityFilter.xml"));
                    }
                    if (_options.SevrityFilterFilePath == null)
                    {
                        _log.Error("No input files at ToolBoxOne folder: " + Directory.GetCurrentDirectory() + " , search pattern:LoggerSevirityFilter.xml");
                        rc = (int)LoggerErrors.SeverityFilterFileError;
                        _telemetryClient?.TrackEvent("MissingFiles");
                    }
                    break;
                case InputFileType.MappingFiles:
                    _log.Error($"Going to get mapping Files from ToolBoxOne folder: " + Directory.GetCurrentDirectory() + " , search pattern: *.xml");
                    if (_options.MappingFilesPaths == null)
                    {
                        // A list that was supplied explicitly, even an empty one, is kept as it is
                        // and then checked by count.
                        _options.MappingFilesPaths = folderFiles.FindAll(x => x.Contains("NCPLoggerMessages.xml") || x.Contains("TelemetryMW.xml"));
                    }
                    if (_options.MappingFilesPaths.Count == 0)
                    {
                        _log.Error("No input mapping files at ToolBoxOne folder: " + Directory.GetCurrentDirectory() + " , search pattern: NCPLoggerMessages.xml || TelemetryMW.xml");
                        rc = (int)LoggerErrors.MappingFileError;
                        _telemetryClient?.TrackEvent("MissingFiles");
                    }
                    break;
                default:
                    break;
            }

            _telemetryClient?.Flush();

            return rc == 0;
        }

        private bool ValidateOptions(out int rc)
        {
            rc = 0;
            // Telemetry needs no extra input, and AuditLog needs a severity file that is given or
            // found. Any other enum value throws, which Execute turns into Fatal.
            switch (_source)
            {
                case null:
                    _log.Error("Unknown logs source: " + _options.LogsSource);
                    rc = (int)LoggerErrors.UnknownLogsSource;
                    break;
                case MessageProviderSources.Telemetry:
                    break;
                case MessageProviderSources.AuditLog:

                    if (!TryGetInputFilesFromToolBoxOneFolder(out rc, InputFileType.LoggerSevirityFile))
                    {
                        break;
                    }

                    this._logic.SevrityFilterFilePath = this._options.SevrityFilterFilePath;
                    break;
                default:
                    throw new ArgumentOutOfRangeException($"Unknown MessagseProviderSource {_source}");
            }

            return rc == 0;
        }
        private static void WaitForUserQuitKeyOrStopCalled()
        {
            TimeSpan checkForStopEvent = TimeSpan.FromSeconds(1);
            // The timer polls the console once a second on a pool thread, because the calling
            // thread is blocked in WaitOne.
            var timer = new Timer(CheckStatus, _stopLoggerEvent, checkForStopEvent, checkForStopEvent);

            _stopLoggerEvent.WaitOne();
            timer.Dispose();
        }

        private void WaitForTimeoutExpired()
        {
            // WaitOne returns false when the period runs out and true when StopLogger signals
            // first.
            if (_stopLoggerEvent.WaitOne(_options.CapturingTimeout) == false)
            {
                _log.Info("Timer Expired");
            }
        }

        private static void CheckStatus(object autoResetEvent)
        {
            try
            {
                if (Console.KeyAvailable)
                {
                    // ReadKey(true) does not echo the key; any other key is consumed and ignored.
                    if (Console.ReadKey(true).KeyChar == LoggerLogic.QUIT_CHAR)
                    {
                        (autoResetEvent as AutoResetEvent).Set();
                    }
                }
            }
            // Ctrl + Break does not cause a console window to close automatically 
            // if CheckStatus is called before, and start raising exception when ReadKey is called
            catch
            {
            }
        }
    }
}
