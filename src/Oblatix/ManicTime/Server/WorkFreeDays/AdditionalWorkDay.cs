/*
 * The name of an additional work day, which dictionaries key by date.
 */
namespace Oblatix.ManicTime.Server.WorkFreeDays
{
    public record AdditionalWorkDay(string? Name);
}
