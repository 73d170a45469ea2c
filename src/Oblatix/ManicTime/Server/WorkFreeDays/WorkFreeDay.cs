/*
 * The name of a work-free day, which dictionaries key by date.
 */
namespace Oblatix.ManicTime.Server.WorkFreeDays
{
    public record WorkFreeDay(string? Name);
}
