// The start: does the host program's part (ToolboxOne's) for the Logger tool and no more. It parses
// the arguments into a LoggerToolOption and runs a LoggerToolExecutor with them.
using CommandLineLocal;
using Digitizer.LoggerTool;
using System;

namespace ToolboxOne
{
    public static class Program
    {
        /// <summary>
        /// Exits with the tool's rc: 0 or a LoggerErrors value; -1 when the arguments can't be parsed.
        /// </summary>
        public static int Main(string[] args)
        {
            var options = new LoggerToolOption();
            var tool = new LoggerToolExecutor();
            if (!Parser.ParseArguments(args, options, out var error))
            {
                Console.WriteLine(error);
                Console.WriteLine(tool.ToolDescription);
                Console.WriteLine("Author: " + tool.Author());
                Console.WriteLine(Parser.Usage(options));
                Console.WriteLine(options.SpecificHelp);
                return -1;
            }
            return tool.Run(options);
        }
    }
}
