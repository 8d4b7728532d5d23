/*
 * Converts an OscMessage to and from its binary packet: the address string, then a type tag string
 * that starts with a comma and holds one character per argument, then the arguments in that order.
 * Strings are ASCII, null-terminated and zero-padded to a multiple of four bytes. Int and float
 * arguments are four-byte big-endian words. Encode builds the whole tag string before writing any
 * argument. Decode moves a single offset through the packet and reads each argument by its tag.
 */
using System.Buffers.Binary;
using System.Text;

namespace Rensadex.Transport.OSC;

public static partial class OscCodec
{
    public static byte[] Encode(OscMessage message)
    {
        ArgumentNullException.ThrowIfNull(message);

        using var buffer = new MemoryStream();
        WritePaddedString(buffer, message.Address);

        // The tag string opens with a comma. Decode checks for that comma to find the tag string,
        // and skips it when it reads arguments.
        var typeTags = new StringBuilder(",");
        foreach (var argument in message.Arguments)
        {
            // An argument of any type other than int, float or string throws here, before any
            // argument bytes are written.
            typeTags.Append(argument switch
            {
                int => 'i',
                float => 'f',
                string => 's',
                _ => throw new NotSupportedException($"OSC argument type '{argument.GetType()}' is not supported.")
            });
        }

        WritePaddedString(buffer, typeTags.ToString());
        foreach (var argument in message.Arguments)
        {
            WriteArgument(buffer, argument);
        }

        return buffer.ToArray();
    }

    public static OscMessage Decode(ReadOnlySpan<byte> packet)
    {
        var offset = 0;
        var address = ReadPaddedString(packet, ref offset);
        // A packet that ends right after the address, or whose next byte is not a comma, is
        // rejected before any tags are read.
        if (offset >= packet.Length || packet[offset] != ',')
        {
            throw new FormatException("OSC message is missing its type tag string.");
        }

        var typeTags = ReadPaddedString(packet, ref offset);
        // Index 0 holds the comma, so there is one argument fewer than the tag length; for ",if"
        // that is two arguments.
        var arguments = new List<object>(typeTags.Length - 1);
        for (var index = 1; index < typeTags.Length; index++)
        {
            arguments.Add(typeTags[index] switch
            {
                'i' => ReadInt32(packet, ref offset),
                'f' => ReadFloat32(packet, ref offset),
                's' => ReadPaddedString(packet, ref offset),
                var unsupported => throw new NotSupportedException($"OSC type tag '{unsupported}' is not supported.")
            });
        }

        return new OscMessage(address, arguments);
    }

    private static void WritePaddedString(Stream buffer, string value)
    {
        var bytes = Encoding.ASCII.GetBytes(value);
        buffer.Write(bytes);

        // The +1 makes room for at least one null terminator. For example, "/ab" is 3 bytes and
        // PaddedLength(4) is 4, so one zero byte is written; "/abc" is 4 bytes and PaddedLength(5)
        // is 8, so four zero bytes are written.
        var padding = PaddedLength(bytes.Length + 1) - bytes.Length;
        buffer.Write(new byte[padding]);
    }

    /// <summary>
    /// Writes one value in the form its type tag announced: big-endian int32 or float32, or a
    /// padded string.
    /// </summary>
    private static void WriteArgument(Stream buffer, object argument)
    {
        Span<byte> word = stackalloc byte[4];
        switch (argument)
        {
            case int value:
                BinaryPrimitives.WriteInt32BigEndian(word, value);
                buffer.Write(word);
                break;
            case float value:
                // The float's bits are reinterpreted as an int so they are written in big-endian
                // order, the same way as an int32.
                BinaryPrimitives.WriteInt32BigEndian(word, BitConverter.SingleToInt32Bits(value));
                buffer.Write(word);
                break;
            case string value:
                WritePaddedString(buffer, value);
                break;
        }
    }

    private static string ReadPaddedString(ReadOnlySpan<byte> packet, ref int offset)
    {
        var start = offset;
        // The search starts at the current offset, so the terminator index is relative to start
        // and also gives the string's length.
        var terminator = packet[start..].IndexOf((byte)0);
        if (terminator < 0)
        {
            throw new FormatException("OSC string is not null-terminated.");
        }

        var value = Encoding.ASCII.GetString(packet.Slice(start, terminator));
        // The offset moves past the terminator and its padding, matching WritePaddedString; a
        // 3-character string moves the offset by 4.
        offset = start + PaddedLength(terminator + 1);
        return value;
    }

    private static int ReadInt32(ReadOnlySpan<byte> packet, ref int offset)
    {
        var value = BinaryPrimitives.ReadInt32BigEndian(packet.Slice(offset, 4));
        offset += 4;
        return value;
    }

    private static float ReadFloat32(ReadOnlySpan<byte> packet, ref int offset)
    {
        var value = BitConverter.Int32BitsToSingle(BinaryPrimitives.ReadInt32BigEndian(packet.Slice(offset, 4)));
        offset += 4;
        return value;
    }

    private static int PaddedLength(int length)
    {
        // Rounds up to the next multiple of four: 5 becomes 8, and 4 stays 4.
        return (length + 3) / 4 * 4;
    }
}
