// Stand-in for AisParser's Parser (package AisParser), written from NMEAModels.ConvertFromAISString.
using System.Globalization;

namespace AisParser;

/// <summary>
/// Decodes !AIVDM/!AIVDO sentences. The text may hold several lines; the fragments of a
/// multi-sentence message are joined, and the last message completed is returned.
/// </summary>
public class Parser
{
    readonly System.Text.StringBuilder fragments = new();

    /// <summary>Null when the text holds no complete message of a type this parser knows, or fails its checksum.</summary>
    public AisMessage Parse(string sentence)
    {
        AisMessage message = null;
        foreach (var line in sentence.Split('\n', '\r', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var start = line.IndexOf('!');
            if (start < 0 || !TryChecksum(line[(start + 1)..], out var body))
                continue;
            var fields = body.Split(',');
            if (fields.Length < 7 || (!fields[0].EndsWith("VDM") && !fields[0].EndsWith("VDO"))
                || !int.TryParse(fields[1], out var count) || !int.TryParse(fields[2], out var number))
                continue;
            if (number == 1)
                fragments.Clear();
            fragments.Append(fields[5]);
            if (number == count)
            {
                message = Decode(new Payload(fragments.ToString())) ?? message;
                fragments.Clear();
            }
        }
        return message;
    }

    static bool TryChecksum(string text, out string body)
    {
        var star = text.IndexOf('*');
        body = star < 0 ? text : text[..star];
        if (star < 0)
            return true;
        byte sum = 0;
        foreach (var c in body)
            sum ^= (byte)c;
        return byte.TryParse(text.AsSpan(star + 1, Math.Min(2, text.Length - star - 1)), NumberStyles.HexNumber, null, out var given) && given == sum;
    }

    static AisMessage Decode(Payload p)
    {
        if (p.Length < 38)
            return null;
        var type = (int)p.UInt(0, 6);
        var mmsi = p.UInt(8, 30);
        switch (type)
        {
            case 1 or 2 or 3 when p.Length >= 137:
                return new PositionReportClassAMessage
                {
                    MessageType = (MessageType)type,
                    Mmsi = mmsi,
                    SpeedOverGround = p.UInt(50, 10) / 10.0,
                    Longitude = p.Int(61, 28) / 600000.0,
                    Latitude = p.Int(89, 27) / 600000.0,
                    CourseOverGround = p.UInt(116, 12) / 10.0,
                    TrueHeading = p.UInt(128, 9),
                };
            case 18 or 19 when p.Length >= 133:
                var classB = type == 18 ? new PositionReportClassBMessage() : new ExtendedPositionReportClassBMessage();
                classB.MessageType = (MessageType)type;
                classB.Mmsi = mmsi;
                classB.SpeedOverGround = p.UInt(46, 10) / 10.0;
                classB.Longitude = p.Int(57, 28) / 600000.0;
                classB.Latitude = p.Int(85, 27) / 600000.0;
                classB.CourseOverGround = p.UInt(112, 12) / 10.0;
                classB.TrueHeading = p.UInt(124, 9);
                if (classB is ExtendedPositionReportClassBMessage extended)
                {
                    if (p.Length < 263)
                        return null;
                    extended.ShipName = p.Text(143, 20);
                }
                return classB;
            case 5 when p.Length >= 232:
                return new StaticAndVoyageRelatedDataMessage
                {
                    MessageType = MessageType.StaticAndVoyageRelatedData,
                    Mmsi = mmsi,
                    ShipName = p.Text(112, 20),
                };
            default:
                return null;
        }
    }

    /// <summary>The 6-bit armoured payload as a bit string.</summary>
    class Payload
    {
        readonly bool[] bits;

        public Payload(string armoured)
        {
            bits = new bool[armoured.Length * 6];
            for (int i = 0; i < armoured.Length; i++)
            {
                int v = armoured[i] - 48;
                if (v > 40)
                    v -= 8;
                for (int b = 0; b < 6; b++)
                    bits[i * 6 + b] = ((v >> (5 - b)) & 1) == 1;
            }
        }

        public int Length => bits.Length;

        public uint UInt(int start, int length)
        {
            uint value = 0;
            for (int i = start; i < start + length; i++)
                value = (value << 1) | (bits[i] ? 1u : 0u);
            return value;
        }

        public int Int(int start, int length)
        {
            var value = (int)UInt(start, length);
            return bits[start] ? value - (1 << length) : value;
        }

        /// <summary>Six-bit ASCII; '@' padding and trailing spaces are dropped.</summary>
        public string Text(int start, int chars)
        {
            var text = new char[chars];
            for (int i = 0; i < chars; i++)
            {
                var v = (int)UInt(start + i * 6, 6);
                text[i] = (char)(v < 32 ? v + 64 : v);
            }
            var s = new string(text);
            var at = s.IndexOf('@');
            return (at < 0 ? s : s[..at]).TrimEnd();
        }
    }
}
