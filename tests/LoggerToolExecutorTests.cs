using CommandLineLocal;
using Digitizer.LoggerTool;
using NLog;
using System;
using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace Digitizer.LoggerTool.Tests
{
    /// <summary>
    /// Each test runs the tool as the start does, in a temp folder of its own that is the current
    /// directory, against a device file written there.
    /// </summary>
    public class LoggerToolExecutorTests : IDisposable
    {
        private readonly string _previousFolder = Directory.GetCurrentDirectory();
        private readonly string _folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        public LoggerToolExecutorTests()
        {
            Directory.CreateDirectory(_folder);
            // The current directory is process-wide, so relative names such as "Device.xml",
            // "Foreign.xml" and "Missing.xml" all resolve inside this test's folder.
            Directory.SetCurrentDirectory(_folder);
            // SetLogsLocationAndName moves the file target for the whole process.
            LogManager.Configuration = LogManager.Configuration.Reload();
            // Module 0x01 starts at severity 0x00, which none of its messages pass (0x01 > 0x00).
            // Telemetry 0x0201 passes module 0x02's 0x01 only while the activity is not 0.
            File.WriteAllText("Device.xml", @"<Device>
                <Module Id=""0x01"" Severity=""0x00""/><Module Id=""0x02"" Severity=""0x01""/>
                <Message Source=""AuditLog"" ModuleId=""0x01"" Id=""0x0101"" Severity=""0x01""/>
                <Message Source=""AuditLog"" ModuleId=""0x01"" Id=""0x0102"" Severity=""0x03""/>
                <Message Source=""Telemetry"" ModuleId=""0x02"" Id=""0x0201"" Severity=""0x01""/></Device>");
            // The path is absolute so it stays valid even if the current directory changes later.
            Environment.SetEnvironmentVariable("NCP_DEVICE_FILE", Path.Combine(_folder, "Device.xml"));
        }

        public void Dispose()
        {
            // The previous directory is restored first, so the folder is no longer the current
            // directory when it is deleted along with its logs and inputs.
            Directory.SetCurrentDirectory(_previousFolder);
            Directory.Delete(_folder, true);
        }

        [Fact]
        public void AuditLogCaptureWritesTheMappedMessagesThatPassTheFilter()
        {
            // The filter raises module 0x01 to 0x02, so 0x0101 ("Pen down", severity 0x01) passes
            // and 0x0102 ("Pen hover", severity 0x03) does not.
            var inputs = WriteInputs(Path.Combine(_folder, "inputs"));
            var logPath = Path.Combine(_folder, "out", "Capture.txt");

            Assert.Equal(0, Run("--LogsSource", "AuditLog",
                                "--AuditLogSevrityFilterFilePath", Path.Combine(inputs, "LoggerSevirityFilter.xml"),
                                "--MappingFilesPaths", Path.Combine(inputs, "NCPLoggerMessages.xml") + "," + Path.Combine(inputs, "TelemetryMW.xml"),
                                "--LoggerCapturingTimout", "300",
                                "--LoggerOutputLogFilePath", logPath));

            var log = File.ReadAllText(logPath);
            Assert.Contains("Pen down", log);
            Assert.DoesNotContain("Pen hover", log);
        }

        [Fact]
        public void AuditLogCaptureFindsItsInputsInTheCurrentFolderAndRenamesTheLog()
        {
            WriteInputs(_folder);

            // No input paths are given, yet "Pen down" can only appear if the filter file in the
            // current folder raised module 0x01 above 0x00.
            Assert.Equal(0, Run("--LogsSource", "AuditLog", "--LoggerCapturingTimout", "300"));

            var logs = Path.Combine(_folder, "DigitizerLogs");
            Assert.False(File.Exists(Path.Combine(logs, "Log.txt")));
            var log = Assert.Single(Directory.GetFiles(logs, "Log_*.txt"));
            Assert.Contains("Pen down", File.ReadAllText(log));
        }

        [Theory]
        [InlineData("1", true)]
        [InlineData("0", false)]
        public void TelemetryCaptureLogsTheMappedMessagesWhileTheActivityIsOn(string activity, bool logged)
        {
            WriteInputs(_folder);
            var logPath = Path.Combine(_folder, "Telemetry.txt");

            // Module 0x02's severity 0x01 admits 0x0201 only while the device keeps a nonzero
            // activity, so activity "0" must leave "Battery level" out.
            Assert.Equal(0, Run("--LogsSource", "Telemetry",
                                "--TelemetryActivity", activity, "--TelemetrySending", "1", "--TelemetrySendingTimeout", "100",
                                "--LoggerCapturingTimout", "300",
                                "--LoggerOutputLogFilePath", logPath));

            Assert.Equal(logged, File.ReadAllText(logPath).Contains("Battery level"));
        }

        [Fact]
        public async Task CaptureWithoutTimeoutEndsOnStopLogger()
        {
            WriteInputs(_folder);
            var options = Parse("--LogsSource", "AuditLog");
            var executor = new LoggerToolExecutor();

            // Run blocks for the whole capture, so it runs on the thread pool while the test waits
            // and then calls StopLogger.
            var capture = Task.Run(() => executor.Run(options));
            await Task.Delay(500);
            Assert.False(capture.IsCompleted);
            executor.StopLogger();

            // WhenAny against a 5000 ms delay bounds the wait, so a capture that ignores
            // StopLogger fails the test instead of hanging it.
            Assert.Same(capture, await Task.WhenAny(capture, Task.Delay(5000)));
            Assert.Equal(0, await capture);
        }

        [Fact]
        public void FailuresEndWithTheirLoggerError()
        {
            WriteInputs(_folder);
            File.WriteAllText("Foreign.xml", @"<LoggerSevirityFilter><Filter ModuleId=""0x09"" Severity=""0x01"" Mode=""0x01""/></LoggerSevirityFilter>");
            File.WriteAllText("Bad.xml", @"<LoggerSevirityFilter><Filter ModuleId=""0xZZ"" Severity=""0x01"" Mode=""0x01""/></LoggerSevirityFilter>");

            Assert.Equal((int)LoggerErrors.UnknownLogsSource, Run("--LogsSource", "Nope"));
            Assert.Equal((int)LoggerErrors.MappingFileError, Run("--LogsSource", "AuditLog", "--MappingFilesPaths", "Missing.xml"));
            // Module 0x09 is not in Device.xml, so AccessNcpTransport.SetSeverity returns false
            // for it.
            Assert.Equal((int)LoggerErrors.SeverityFilterSetConfigurationError, Run("--LogsSource", "AuditLog", "--AuditLogSevrityFilterFilePath", "Foreign.xml"));
            Assert.Equal((int)LoggerErrors.MessagesManagerCreationFailure, Run("--LogsSource", "AuditLog", "-s", "1"));
            Assert.Equal((int)LoggerErrors.InvalidTelemetryConfigurationValues, Run("--LogsSource", "Telemetry", "--TelemetryActivity", "1", "--TelemetrySending", "1"));
            // "0xZZ" is not hexadecimal, so the filter file itself can't be read.
            Assert.Equal((int)LoggerErrors.SeverityFilterFileError, Run("--LogsSource", "AuditLog", "--AuditLogSevrityFilterFilePath", "Bad.xml"));
            // This runs last because it removes the device for every later call in this test. With
            // a null path, Open's load fails and it returns null.
            Environment.SetEnvironmentVariable("NCP_DEVICE_FILE", null);
            Assert.Equal((int)LoggerErrors.DeviceConnectionError, Run("--LogsSource", "AuditLog"));
        }

        private static string WriteInputs(string folder)
        {
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "LoggerSevirityFilter.xml"),
                              @"<LoggerSevirityFilter><Filter ModuleId=""0x01"" Severity=""0x02"" Mode=""0x01""/></LoggerSevirityFilter>");
            File.WriteAllText(Path.Combine(folder, "NCPLoggerMessages.xml"),
                              @"<Messages><Message Id=""0x0101"" Text=""Pen down""/><Message Id=""0x0102"" Text=""Pen hover""/></Messages>");
            File.WriteAllText(Path.Combine(folder, "TelemetryMW.xml"),
                              @"<Messages><Message Id=""0x0201"" Text=""Battery level""/></Messages>");
            return folder;
        }

        private static LoggerToolOption Parse(params string[] args)
        {
            var options = new LoggerToolOption();
            // The parser's error becomes the assertion message, so a bad argument list shows why
            // it failed.
            Assert.True(Parser.ParseArguments(args, options, out var error), error);
            return options;
        }

        private static int Run(params string[] args)
        {
            // A new executor is used for each call, so the checks in
            // FailuresEndWithTheirLoggerError share no tool state.
            return new LoggerToolExecutor().Run(Parse(args));
        }
    }
}
