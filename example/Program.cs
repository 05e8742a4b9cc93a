using System;
using System.IO;
using MovieMaker.Config.ITF;
using MovieMaker.Config.Model;
using MovieMaker.LogFactory.ITF;
using MovieMaker.LogFactory.Impl.Log4Net;

namespace MovieMaker.LogFactory.Example
{
    /// <summary>
    /// Reads "&lt;LogType&gt; &lt;text&gt;" lines from standard input and logs each through
    /// Log4NetImpl into the folder of the first argument.
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: <log folder> [<DevelopDebug switch>] < entries");
                return 2;
            }
            // log4net takes a relative folder from the program's base directory, not the working one.
            using (Log4NetImpl logger = new Log4NetImpl(Path.GetFullPath(args[0]), new ArgsConfig(args.Length > 1 ? args[1] : null)))
            {
                ILog log = logger;
                string line;
                while ((line = Console.ReadLine()) != null)
                {
                    int space = line.IndexOf(' ');
                    string typeName = space < 0 ? line : line.Substring(0, space);
                    string text = space < 0 ? string.Empty : line.Substring(space + 1);
                    // Only a member's name is taken, not a number.
                    if (!Enum.TryParse(typeName, out LogType logType) || logType.ToString() != typeName)
                    {
                        Console.Error.WriteLine($"not a LogType, line skipped: {line}");
                        continue;
                    }
                    bool hasException = logType == LogType.Error || logType == LogType.Exception || logType == LogType.Fatal;
                    log.Log(logType, text, hasException ? new Exception(text) : null);
                }
            }
            return 0;
        }
    }

    /// <summary>
    /// The caller's IReadonlyConfig: an AppConfig whose DevelopDebug is the second argument.
    /// </summary>
    class ArgsConfig : IReadonlyConfig
    {
        private readonly AppConfig _appConfig;

        public ArgsConfig(string developDebug)
        {
            _appConfig = new AppConfig { DevelopDebug = developDebug };
        }

        public T Get<T>()
        {
            return (T)(object)_appConfig;
        }
    }
}
