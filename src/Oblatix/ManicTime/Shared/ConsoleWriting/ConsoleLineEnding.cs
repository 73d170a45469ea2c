/*
 * Says whether a written console entry ends its line or not.
 */
namespace Oblatix.ManicTime.Shared.ConsoleWriting
{
    public enum ConsoleLineEnding
    {
        None,
        EndOfLine
    }
}
