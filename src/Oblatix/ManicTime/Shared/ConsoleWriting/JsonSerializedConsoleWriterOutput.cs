/*
 * Writes console output as one JSON object per line, with Type and Message properties. Partial
 * entries are buffered until a Full line ending arrives, and only Error and Info entries are
 * emitted; every other type is dropped.
 */
using System;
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
            // The lock keeps concurrent writers from interleaving fragments in the shared buffer.
            lock (_syncRoot)
            {
                if (entryType != ConsoleWriterEntryType.Error && entryType != ConsoleWriterEntryType.Info)
                {
                    return;
                }

                // Example: "Loading" written with None, then "done" written with Full, prints one
                // object whose Message is "Loadingdone".
                _continueOutputBuffer.Append(entry);
                switch (lineEnding)
                {
                    case ConsoleLineEnding.Full:
                        Console.WriteLine(JsonConvert.SerializeObject(new { Type = entryType.ToString(), Message = _continueOutputBuffer.ToString() }));
                        _continueOutputBuffer.Clear();
                        break;
                    case ConsoleLineEnding.None: break;
                    default: throw new ArgumentOutOfRangeException(nameof(lineEnding), lineEnding, null);
                }
            }
        }
    }
}
