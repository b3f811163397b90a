/*
 * Holds the enum values used by world entries, plus a Json.NET resolver that lowercases property
 * names.
 */
using Newtonsoft.Json.Serialization;
using System.Net.Http;
using System.IO.Compression;
using System.Windows;
using Launcher.assets;

namespace Launcher.assets
{
    public class Enums
    {
        public class ContractResolverToLower : DefaultContractResolver
        {
            /// <summary>
            /// Maps each member name to lowercase; for example, ClientVersion becomes
            /// clientversion.
            /// </summary>
            protected override string ResolvePropertyName(string name)
            {
                return name.ToLower();
            }
        }

        public enum WorldRegions
        {
            /// <summary>
            /// Integer values in JSON map to these explicit numbers, so renumbering changes how
            /// existing data is read.
            /// </summary>
            Brazil = 0,
            Europe = 1,
            NorthAmerica = 2,
        }

        public enum WorldTypes
        {
            GlobalRetro = 0,
            GlobalOptional = 1,
            GlobalOpen = 2,
            GlobalHardcore = 3,
            GlobalTeleportRetro = 4,
            GlobalTeleportOptional = 5,
            GlobalTeleportOpen = 6,
            GlobalTeleportHardcore = 7,
        }
    }
}
