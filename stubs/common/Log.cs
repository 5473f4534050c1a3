// Stand-in for the outside common library's logger: writes each message, with its level, to standard error.
using System;

namespace allalor.common.log
{
    public static class Log
    {
        public static void Error(string format, params object[] args)
        {
            Console.Error.WriteLine("ERROR " + format, args);
        }

        public static void Fatal(string format, params object[] args)
        {
            Console.Error.WriteLine("FATAL " + format, args);
        }
    }
}
