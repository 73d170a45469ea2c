using System.Text;
using Newtonsoft.Json;

namespace Oblatix.ManicTime.Shared.ConsoleWriting
{
    public class JsonSerializedConsoleWriterOutput : IConsoleWriterOutput
    {
        private readonly object _syncRoot = new object();
        private readonly StringBuilder _continueOutputBuffer = new StringBuilder();

        public void Write(ConsoleWriterEntryType entryType, string entry, ConsoleLineEnding lineEnding)
        {
            lock (_syncRoot)
            {
                if (entryType != ConsoleWriterEntryType.Output && entryType != ConsoleWriterEntryType.Error)
                    return;

                _continueOutputBuffer.Append(entry);

                switch (lineEnding)
                {
                    case ConsoleLineEnding.EndOfLine:
                        System.Console.WriteLine(JsonConvert.SerializeObject(new { EntryType = entryType.ToString(), Data = _continueOutputBuffer.ToString() }));
                        _continueOutputBuffer.Clear();
                        break;
                    case ConsoleLineEnding.None:
                        break;
                    default:
                        throw new ArgumentOutOfRangeException(nameof(lineEnding), lineEnding, null);
                }
            }
        }
    }
}
