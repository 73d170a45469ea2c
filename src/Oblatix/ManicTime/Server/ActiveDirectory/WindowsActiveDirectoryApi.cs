/*
 * Lists the current forest's domain names, disposing the forest and each domain once its name is
 * read.
 */
using System.DirectoryServices.ActiveDirectory;
using System.Runtime.Versioning;

namespace Oblatix.ManicTime.Server.ActiveDirectory
{
    /// <summary>The domains of the machine's Active Directory forest (Windows only).</summary>
    [SupportedOSPlatform("windows")]
    public class WindowsActiveDirectoryApi : IActiveDirectoryApi
    {
        public ActiveDirectoryDomain[] GetDomains()
        {
            using var forest = Forest.GetCurrentForest();
            // ToArray runs the query before the forest's using block ends and disposes it.
            return forest.Domains.Cast<Domain>().Select(d =>
            {
                using (d)
                    return new ActiveDirectoryDomain(d.Name);
            }).ToArray();
        }
    }
}
