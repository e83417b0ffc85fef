/*
 * Parses single NMEA 0183 sentences into typed message objects. DecodeMessage checks for a leading
 * '$' or '!', takes the sentence type from the first comma field and verifies the XOR checksum. It
 * then hands the split fields to the GGA, DBT or VDM decoder. Rejected input, unknown types and
 * parse errors yield null instead of an exception, except a first field too short to hold a type.
 */
using System;
using System.Diagnostics;
using System.Globalization;

namespace BrideZa.Services
{
    public class NmeaDecoder
    {
        /// <summary>
        /// Base result shared by the three sentence types; each decoder sets MessageType to the
        /// three-letter type, keeps the full input in RawMessage and marks IsValid on what it
        /// returns.
        /// </summary>
        public class NmeaMessage
        {
            public string MessageType { get; set; }
            public DateTime Timestamp { get; set; }
            public bool IsValid { get; set; }
            public string RawMessage { get; set; }
        }
        public class GgaMessage : NmeaMessage
        {
            public double Latitude { get; set; }
            public double Longitude { get; set; }
            public int Quality { get; set; }
            public int Satellites { get; set; }
            public double Hdop { get; set; }
            public double Altitude { get; set; }
            public string AltitudeUnits { get; set; }
        }

        public class DbtMessage : NmeaMessage
        {
            public double DepthFeet { get; set; }
            public double DepthMeters { get; set; }
            public double DepthFathoms { get; set; }
        }

        public class VdmMessage : NmeaMessage
        {
            public int MmsiNumber { get; set; }
            public int AisMessageType { get; set; }
            public string NavigationStatus { get; set; }
            public double SpeedOverGround { get; set; }
            public double Latitude { get; set; }
            public double Longitude { get; set; }
            public double CourseOverGround { get; set; }
            public double TrueHeading { get; set; }
        }
        public NmeaMessage DecodeMessage(string rawMessage)
        {
            if (string.IsNullOrEmpty(rawMessage) ||
                (!rawMessage.StartsWith("$") && !rawMessage.StartsWith("!")))
            {
                return null;
            }

            // Split the message into parts
            var parts = rawMessage.Split(',');
            if (parts.Length < 2)
                return null;

            // Get message type (e.g., GGA from $GPGGA)
            var messageType = parts[0].Substring(3);

            // Verify checksum
            if (!VerifyChecksum(rawMessage))
            {
                return null;
            }
            // The type comes from dropping the first three characters of field 0, so "$GPGGA"
            // gives "GGA" and "!AIVDM" gives "VDM". A first field shorter than three characters
            // makes that Substring throw before the checksum is checked.
            switch (messageType)
                {
                   case "GGA":
                        return DecodeGga(parts, rawMessage);
                    case "DBT":
                        return DecodeDbt(parts, rawMessage);
                    case "VDM":
                        return DecodeVdm(parts, rawMessage);
                    default:
                        Debug.WriteLine($"Hit unsupported message type:: {messageType}");
                    return null;
                   
                }
        }

        private GgaMessage DecodeGga(string[] parts, string rawMessage)
        {
            // Fewer than 14 fields is rejected before the try block; only fields 1 to 10 are read
            // afterwards.
            if (parts.Length < 14) return null;

            try
            {
                var gga = new GgaMessage
                {
                    MessageType = "GGA",
                    RawMessage = rawMessage,
                    IsValid = true
                };

                // Parse time
                if (parts[1].Length >= 6)
                {
                    // Only the first six characters hhmmss are used, so fractional seconds are
                    // dropped, and the date is the current UTC date because GGA carries no date.
                    var hours = int.Parse(parts[1].Substring(0, 2));
                    var minutes = int.Parse(parts[1].Substring(2, 2));
                    var seconds = int.Parse(parts[1].Substring(4, 2));
                    gga.Timestamp = DateTime.UtcNow.Date
                        .AddHours(hours)
                        .AddMinutes(minutes)
                        .AddSeconds(seconds);
                }

                // Parse latitude
                if (!string.IsNullOrEmpty(parts[2]) && !string.IsNullOrEmpty(parts[3]))
                {
                    // Field 2 is ddmm.mmmm: two degree digits plus minutes over 60, so "5830.600"
                    // gives 58 + 30.6 / 60 = 58.51; 'S' makes it negative.
                    double lat = double.Parse(parts[2].Substring(0, 2), CultureInfo.InvariantCulture) +
                                double.Parse(parts[2].Substring(2), CultureInfo.InvariantCulture) / 60.0;
                    if (parts[3] == "S") lat = -lat;
                    gga.Latitude = lat;
                }

                // Parse longitude
                if (!string.IsNullOrEmpty(parts[4]) && !string.IsNullOrEmpty(parts[5]))
                {
                    // Longitude has three degree digits, so "15715.000" with 'W' gives -(157 + 15
                    // / 60) = -157.25.
                    double lon = double.Parse(parts[4].Substring(0, 3), CultureInfo.InvariantCulture) +
                                double.Parse(parts[4].Substring(3), CultureInfo.InvariantCulture) / 60.0;
                    if (parts[5] == "W") lon = -lon;
                    gga.Longitude = lon;
                }

                // Unlike time and position, these fields are parsed without an emptiness check, so
                // an empty quality, satellite, HDOP or altitude field throws and the catch returns
                // null for the whole sentence.
                gga.Quality = int.Parse(parts[6]);
                gga.Satellites = int.Parse(parts[7]);
                gga.Hdop = double.Parse(parts[8], CultureInfo.InvariantCulture);
                gga.Altitude = double.Parse(parts[9], CultureInfo.InvariantCulture);
                gga.AltitudeUnits = parts[10];

                return gga;
            }
            catch (Exception)
            {
                return null;
            }
        }

        private DbtMessage DecodeDbt(string[] parts, string rawMessage)
        {
            // Needs seven fields: values at 1, 3 and 5 with unit letters between them. The
            // timestamp is the decoding time because the sentence has no time field.
            if (parts.Length < 7) return null;

            try
            {
                var dbt = new DbtMessage
                {
                    MessageType = "DBT",
                    RawMessage = rawMessage,
                    IsValid = true,
                    Timestamp = DateTime.UtcNow
                };

                // An empty depth field is skipped and leaves that depth at 0 instead of failing
                // the sentence.
                if (!string.IsNullOrEmpty(parts[1]))
                    dbt.DepthFeet = double.Parse(parts[1], CultureInfo.InvariantCulture);

                if (!string.IsNullOrEmpty(parts[3]))
                    dbt.DepthMeters = double.Parse(parts[3], CultureInfo.InvariantCulture);

                if (!string.IsNullOrEmpty(parts[5]))
                    dbt.DepthFathoms = double.Parse(parts[5], CultureInfo.InvariantCulture);


                return dbt;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Reading parts[5] throws when the sentence has fewer than six fields, and the catch then
        /// returns null.
        /// </summary>
        private VdmMessage DecodeVdm(string[] parts, string rawMessage)
        {
            try
            {
                var vdm = new VdmMessage
                {
                    MessageType = "VDM",
                    RawMessage = rawMessage,
                    IsValid = true,
                    Timestamp = DateTime.UtcNow
                };

                // VDM messages are encoded into 6-bit ASCII - this is a simplified example
                // that just extracts the data portion. For full AIS decoding, you'd need
                // to do binary conversion of the 6-bit encoded data
                var dataField = parts[5];

                // These are placeholder values - actual AIS decoding would parse the binary data
                vdm.AisMessageType = 1; // Example: Position Report
                vdm.MmsiNumber = 123456789; // Example MMSI
                vdm.NavigationStatus = "Under way using engine";
                vdm.SpeedOverGround = 10.5; // knots
                vdm.Latitude = 37.7749;
                vdm.Longitude = -122.4194;
                vdm.CourseOverGround = 45.0;
                vdm.TrueHeading = 46.0;

                return vdm;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// XORs every character between the leading '$' or '!' and the last '*' and compares the
        /// result with the hex digits after it. For data "AB", 0x41 XOR 0x42 = 0x03, so "$AB*03"
        /// passes. Returns false when there is no '*', when '*' is the last character, or when the
        /// suffix does not parse as one hex byte. HexNumber allows surrounding whitespace, so a
        /// trailing line ending is still accepted.
        /// </summary>
        private bool VerifyChecksum(string message)
        {
            try
            {
                var checksumIndex = message.LastIndexOf('*');
                if (checksumIndex == -1 || checksumIndex == message.Length - 1)
                    return false;

                var data = message.Substring(1, checksumIndex - 1);
                var checksum = message.Substring(checksumIndex + 1);

                byte calculatedChecksum = 0;
                foreach (char c in data)
                {
                    calculatedChecksum ^= (byte)c;
                }

                byte expectedChecksum = byte.Parse(checksum,
                    System.Globalization.NumberStyles.HexNumber);

                return calculatedChecksum == expectedChecksum;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
