using Oblatix.ManicTime.Shared.Logging;

namespace Oblatix.ManicTime.Shared.AppSettings
{
    public static class DeploymentFileHelper
    {
        /// <summary>
        /// The deployment file keeps its server password encrypted with CipherEngine. For display the password is left out
        /// (it is not sent to the browser); otherwise it is given back in clear.
        /// </summary>
        public static void PreparePassword(DeploymentFileDto? deploymentFile, bool forDisplay)
        {
            var server = deploymentFile?.Server;
            if (server?.Password == null)
                return;
            server.Password = forDisplay ? null : CipherEngine.Decrypt(server.Password);
        }

        /// <summary>Notes in the log a settings part that is not set; callers go on with their defaults (a fresh server has none).</summary>
        public static void EnsureNotNull<T>(T? value)
        {
            if (value == null)
                ApplicationLog.WriteInfo(typeof(T).Name + " is not set; using the defaults.");
        }
    }
}
