/*
 * Routes every console write, Console.WriteLine included, to one replaceable IConsoleWriterOutput,
 * marking each entry as info or error and passing its line ending separately. Initialize sets the
 * output and, on its first call only, puts two RedirectingWriter instances in place of Console.Out
 * and Console.Error, keeping the original streams. Each redirected write goes through Write, which
 * calls the output. A thread-static flag detects the output writing to the console itself, and
 * that nested text goes straight to the kept stream, so the output never recurses.
 */
using System.Text;

namespace Oblatix.ManicTime.Shared.ConsoleWriting;

public enum ConsoleWriterEntryType
{
    Info,
    Error
}

public enum ConsoleLineEnding
{
    None,
    Full
}

public interface IConsoleWriterOutput
{
    void Write(ConsoleWriterEntryType entryType, string entry, ConsoleLineEnding lineEnding);
}

/// <summary>
/// Writes each entry as plain text.
/// </summary>
public class PlainConsoleWriterOutput : IConsoleWriterOutput
{
    public void Write(ConsoleWriterEntryType entryType, string entry, ConsoleLineEnding lineEnding)
    {
        // After Initialize these are the redirecting writers, but ConsoleWriter.Write has set the
        // thread's flag, so the text falls through to the original streams.
        var writer = entryType == ConsoleWriterEntryType.Error ? Console.Error : Console.Out;
        writer.Write(lineEnding == ConsoleLineEnding.Full ? entry + Environment.NewLine : entry);
    }
}

/// <summary>
/// Routes everything written to the console, Console.WriteLine included, through one output.
/// While the output itself writes, the console's own streams are used.
/// </summary>
public static class ConsoleWriter
{
    /// <summary>
    /// Kept per thread, so one thread writing through the output does not make another thread's
    /// writes skip it.
    /// </summary>
    [ThreadStatic] private static bool _writing;
    private static IConsoleWriterOutput _output = new PlainConsoleWriterOutput();
    private static TextWriter? _originalOut;
    private static TextWriter? _originalError;

    public static void Initialize(IConsoleWriterOutput output)
    {
        _output = output;
        // Later calls only swap the output, because wrapping again would wrap the redirecting
        // writers and lose the real streams.
        if (_originalOut != null)
            return;
        _originalOut = Console.Out;
        _originalError = Console.Error;
        Console.SetOut(new RedirectingWriter(ConsoleWriterEntryType.Info, _originalOut));
        Console.SetError(new RedirectingWriter(ConsoleWriterEntryType.Error, _originalError));
    }

    public static void Info(string message) => Write(ConsoleWriterEntryType.Info, message, ConsoleLineEnding.Full, _originalOut ?? Console.Out);

    private static void Write(ConsoleWriterEntryType entryType, string entry, ConsoleLineEnding lineEnding, TextWriter original)
    {
        if (_writing)
        {
            original.Write(lineEnding == ConsoleLineEnding.Full ? entry + Environment.NewLine : entry);
            return;
        }

        _writing = true;
        try
        {
            _output.Write(entryType, entry, lineEnding);
        }
        finally
        {
            _writing = false;
        }
    }

    private class RedirectingWriter(ConsoleWriterEntryType entryType, TextWriter original) : TextWriter
    {
        public override Encoding Encoding => original.Encoding;

        public override void Write(char value) => Write(value.ToString());

        public override void Write(string? value)
        {
            if (string.IsNullOrEmpty(value))
                return;
            // With "\r\n" as the newline, "abc\r\n" becomes entry "abc" with a Full ending, while
            // "abc" alone gets None.
            if (value.EndsWith(Environment.NewLine))
                ConsoleWriter.Write(entryType, value[..^Environment.NewLine.Length], ConsoleLineEnding.Full, original);
            else
                ConsoleWriter.Write(entryType, value, ConsoleLineEnding.None, original);
        }

        public override void WriteLine(string? value) => ConsoleWriter.Write(entryType, value ?? "", ConsoleLineEnding.Full, original);

        public override void WriteLine() => WriteLine("");

        public override void Flush() => original.Flush();
    }
}
