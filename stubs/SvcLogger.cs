// Stand-in for the host's service logger: each entry is one line on the console.
using System;

namespace Intel.DCA.Common
{
    public class SvcLogger
    {
        public enum LogLevel { WARNING, EXCEPTION }

        public void Log(LogLevel level, string text)
        {
            Console.WriteLine(level + ": " + text);
        }
    }
}
