namespace Oblatix.ManicTime.Shared.Users
{
    public static class UserSourceExtensions
    {
        /// <summary>Lock keys for work on user sources as a whole (not on one user).</summary>
        public enum UserSourceKey
        {
            Default
        }
    }
}
