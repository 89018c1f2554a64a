// Stand-in for the messages library's NLog output: writes each captured line through NLog.
using MessagesManagement.Wrappers.Interfaces;
using NLog;

namespace MessagesManagement.Wrappers
{
    public class NLogWrapper : IWrapper
    {
        /// <summary>
        /// The name of the file target in NLog.config.
        /// </summary>
        public const string NLOG_WRAPPER_TARGET_NAME = "logfile";

        private static readonly Logger _log = LogManager.GetCurrentClassLogger();

        public void Write(string line)
        {
            _log.Info(line);
        }
    }
}
