/*
 * Writes console output and error entries to standard output as one JSON object per completed
 * line, with EntryType and Data fields. Text written without a line ending is buffered separately
 * for each entry type and joined to later pieces until an end-of-line write flushes it. A lock
 * keeps concurrent writers from interleaving within the buffers.
 */
using System.Text;
using Newtonsoft.Json;

namespace Oblatix.ManicTime.Shared.ConsoleWriting
{
    public class JsonSerializedConsoleWriterOutput : IConsoleWriterOutput
    {
        private readonly object _syncRoot = new object();
        private readonly StringBuilder _continueOutputBuffer = new StringBuilder();
        private readonly StringBuilder _continueErrorBuffer = new StringBuilder();

        public void Write(ConsoleWriterEntryType entryType, string entry, ConsoleLineEnding lineEnding)
        {
            lock (_syncRoot)
            {
                // Other entry types are dropped without touching either buffer.
                if (entryType != ConsoleWriterEntryType.Output && entryType != ConsoleWriterEntryType.Error)
                    return;

                var buffer = entryType == ConsoleWriterEntryType.Error ? _continueErrorBuffer : _continueOutputBuffer;
                buffer.Append(entry);

                switch (lineEnding)
                {
                    case ConsoleLineEnding.EndOfLine:
                        // Example: Write(Output, "a", None) then Write(Output, "b", EndOfLine)
                        // prints {"EntryType":"Output","Data":"ab"}.
                        System.Console.WriteLine(JsonConvert.SerializeObject(new { EntryType = entryType.ToString(), Data = buffer.ToString() }));
                        buffer.Clear();
                        break;
                    case ConsoleLineEnding.None:
                        break;
                    default:
                        // The entry has already been appended by this point, so it stays in the
                        // buffer when this throws.
                        throw new ArgumentOutOfRangeException(nameof(lineEnding), lineEnding, null);
                }
            }
        }
    }
}
