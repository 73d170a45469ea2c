/*
 * The kinds a console entry can have when it is written.
 */
namespace Oblatix.ManicTime.Shared.ConsoleWriting
{
    public enum ConsoleWriterEntryType
    {
        Output,
        Error,
        Verbose
    }
}
