using System;
using Serilog;
using Serilog.Events;

namespace CydeRex.Core
{
    public static class ExceptionHandler
    {
        /// <summary>
        /// Logs ex at level, under message or else the exception's own message. The sink writes the
        /// exception, with its stack, after that line.
        /// </summary>
        public static void Handle(Exception ex, string message, LogEventLevel level)
        {
            Log.Write(level, ex, "{Message}", message ?? ex.Message);
        }
    }
}
