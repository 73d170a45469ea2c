/*
 * Immutable record holding a domain name; two instances are equal when their Name values match.
 */
namespace Oblatix.ManicTime.Server.ActiveDirectory
{
    public record ActiveDirectoryDomain(string Name);
}
