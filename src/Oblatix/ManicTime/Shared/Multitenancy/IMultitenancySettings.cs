namespace Oblatix.ManicTime.Shared.Multitenancy
{
    public interface IMultitenancySettings
    {
        bool IsEnabled { get; }
        /// <summary>Whether Windows users found by their old DOMAIN\name are renamed to the name the domain gives them now.</summary>
        bool IsWindowsDomainAccountRenamingEnabled { get; }
    }
}
