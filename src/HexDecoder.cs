/*
 * Turns a string of character pairs into bytes, using a character-to-value table built once from a
 * constant string, where each character's value is its index in that string. DecodeHex takes two
 * characters per output byte, and GetByte looks each one up after upper-casing it, throwing on any
 * character the table lacks.
 */
using System;
using System.Linq;

internal static class HexDecoder
{
    private static readonly System.Collections.Generic.Dictionary<char, Byte> CharToByte;

    static HexDecoder()
    {
        var lookupTable = StringConstants.yeq(19269);
        var entries = lookupTable.Select((c, i) => new { Char = c, Value = (Byte)i });

        // ToDictionary throws if the table string repeats a character.
        CharToByte = entries.ToDictionary(h => h.Char, h => h.Value);
    }

    public static byte[] DecodeHex(string text)
    {
        if (text == null)
        {
            return null;
        }

        byte[] bytes = new byte[text.Length / 2];
        for (int i = IntConstants.yew(0); i < text.Length; i += IntConstants.yew(2))
        {
            // The first character becomes the high four bits: values 10 and 3 give 0xA3.
            bytes[i / 2] = (byte)(GetByte(text[i]) << 4 | GetByte(text[i + 1]));
        }

        return bytes;
    }

    private static byte GetByte(char c)
    {
        if (!CharToByte.TryGetValue(char.ToUpper(c), out var value))
        {
            throw new System.ArgumentException($"Character '{c}' is not a valid Base32 character.", StringConstants.yeq(19210));
        }

        return value;
    }
}
