/*
 * Holds one shared App whose Connection reads the configured connection string.
 */
using CydeRex.Core.Configurations;

namespace CydeRex.Core
{
    public sealed class App
    {
        public static App Instance { get; } = new App();

        public ConnectionConfiguration Connection { get; } = new ConnectionConfiguration();
    }
}
