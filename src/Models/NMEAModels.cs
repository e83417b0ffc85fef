using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using AisParser;
using System.Reflection;

namespace BrideZa.Models
{
    /// <summary>
    /// Empty holder type; the models live in the classes below.
    /// </summary>
    public class NMEAModels
    {
    }

    /// <summary>
    /// Message model for the Tracking service
    /// </summary>
    public class NmeaLocationMsg
    {
        /// <summary>
        /// Plain values passed between services; nothing here checks ranges or units.
        /// </summary>
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public double Speed { get; set; }
        public double Altitude { get; set; }
        public double Heading { get; set; }
        public DateTime Timestamp { get; set; }
    }
    /// <summary>
    /// Message model for the SDR service
    /// </summary>
    public class DepthBelowSurfaceMsg
    {
        /// <summary>
        /// Filled by whatever service reads depth; the model stores the value as given.
        /// </summary>
        public double Depth { get; set; }
        public DateTime Timestamp { get; set; }
    }

    /// <summary>
    /// message model for the websocket datastream, it also contains an AIS converter for when owner data is recieved from the server
    /// </summary>
    public class NMEAMessage : WebSocketMessage
    {

        // Network metadata
        /// <summary>
        /// Action
        /// </summary>
        public string action { get; set; } = "NMEAMessage"; 
        
        /// <summary>
        /// Message text
        /// </summary>
        public string msg { get; set; } = "NMEAMessage";
       
        /// <summary>
        /// Token used by cloud server to handle websocket data
        /// </summary>
        public string token { get; set; } = "token";
        
        /// <summary>
        /// Data recorded from the device connection i.e. Lowrance, used primarily to send GPS data to the control room
        /// </summary>
        public string NMEAString { get; set; } = "";

        /// <summary>
        /// Timestamp
        /// </summary>
        public long TimestampUTCTicks { get; set; } = DateTime.UtcNow.Ticks;
    
        // Core AIS Message Fields

        /// <summary>
        /// Maritime Mobile Service Identity number - AIS vessel identifier
        /// </summary>
        public string MMSI{ get; set; } = "";
       
        /// <summary>
        /// position for vessel
        /// </summary>
        public string Lat{ get; set; } = "";
        
        /// <summary>
        /// position for vessel
        /// </summary>
        public string Lng{ get; set; } = "";
        
        /// <summary>
        /// vessel id
        /// </summary>
        public string VesselName { get; set; } = "";
       
        /// <summary>
        /// AIS message type
        /// </summary>
        public string MessageType{ get; set; } = "";
       
        /// <summary>
        /// cource of the vessel inn degrees
        /// </summary>
        public string Course { get; set; } = "";
        
        /// <summary>
        /// Speed of the vessfel
        /// </summary>
        public string Speed{ get; set; } = "";
        
        /// <summary>
        /// Heading of the vessel
        /// </summary>
        public string Heading { get; set; } = "";
        
        /// <summary>
        /// checks if this AIS MESSAGE RECIEVED FROM SERVER HAS A VALID NMEA message inside it that can be converted to AIS
        /// </summary>
        public bool HasValidPosition
        {
            // Only ValidateAndFormatCoordinates sets this to true. It stays false when the input
            // is empty, when parsing fails, or when the coordinates are out of range.
            get; set;
        }

        /// <summary>
        /// used to convert the ais format to the app displayable human and ocnva also be used for testing the parser
        /// </summary>
        /// <param name="aisString"></param>
        /// <returns></returns>
        public static NMEAMessage ConvertFromAISString(string aisString)
        {
            // NMEAString and the timestamp are filled in before parsing, so even a failed or empty
            // input still returns a message carrying the raw text.
            NMEAMessage message = new NMEAMessage 
            { 
                NMEAString = aisString ?? "", 
                TimestampUTCTicks = DateTime.UtcNow.Ticks 
            };

            // Blank input returns the message with defaults and no parser call; MMSI, Lat and Lng
            // stay empty.
            if (string.IsNullOrWhiteSpace(aisString))
                return message;

            // Any parser exception is put into msg instead of being thrown, so callers must check
            // HasValidPosition rather than rely on an exception.
            try
            {
                // A new parser is made for every call, so no state carries over between separate
                // sentences.
                Parser aisParser = new Parser();
                var parsedMessage = aisParser.Parse(aisString);

                if (parsedMessage != null)
                {
                    // Core AIS fields
                    message.MMSI = parsedMessage.Mmsi.ToString();
                    // The enum name, such as PositionReportClassA, is what IsLocationUpdate tests
                    // for alongside the numeric codes.
                    message.MessageType = parsedMessage.MessageType.ToString();

                    // Position data (primary focus)
                    ExtractPropertySafely(parsedMessage, message, "Latitude", "Lat");
                    // Properties are read by name through reflection because the parsed message
                    // type differs between AIS message kinds. A name the parsed type lacks is
                    // skipped, and the target field keeps its empty default.
                    ExtractPropertySafely(parsedMessage, message, "Longitude", "Lng");

                    // Vessel identification
                    ExtractPropertySafely(parsedMessage, message, "VesselName", "VesselName");
                    // Both names are tried; if both exist and hold text, ShipName wins because it
                    // is written second.
                    ExtractPropertySafely(parsedMessage, message, "ShipName", "VesselName");

                    // Navigation data
                    ExtractPropertySafely(parsedMessage, message, "CourseOverGround", "Course");
                    ExtractPropertySafely(parsedMessage, message, "SpeedOverGround", "Speed");
                    // Raw parser values are copied as text here and reformatted later in
                    // ValidateAndFormatCoordinates.
                    ExtractPropertySafely(parsedMessage, message, "TrueHeading", "Heading");

                    // Validate and format coordinates
                    ValidateAndFormatCoordinates(message);
                }
            }
            catch (Exception ex)
            {
                // Handle parsing errors gracefully
                message.msg = $"Parse Error: {ex.Message}";
            }

            // Always returns a message and never null, whatever the input.
            return message;
        }

        /// <summary>
        /// Converts an AIS string to an NMEA message
        /// </summary>
        public NMEAMessage ConvertToNMEAMessage(string aisString)
        {
            // Instance wrapper over the static converter; it does not change this instance and
            // returns a new one.
            return ConvertFromAISString(aisString);
        }

        /// <summary>
        /// used to extarct the property values from the parsed message
        /// </summary>
        /// <param name="source"></param>
        /// <param name="target"></param>
        /// <param name="sourcePropertyName"></param>
        /// <param name="targetPropertyName"></param>
        private static void ExtractPropertySafely(object source, NMEAMessage target, string sourcePropertyName, string targetPropertyName)
        {
            // Every failure inside is swallowed, so a bad property read leaves the target field as
            // it was.
            try
            {
                var sourceProperty = source.GetType().GetProperty(sourcePropertyName);
                if (sourceProperty != null)
                {
                    var value = sourceProperty.GetValue(source);
                    if (value != null)
                    {
                        // Uses the invariant culture, so numbers keep a dot decimal separator
                        // for the invariant-culture parse that follows.
                        string stringValue = Convert.ToString(value, CultureInfo.InvariantCulture);
                        if (!string.IsNullOrWhiteSpace(stringValue))
                        {
                            // The target must be a writable string property of NMEAMessage or
                            // SetValue throws, and that exception is swallowed.
                            var targetProperty = typeof(NMEAMessage).GetProperty(targetPropertyName);
                            if (targetProperty != null && targetProperty.CanWrite)
                            {
                                targetProperty.SetValue(target, stringValue);
                            }
                        }
                    }
                }
            }
            catch
            {
                // Ignore property extraction errors
            }
        }

        /// <summary>
        /// validate the AIS coord points
        /// </summary>
        /// <param name="message"></param>
        private static void ValidateAndFormatCoordinates(NMEAMessage message)
        {
            // The position is only touched when both values parse. If either is missing or not a
            // number, Lat and Lng keep their raw text and HasValidPosition stays false.
            try
            {
                // Parse and validate latitude
                if (!string.IsNullOrEmpty(message.Lat) &&
                    !string.IsNullOrEmpty(message.Lng) &&
                    double.TryParse(message.Lat, NumberStyles.Float, CultureInfo.InvariantCulture, out double lat) &&
                    double.TryParse(message.Lng, NumberStyles.Float, CultureInfo.InvariantCulture, out double lng))
                {
                    // Out-of-range values are cleared so nothing displays a position that failed
                    // the check. For example, 91 as latitude fails the range test and both fields
                    // become empty.
                    if (IsValidLatitude(lat) && IsValidLongitude(lng))
                    {
                        // Six decimals, for example 57.1 becomes "57.100000".
                        message.Lat = lat.ToString("F6", CultureInfo.InvariantCulture);
                        message.Lng = lng.ToString("F6", CultureInfo.InvariantCulture);
                        message.HasValidPosition = true;
                    }
                    else
                    {
                        message.Lat = "";
                        message.Lng = "";
                    }
                }

                // Format other numeric fields
                FormatNumericField(message, "Course", "F1");
                FormatNumericField(message, "Speed", "F1");
                FormatNumericField(message, "Heading", "F0");
            }
            catch
            {
                // Ignore coordinate validation errors
            }
        }

        /// <summary> used to format numeric text fields such as course, speed and heading
        /// 
        /// </summary>
        /// <param name="message"></param>
        /// <param name="fieldName"></param>
        /// <param name="format"></param>
        private static void FormatNumericField(NMEAMessage message, string fieldName, string format)
        {
            try
            {
                // The field is looked up by name, so renaming Course, Speed or Heading silently
                // disables the formatting for it.
                var field = typeof(NMEAMessage).GetProperty(fieldName);
                if (field != null)
                {
                    var value = field.GetValue(message) as string;
                    if (!string.IsNullOrEmpty(value) &&
                        double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double numValue))
                    {
                        field.SetValue(message, numValue.ToString(format, CultureInfo.InvariantCulture));
                    }
                }
            }
            catch
            {
                // Ignore formatting errors
            }
        }

        /// <summary>
        /// checks if the latitude is valid
        /// </summary>
        /// <param name="latitude"></param>
        /// <returns></returns>
        private static bool IsValidLatitude(double latitude)
        {
            // Coordinates are accepted only within -90 to 90 inclusive.
            return latitude >= -90 && latitude <= 90 && latitude != 91 && latitude != -91;
        }

        /// <summary>
        /// checks if the lng is valid
        /// </summary>
        /// <param name="longitude"></param>
        /// <returns></returns>
        private static bool IsValidLongitude(double longitude)
        {
            // Coordinates are accepted only within -180 to 180 inclusive.
            return longitude >= -180 && longitude <= 180 && longitude != 181 && longitude != -181;
        }

        /// <summary>
        /// Implemented to parse the vessel messages and only process certain ones, this is intended for making porting to other websocket services easier
        /// </summary>
        /// <returns></returns>
        public bool IsPositionReport()
        {
            // Needs a valid position and both MMSI and MessageType, which are only set when the
            // parser returned a message.
            return HasValidPosition && !string.IsNullOrEmpty(MMSI) && !string.IsNullOrEmpty(MessageType);
        }

        /// <summary>
        /// Used to return GPS position data as a formated string
        /// </summary>
        /// <returns></returns>
        public string GetFormattedPosition()
        {
            // A message whose coordinates failed the check reports this text instead of empty
            // coordinates.
            if (!HasValidPosition)
                return "Position not available";

            return $"{Lat}, {Lng}";
        }

        /// <summary>
        /// Determines if this message contains location/position information for location updates
        /// </summary>
        /// <returns></returns>
        public bool IsLocationUpdate()
        {
            if (string.IsNullOrEmpty(MessageType))
            {
                return false;
            }
            // Accepts both the numeric type codes and enum-style names, since MessageType holds
            // whatever text the parser's type value produced.
            var MessageTypeBool = MessageType == "1"
                || MessageType == "2"
                || MessageType == "3"
                || MessageType == "18"
                || MessageType == "19"
                || MessageType == "PositionReportClassA"
                || MessageType == "PositionReportClassB";
            return MessageTypeBool;
        }
    }
}
