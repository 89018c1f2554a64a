/*
 * Configures and runs message capture through a MessagesManager, then tidies the tool's own log
 * file at shutdown. A caller sets the public properties and calls SetLogsLocationAndName,
 * ConfigureLogger, StartCaptureLogs and CloseLogger, in that order. ConfigureLogger parses the
 * optional severity XML into _severitiesFilter, creates Manager, applies telemetry settings, and
 * sends only the filters whose module ids the device reports. Each step reports through a bool and
 * an rc code from LoggerErrors, where 0 means success. The _setLogsLocationAndName flag links the
 * output-path setup to shutdown: the default log file is renamed with a timestamp only when no
 * custom path took effect.
 */
using MessagesManagement;
using MessagesManagement.Wrappers.Interfaces;
using Messaging.Providing;
using NCPTransport;
using NLog;
using NLog.Targets;
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Xml.Linq;
using TelmetryInfra;

namespace Digitizer.LoggerTool
{
    public class LoggerLogic
    {
        private readonly HostTelemetryClient mTelemetryClient;
        /// <summary>
        /// Filters parsed from the XML file. This stays null when no file path is set, and
        /// ConfigureSeverityFilter then sends nothing.
        /// </summary>
        private IEnumerable<SetSeveritiesParams> _severitiesFilter;
        private readonly static NLog.Logger _log = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Starts true and turns false when no output path is given or applying the path fails;
        /// CloseLogger renames the default log file only in that false case.
        /// </summary>
        private bool _setLogsLocationAndName = true;

        /// <summary>
        /// Key that ends an open-ended capture; the executor compares the typed char exactly, so an
        /// uppercase Q does not match.
        /// </summary>
        public const char QUIT_CHAR = 'q';

        public byte DeviceIndex { get; set; }
        public MessageProviderSources Source { get; set; }
        public string SevrityFilterFilePath { get; set; }
        public IList<string> MappingFilesPaths { get; set; }
        /// <summary>
        /// Milliseconds; 0 means no timer. In this class it only changes the start message.
        /// </summary>
        public int CapturingTimout { get; set; }
        /// <summary>
        /// TelemetryActivity, TelemetrySending and TelemetrySendingTimeout must be all set or all
        /// null, as checked in ConfigureTelemetryActivity.
        /// </summary>
        public byte? TelemetryActivity { get; set; }
        public byte? TelemetrySending { get; set; }
        public uint? TelemetrySendingTimeout { get; set; }
        /// <summary>
        /// Null until ConfigureLogger reaches CreateManager, and still null if creation fails;
        /// StartCaptureLogs uses it without a null check.
        /// </summary>
        public MessagesManagement.MessagesManager Manager { get; private set; }

        public LoggerLogic(HostTelemetryClient telemetryClient)
        {
            this.mTelemetryClient = telemetryClient;
        }

        /// <summary>
        /// Steps run in order and stop at the first failure, leaving rc at that step's error; the
        /// filter file, when one is set, is parsed before the manager exists, but filters are sent
        /// only after it is created.
        /// </summary>
        public bool ConfigureLogger(ref AccessNcpTransport device, out int rc, ref List<IWrapper> wrapList) 
        {
            rc = 0;

            if (this.SevrityFilterFilePath != null && !SetSeveritiesFilter(out rc))
            {
                return false;
            }

            if (!CreateManager(ref device, out rc, ref wrapList))
            {
                return false;
            }

            if (!ConfigureTelemetryActivity(out rc, this.TelemetryActivity, this.TelemetrySending, this.TelemetrySendingTimeout))
            {
                return false;
            }

            if (!ConfigureSeverityFilter(out rc))
            {
                return false;
            }

            return true;         
        }

        /// <summary>
        /// Runs only when a filter path is set; telemetry may run without one.
        /// </summary>
        private bool SetSeveritiesFilter(out int rc)
        {
            rc = 0;

            try
            {
                var doc = XDocument.Load(this.SevrityFilterFilePath);
                // Every element named Filter, at any depth, yields one entry. Each attribute drops
                // its first two characters and is read as hex, so ModuleId "0x1F" becomes 31; Mode
                // takes only the two characters after the prefix, so "0x0123" gives 0x01. A
                // missing attribute or non-hex text throws and is caught below. ToList runs the
                // query at once, so errors surface inside this try.
                _severitiesFilter = doc
                                    .Descendants()
                                    .Where(descendant => descendant.Name == "Filter")
                                    .Select(descendant => new SetSeveritiesParams
                                                                {
                                                                    ModuleId = Convert.ToByte(descendant.Attribute("ModuleId").Value.Substring(2), 16),
                                                                    Severity = Convert.ToByte(descendant.Attribute("Severity").Value.Substring(2), 16),
                                                                    Mode = Convert.ToByte(descendant.Attribute("Mode").Value.Substring(2, 2), 16)
                                                                })
                                    .ToList();
                return true;
            }
            catch (Exception ex)
            {
                // Load, parse and conversion errors all map to the same code; the exception goes
                // both to the log and to telemetry.
                rc = (int)LoggerErrors.SeverityFilterFileError;
                _log.Error(string.Format("{0} reading failed\n{1}", SevrityFilterFilePath, ex));
                mTelemetryClient.TrackException(ex);
                return false;
            }
        }

        private bool CreateManager(ref AccessNcpTransport device, out int rc, ref List<IWrapper> wrapList)
        {
            rc = 0;

            Manager = MessagesManagement.MessagesManager.Create(ref device,
                                                                this.Source,
                                                                wrapList,
                                                                this.MappingFilesPaths,
                                                                this.DeviceIndex);
            // A null manager is the only failure checked; otherwise rc stays 0.
            if (Manager == null)
            {
                rc = (int)LoggerErrors.MessagesManagerCreationFailure;
            }

            return rc == 0;
        }

        private bool ConfigureTelemetryActivity(out int rc, byte? telemetryActivity, byte? telemetrySending, uint? telemetrySendingTimeout)
        {
            rc = 0;

            var configurationParams = new[] { telemetryActivity, telemetrySending, telemetrySendingTimeout };
            // The array's element type is uint?, which byte? widens to, and it is used only for
            // counting. For example, activity 1, sending 1 and a null timeout give a count of 2,
            // which is below 3 and fails; all three null give 0, which skips configuration with
            // success.
            var numberOfTelemetryConfigurationParams = configurationParams.Count(value => value != null);
            if (numberOfTelemetryConfigurationParams != 0)
            {
                // A partial set is rejected. A manager without an ActivityConfigurator skips
                // configuration and still succeeds.
                if (numberOfTelemetryConfigurationParams < configurationParams.Count())
                {
                    rc = (int)LoggerErrors.InvalidTelemetryConfigurationValues;
                }
                else if (Manager.ActivityConfigurator != null)
                {
                    _log.Info(string.Format("Configuring telemetry activity: {0}={1}, {2}={3}, {4}={5}",
                                            nameof(telemetryActivity), telemetryActivity,
                                            nameof(telemetrySending), telemetrySending,
                                            nameof(telemetrySendingTimeout), telemetrySendingTimeout));

                    // The count check above guarantees that all three have values, so .Value does
                    // not throw.
                    if (Manager.ActivityConfigurator.Configure(telemetryActivity.Value, telemetrySending.Value, telemetrySendingTimeout.Value))
                    {
                        _log.Info("Telemetry activity configuration completed successfully");
                    }
                    else
                    {
                        rc = (int)LoggerErrors.TelemetryActivityConfigurationFailure;
                    }
                }
            }

            return rc == 0;
        }


        private bool ConfigureSeverityFilter(out int rc)
        {
            rc = 0;

            // AuditLog capture cannot proceed without a filter file; Telemetry capture can.
            if (SevrityFilterFilePath == null && Source == MessageProviderSources.AuditLog)
            {
                _log.Info("Please supply severity filter file");
                rc = (int)LoggerErrors.SeverityFilterSetConfigurationError;
                return false;
            }

            #region set severities
            // No filters, an empty file, or a manager without a Filter skips the whole region and
            // returns success.
            if (_severitiesFilter != null && _severitiesFilter.Any() && Manager.Filter != null)
            {
                _log.Info("Configuring severity filter");
                foreach (var filter in _severitiesFilter)
                {
                    _log.Info($"{nameof(filter.ModuleId)}=0x{filter.ModuleId:X2}, " +
                              $"{nameof(filter.Severity)}=0x{filter.Severity:X2}, " +
                              $"{nameof(filter.Mode)}=0x{filter.Mode:X2}");
                }

                List<GetSeveritiesParams> getSeveritiesParamsList;

                // The device's current settings are read only to learn which module ids it knows.
                if (Manager.Filter.GetSeverities(out getSeveritiesParamsList) && getSeveritiesParamsList != null)
                {
                    _log.Info("Get severities filter configuration completed successfully");

                    // check if fw supports modules id's from the file
                    var fwIds = getSeveritiesParamsList.Select(filter => filter.ModuleId);
                    // For example, file ids 1, 2 and 5 with device ids 1, 2 and 3 send only the
                    // entries for 1 and 2, and the entry for 5 is dropped without an error.
                    // Duplicate ids in the file are all kept.
                    var supportedModuleIdsFilters = _severitiesFilter
                                                    .Where(filter => fwIds.Contains(filter.ModuleId))
                                                    .ToArray();

                    // FW supports one or more Ids from the user input file
                    if (supportedModuleIdsFilters.Any())
                    {
                        _log.Info("Setting Module Ids " + string.Join(", ", supportedModuleIdsFilters.Select(filter => filter.ModuleId)));
                        if (Manager.Filter.SetSeverities(supportedModuleIdsFilters))
                        {
                            _log.Info("Severities filter configuration completed successfully");
                        }
                        else
                        {
                            // not expected
                            _log.Error("SetSeverities failed");
                            rc = (int)LoggerErrors.SeverityFilterSetConfigurationError;
                        }
                    }
                    else // none of the modules in the input file is contained in the fw
                    {
                        _log.Error("No severity to set is contained in the FW");
                        rc = (int)LoggerErrors.SeverityFilterSetConfigurationError;
                    }
                }
                else // not expected
                {
                    _log.Error("GetSeverities failed");
                    rc = (int)LoggerErrors.SeverityFilterGetConfigurationError;
                }
            }
            #endregion set severities

            return rc == 0;
        }

        public bool StartCaptureLogs(out int rc)
        {            
            var exitingMessage = $"Logs capturing started, press {LoggerLogic.QUIT_CHAR} to exit";
            // A nonzero timeout replaces the quit-key hint, because the executor then waits on the
            // timer instead of the keyboard.
            if (CapturingTimout != 0)
            {
                exitingMessage = $"Waiting timer set to {CapturingTimout} ms";
            }
            rc = 0;
            // ConfigureLogger must succeed first, because Manager is used here without a null
            // check.
            if (Manager.Start())
            {
                _log.Info(exitingMessage);
            }
            else
            {
                rc = (int)LoggerErrors.LogsCapturingFailToStart;
            }

            return rc == 0;
        }


        public bool CloseLogger(out int rc)  
        {
            // Renaming runs only when logs went to the default location. The manager is disposed
            // either way, even when renaming fails.
            if (!_setLogsLocationAndName)
            {
                RenameLogFileName(out rc);
            }
            else
            {
                rc = 0;
            }

            Manager?.Dispose();
            return rc == 0;
        }

        public void SetLogsLocationAndName(string nLogTargetName, string loggerOutputLogFilePath = "")
        {
            if (string.IsNullOrEmpty(loggerOutputLogFilePath))
            {
                _setLogsLocationAndName = false;
                return;
            }
            try
            {
                // A missing target, or one that is not a FileTarget, throws here and lands in the
                // catch, which leaves logging at its default file. A relative path resolves
                // against the current directory, and ReconfigExistingLoggers makes loggers that
                // already exist pick up the new file name.
                FileTarget target = (FileTarget)LogManager.Configuration.FindTargetByName(nLogTargetName);
                target.FileName = Path.GetFullPath(loggerOutputLogFilePath);
                LogManager.ReconfigExistingLoggers();
            }
            catch (Exception ex)
            {
                _log.Error(ex.Message);
                _setLogsLocationAndName = false;
                mTelemetryClient.TrackException(ex);
            }
        }

        private void RenameLogFileName(out int rc)
        {
            rc = 0;
            var dirPath = Directory.GetCurrentDirectory();
            var oldName = Path.Combine(dirPath, "DigitizerLogs", "Log.txt");
            // The name carries the current local time to the second, so two closes within the same
            // second produce the same name.
            var newName = Path.Combine(dirPath, "DigitizerLogs", $"Log_{DateTime.Now:yyyyMMdd_HHmmss}.txt");

            if(!File.Exists(oldName))
            {
                _log.Info($"Log.txt file not exist at the log folder");
                return;
            }

            // File.Move throws when the destination exists, so an older file with the same stamp
            // is removed first.
            if (File.Exists(newName))
            {
                File.Delete(newName);
            }

            try
            {
                File.Move(oldName, newName);
                File.Delete(oldName);
            }
            catch (Exception ex)
            {
                rc = (int)LoggerErrors.ErrorRenamingLogFile;
                _log.Error(ex.Message ?? "");
                mTelemetryClient.TrackException(ex);                
            }
        }
    }
}
