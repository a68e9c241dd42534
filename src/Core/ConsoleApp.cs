using System;
using System.Reflection;
using System.Threading;
using Serilog;
using Serilog.Events;

namespace CydeRex.Core
{
    /// <summary>
    /// Sets up logging for a console program and guards it against a second instance.
    /// </summary>
    public sealed class ConsoleApp : IDisposable
    {
        readonly string _name = Assembly.GetEntryAssembly().GetName().Name;
        Mutex _mutex = null;
        bool _ownsMutex = false;

        /// <summary>
        /// args are not read here. Unless quiet, Debug lines reach the console too.
        /// </summary>
        public ConsoleApp(string[] args, bool quiet)
        {
            // The logger is left open on Dispose, so that an error logged after the using block
            // still reaches the console.
            Log.Logger = new LoggerConfiguration()
                .MinimumLevel.Is(quiet ? LogEventLevel.Information : LogEventLevel.Debug)
                .WriteTo.Console()
                .CreateLogger();
        }

        /// <summary>
        /// Takes the system-wide mutex named after this program. Returns false when another
        /// instance holds it.
        /// </summary>
        public bool AcquireMutex()
        {
            _mutex = new Mutex(false, @"Global\" + _name);
            try
            {
                _ownsMutex = _mutex.WaitOne(0);
            }
            catch (AbandonedMutexException)
            {
                // An earlier instance ended without releasing it; the mutex is ours now.
                _ownsMutex = true;
            }
            if (!_ownsMutex)
                Log.Warning("Another instance of {0} is already running", _name);
            return _ownsMutex;
        }

        public void Dispose()
        {
            if (_ownsMutex)
                _mutex.ReleaseMutex();
            _mutex?.Dispose();
        }
    }
}
