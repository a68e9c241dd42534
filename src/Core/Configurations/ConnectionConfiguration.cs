using System.Configuration;

namespace CydeRex.Core.Configurations
{
    public sealed class ConnectionConfiguration
    {
        /// <summary>
        /// The application database's connection string, the entry "AppDb" of connectionStrings.
        /// </summary>
        public string AppConnectString => ConfigurationManager.ConnectionStrings["AppDb"].ConnectionString;
    }
}
