// Stand-in for LANDETRO.Common.Logging, which can't be had here: ILogger with the calls this library
// makes and LogManager.GetLogger. Each message goes to standard error as "LEVEL logger: message",
// formatted only when arguments are given.
using System;

namespace LANDETRO.Common.Logging
{
    public interface ILogger
    {
        void Error(string message);
        void ErrorFormat(string format, params object[] args);
        void Warn(string format, params object[] args);
        void Info(string format, params object[] args);
        void InfoFormat(string format, params object[] args);
    }

    public static class LogManager
    {
        public static ILogger GetLogger(string name)
        {
            return new ConsoleLogger(name);
        }

        private class ConsoleLogger : ILogger
        {
            private readonly string _name;

            public ConsoleLogger(string name)
            {
                _name = name;
            }

            public void Error(string message)
            {
                Write("ERROR", message);
            }

            public void ErrorFormat(string format, params object[] args)
            {
                Write("ERROR", format, args);
            }

            public void Warn(string format, params object[] args)
            {
                Write("WARN", format, args);
            }

            public void Info(string format, params object[] args)
            {
                Write("INFO", format, args);
            }

            public void InfoFormat(string format, params object[] args)
            {
                Write("INFO", format, args);
            }

            private void Write(string level, string format, params object[] args)
            {
                var message = args.Length == 0 ? format : string.Format(format, args);
                Console.Error.WriteLine(level + " " + _name + ": " + message);
            }
        }
    }
}
