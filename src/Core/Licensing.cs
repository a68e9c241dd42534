using System.Configuration;
using CydeRex.Settings;

namespace CydeRex.Core
{
    public static class Licensing
    {
        /// <summary>
        /// The install type from the InstallType setting. Only the codes 'SS' and 'HQ' name another
        /// type; a missing or unknown code counts as a single store.
        /// </summary>
        public static StoreType StoreType
        {
            get
            {
                switch (ConfigurationManager.AppSettings["InstallType"])
                {
                    case "SS":
                        return StoreType.SS;
                    case "HQ":
                        return StoreType.HQ;
                    default:
                        return StoreType.Store;
                }
            }
        }
    }
}
