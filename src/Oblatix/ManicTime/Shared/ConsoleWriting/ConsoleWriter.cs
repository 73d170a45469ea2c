/*
 * Sends informational messages, each ending its line, to one shared output as Output entries.
 */
namespace Oblatix.ManicTime.Shared.ConsoleWriting
{
    public static class ConsoleWriter
    {
        private static readonly IConsoleWriterOutput Output = new JsonSerializedConsoleWriterOutput();

        public static void Info(string message) => Output.Write(ConsoleWriterEntryType.Output, message, ConsoleLineEnding.EndOfLine);
    }
}
