/*
 * Wraps an IWebServicesService so callers reach its socket state, events and send or check
 * operations through one object, and adds map helpers: letter labels for grid indexes, distances
 * and geofence tests with CoordinateSharp, and grid colours picked from a digit code. The
 * connection, chat, location, waypoint, AIS and depth methods keep no state of their own; each
 * passes its arguments to the injected service and returns its result. The event accessors attach
 * handlers to the service's events. The colour helpers share ColorList: GetGridColor rotates it
 * with createColorList and indexes the copy, while ConvertColortoString matches a MAUI colour
 * against ColorListCodes.
 */
using Microsoft.Maui.Devices.Sensors;
using CoordinateSharp;
using BrideZa.Models;
using Mapsui.Styles;
using Color = Mapsui.Styles.Color;
using System.Net.WebSockets;
using System;
using Colors = Microsoft.Maui.Graphics.Colors;

namespace BrideZa.Services
{
    public class LocationToolsClass
    {
        /// <summary>
        /// Set once by the constructor and not null afterwards; every forwarding member below reads
        /// through it.
        /// </summary>
        private readonly IWebServicesService _webService;
        /// <summary>
        /// These expression-bodied properties read the service on each access, so they return
        /// whatever socket and token sources the service holds at that moment, not values captured
        /// at construction.
        /// </summary>
        public ClientWebSocket client => _webService.client;
        public CancellationTokenSource cts => _webService.cts;
        public CancellationTokenSource LocationSharingCTS => _webService.LocationSharingCTS;

        /// <summary>
        /// The add and remove accessors keep no handler list here: subscribing on this class
        /// subscribes on the service's event. The service raises it, and unsubscribing needs an
        /// equal delegate.
        /// </summary>
        public event EventHandler<LocationMsgReceivedEventHandler> OnLocationMessageReceived
        {
            add => _webService.OnLocationMessageReceived += value;
            remove => _webService.OnLocationMessageReceived -= value;
        }
        public event EventHandler<WaypointsMsgReceivedEventHandler> OnWaypointRouteReceived
        {
            add => _webService.OnWaypointRouteReceived += value;
            remove => _webService.OnWaypointRouteReceived -= value;
        }
        public event EventHandler<ChatMessageEvent> ChatMessageEventHandler
        {
            add => _webService.ChatMessageEventHandler += value;
            remove => _webService.ChatMessageEventHandler -= value;
        }
        private CoordinateSharp.EagerLoad eagerLoad = new EagerLoad(false);
        /// <summary>
        /// Order matters: createColorList rotates this list and GetGridColor indexes into the
        /// rotated copy, so reordering or adding entries changes which colour each grid code
        /// yields.
        /// </summary>
        public List<Color> ColorList = new List<Color>()
        {
            Color.Green,
            Color.Blue,
            Color.Violet,
            Color.Gray,
            Color.Red,
            Color.Orange
        };
        /// <summary>
        /// Each value lists alpha, blue, green and red on a 0 to 255 scale, the same order
        /// ConvertColortoString uses to build its comparison string; the keys are the names it
        /// returns.
        /// </summary>
        public Dictionary<string, string> ColorListCodes = new Dictionary<string, string>()
        {
            {"Green", "255,0,128,0"},
            {"Blue", "255,255,0,0"},
            {"Violet", "255,238,130,238"},
            {"Gray", "255,128,128,128"},
            {"Red", "255,0,0,255" },
            {"Orange", "255,0,165,255"},
        };
        /// <summary>
        /// The static point lists these read are set when the type is initialized, before any
        /// instance field initializer runs, so declaring the lists further down is fine.
        /// </summary>
        public GeoFence NushGeoFence = new GeoFence(NushPoints);
        public GeoFence EgegikGeoFence = new GeoFence(EgegikPoints);
        public GeoFence UgashikGeoFence = new GeoFence(Ugashik);
        public GeoFence NaknekKvichakFence = new GeoFence(NaknekKvichakPoints);
        public GeoFence CRFlatsFence = new GeoFence(CRFlatsPoints);
        public LocationToolsClass(IWebServicesService webService)
        {
            // A null service is rejected here, so the forwarding members need no null check of
            // their own.
            _webService = webService ?? throw new ArgumentNullException(nameof(webService));
        }
        public Task ConnectToWebServices()
        {
            return _webService.ConnectToWebServices();
        }
        public void StartWebSocketConnection()
        {
            _webService.StartWebSocketConnection();
        }
        public Task DisconnectWebSocket()
        {
            return _webService.DisconnectWebSocket();
        }
        public Task<bool> SendMessageAsync(string message, bool recursiveCount=false)
        {
            return _webService.SendMessageAsync(message, recursiveCount);
        }
        public void SendShareLocation()
        {
            _webService.SendShareLocation();
        }
        public void SendWaypointorRoute(Waypoint waypoint = null, Route route = null, string removeGroup = "")
        {
            _webService.SendWaypointorRoute(waypoint, route, removeGroup);
        }
        public void CheckForChatMessages()
        {
            _webService.CheckForChatMessages();
        }
        public void CheckForUnsentMessages()
        {
            _webService.CheckForUnsentMessages();
        }
        public void SendChatMessage(ChatMessage msg)
        {
            _webService.SendChatMessage(msg);
        }
        public void CheckForMissedLocations()
        {
            _webService.CheckForMissedLocations();
        }
        public void CheckForWaypointUpdates()
        {
            _webService.CheckForWaypointUpdates();
        }
        public void SendAISMessage(NMEAMessage msg)
        {
            _webService.SendAISMessage(msg);
        }
        public void SendDepth(DepthMessage msg)
        {
            _webService.SendDepth(msg);
        }
        /// <summary>
        /// Turns a zero-based index into spreadsheet-style letters by recursion. Below 26 it maps
        /// straight to 'A' to 'Z'. Above 25 it emits the letters for i / 26 - 1, then the remainder
        /// letter. For example, 25 gives "Z". For 26, leadChar is 1, so the result is "A" plus
        /// (char)(65 + 0), which is "AA". For 52, leadChar is 2, so the result is "B" plus "A",
        /// which is "BA".
        /// </summary>
        public string IntToGridChar(int i)
        {
            if (i > 25)
            {
                int leadChar = i / 26;
                return $"{IntToGridChar(leadChar - 1)}{(char)(65 + i - (26 * leadChar))}";
            }
            return ((char)(65 + i)).ToString();
        }
        /// <summary>
        /// Builds CoordinateSharp coordinates from the device location and the given latitude and
        /// longitude and returns the library's distance between them; only Latitude and Longitude
        /// of the Location are read.
        /// </summary>
        public Distance GetDistanceFromDevice(Location MyPosition, double coordinate2LAT, double coordinate2LNG)
        {
            var myCoordinates = new Coordinate(MyPosition.Latitude, MyPosition.Longitude);
            var otherCoordinates = new Coordinate(coordinate2LAT, coordinate2LNG);
            return myCoordinates.Get_Distance_From_Coordinate(otherCoordinates);
        }
        /// <summary>
        /// Reads the digits at positions 3, 4 and 5 of code, so code needs at least six characters
        /// with digits there or Convert throws. The result is a product grown until it reaches 15
        /// and then divided by 2 or 3 until it is at most 50.
        /// </summary>
        public int GetStartingPoint(string code)
        {
            var firstPointMod = Convert.ToInt32(code[3].ToString());
            var secondPointMod = Convert.ToInt32(code[4].ToString());
            var thirdPointMod = Convert.ToInt32(code[5].ToString());
            // The digit at position 4 is discarded and replaced by twice the first minus the
            // third, the same derivation GetGridColor uses; it can be negative, e.g. digits 1 and
            // 3 give 2 - 3 = -1.
            secondPointMod = (firstPointMod + firstPointMod) - thirdPointMod;
            var res = firstPointMod * secondPointMod;
            var modCode = 0;
            // The divisor for the final loop depends only on the parity of the third digit: even
            // gives 2, odd gives 3.
            if (thirdPointMod % 2 == 0)
            {
                modCode = 2;
            }
            else
            {
                modCode = 3;
            }
            var looper = 0;
            // Example with digits 1, any, 3: the second value is -1 and res starts at -1, then
            // becomes 3, -9 and 27, which ends the loop; 27 is not above 50, so 27 is returned.
            while (res<15)
            {
                res = res * secondPointMod * thirdPointMod;
                looper= looper + 1;
                // A zero product never grows, so this cap ends the loop after 51 passes with the
                // digit sum instead; digits 0, any, 0 give a sum of 0, and 0 is returned.
                if (looper > 50)
                {
                    res = secondPointMod + thirdPointMod + firstPointMod;
                    break;
                }
            }
            // Integer division brings res to 50 or below; digits 8, any, 8 give a second value of
            // 8 and res 64, which divisor 2 turns into 32.
            while (res > 50)
            {
                res = res / modCode;
            }
            return res;
        }
        /// <summary>
        /// Scales each MAUI colour component from 0 to 1 up to 0 to 255 with rounding. It joins
        /// them as alpha, blue, green, red and returns the first ColorListCodes key whose value
        /// matches exactly, or an empty string if none does. Alpha 1, Red 0, Green 128/255 and Blue
        /// 0 give "255,0,128,0", which is the "Green" entry.
        /// </summary>
        public string ConvertColortoString(Microsoft.Maui.Graphics.Color color)
        {
            foreach (var key in this.ColorListCodes.Keys)
            {
                var colorCode = $"{(int)Math.Round(color.Alpha * 255)},{(int)Math.Round(color.Blue * 255)},{(int)Math.Round(color.Green * 255)},{(int)Math.Round(color.Red * 255)}";
                if (this.ColorListCodes[key] == colorCode)
                {
                    return key;
                }
            }
            return "";
        }
        /// <summary>
        /// The containment test is left to the CoordinateSharp geofence; any of the fences above,
        /// or any other GeoFence, can be passed.
        /// </summary>
        public bool CheckGridInBounds(Coordinate coordinate, GeoFence gf)
        {
            return gf.IsPointInPolygon(coordinate);
        }

        /// <summary>
        /// Rotates ColorList left by va and reverses the result when va % 2 is 1. ToList makes a
        /// new list, so Reverse does not alter the shared ColorList. With va 1 the rotation is
        /// Blue, Violet, Gray, Red, Orange, Green, which is reversed to Green, Orange, Red, Gray,
        /// Violet, Blue. With va 2 it is Violet, Gray, Red, Orange, Green, Blue. A negative va
        /// skips none and takes none, and its remainder is not 1, so the original order comes back.
        /// </summary>
        private List<Color> createColorList(int va)
        {
            var defaultList = this.ColorList;
            var final = defaultList.Skip(va).Concat(defaultList.Take(va)).ToList();
            if(va % 2 == 1)
            {
                final.Reverse();
            }
            return final;
        }
        /// <summary>
        /// Maps an index to a label through a fixed 78-character table. Below 78 it returns the
        /// single character at that index, so 0 gives "A" and 28 gives "B". From 78 on it prefixes
        /// the character at index / 78 - 1, so 78 gives "AA". A negative index throws because its
        /// remainder is negative.
        /// </summary>
        public static string GetColumnName(int index)
        {
            const string letters = "ABCDEFGHIJKLMNOPQRSTUVWXYZAABBCCDDEEFFGGHHIIJJKKLLMMNNOOPPQQRRSSTTUUVVWWXXYYZZ";

            string value = "";

            if (index >= letters.Length)
                value += letters[index / letters.Length - 1];

            value += letters[index % letters.Length];

            return value;
        }
        /// <summary>
        /// Returns null unless the first digit of code is 0. Otherwise digits 1 and 2 are summed
        /// and digits 3 to 5 are derived as in GetStartingPoint. The colour list is rotated by the
        /// derived second value, and count is divided down until it is a valid index into that
        /// six-entry list. Code needs digits at positions 0 to 5, and a negative count gives a
        /// negative index that throws at the lookup.
        /// </summary>
        public Color GetGridColor(int count, string code) 
        {
            if (Convert.ToInt32(code[0].ToString()) == 0)
            {
                var firstPoint = Convert.ToInt32(code[1].ToString());
                var secondPoint = Convert.ToInt32(code[2].ToString());
                var thirdPoint = firstPoint + secondPoint;
                var firstPointMod = Convert.ToInt32(code[3].ToString());
                var secondPointMod = Convert.ToInt32(code[4].ToString());
                var thirdPointMod = Convert.ToInt32(code[5].ToString());
                secondPointMod= (firstPointMod + firstPointMod) - thirdPointMod;
                var colors = createColorList(secondPointMod);
                int colorCode2;
                // Divides by the first digit, or by the sum of digits 1 and 2 when the first digit
                // is 0; if that sum is also 0, this throws DivideByZeroException.
                if (firstPointMod != 0)
                {
                    colorCode2 = count / firstPointMod;
                }else{
                    colorCode2 = count / thirdPoint;
                }
                var looper = 0;
                // Example with code 012345 and count 40: the first value is 3, the third 5 and the
                // second 1, so the colours are Green, Orange, Red, Gray, Violet, Blue. 40 / 3 = 13
                // is out of range, one pass gives 13 / 3 = 4, and Violet is returned.
                while (colorCode2 > colors.Count-1)
                {
                    // Dividing by 1 never shrinks the index, so the first value is replaced by 1
                    // plus the second value. Third digit 0, 1 or 3 makes it 3, 2 or 0. With third
                    // digit 2 it stays 1.
                    if (firstPointMod == 1 && secondPointMod >= -1)
                    {
                        firstPointMod = firstPointMod + secondPointMod;
                    }
                    if (firstPointMod != 0)
                    {
                        colorCode2 = colorCode2 / firstPointMod;
                    }
                    else
                    {
                        // Math.Max keeps this division from hitting zero when digits 1 and 2 are
                        // both 0.
                        colorCode2 = colorCode2 / Math.Max(thirdPoint, 1);
                    }
                    looper= looper + 1;
                    // Caps divisors that cannot shrink the index, such as 1: after 101 passes the
                    // index is forced to 1, which is in range and ends the loop.
                    if (looper > 100)
                    {
                        colorCode2 = 1;
                    }
                }
                return colors[colorCode2];
            }
            // Mapsui's Color is a reference type here, so callers get null for codes whose first
            // digit is not 0 and must handle it.
            return null;
        }
        /// <summary>
        /// These vertex lists, each point latitude then longitude in boundary order, back the
        /// GeoFence fields above; changing their order changes the polygon edges.
        /// </summary>
        private static List<CoordinateSharp.GeoFence.Point> NushPoints = [
                    new GeoFence.Point(59.03022760182955, -158.54086705001953),
                    new GeoFence.Point(58.73798014291012, -158.9157972462122),
                    new GeoFence.Point(58.542864325836774, -158.78664069033312),
                    new GeoFence.Point(58.64545238137424, -158.27252236110576),
                    new GeoFence.Point(58.759447906212415, -158.35779076692884),
                    new GeoFence.Point(58.80559120246741, -158.5320894200084),
                    new GeoFence.Point(58.8607632798969, -158.48731110992344),
                    new GeoFence.Point(59.01152053710925, -158.4597242727454)];

        private static List<CoordinateSharp.GeoFence.Point> EgegikPoints = [
                    new GeoFence.Point(58.313241450260364, -157.53918087659085),
                    new GeoFence.Point(58.33870216614295, -157.62804446772495),
                    new GeoFence.Point(58.16740836954284, -157.65648039341465),
                    new GeoFence.Point(58.13559484762155, -157.56434159168327),
                    new GeoFence.Point(58.17099843232205, -157.40352301093324),
                    new GeoFence.Point(58.20614058634905, -157.37458205686173),
                    new GeoFence.Point(58.198644888223555, -157.30792731336737),
                    new GeoFence.Point(58.21117043884021, -157.27071751527546),
                    new GeoFence.Point(58.23947279570237, -157.37149405177442),
                    new GeoFence.Point(58.216342746882475, -157.4541824919786),
                    new GeoFence.Point(58.313241450260364, -157.53918087659085)];

        private static List<CoordinateSharp.GeoFence.Point> Ugashik = [
                    new GeoFence.Point(57.73400591830455, -157.69506221864273),
                    new GeoFence.Point(57.745708980079456, -157.7453520080865),
                    new GeoFence.Point(57.459041508605196, -157.97165606058329),
                    new GeoFence.Point(57.542213079410516, -157.72020711336467),
                    new GeoFence.Point(57.47383202994044, -157.60076886343575),
                    new GeoFence.Point(57.5417913671574, -157.54812174011187),
                    new GeoFence.Point(57.61938782653927, -157.61137686589652),
                    new GeoFence.Point(57.6254031042297, -157.698794663953),
                    new GeoFence.Point(57.73400591830455, -157.69506221864273)];
        /// <summary>
        /// The tabs before some commas are ordinary whitespace to the compiler and do not affect
        /// the values.
        /// </summary>
        private static List<CoordinateSharp.GeoFence.Point> NaknekKvichakPoints = [
                    new GeoFence.Point(58.725629	, -157.738267),
                    new GeoFence.Point(58.583288	,-157.290575),
                    new GeoFence.Point(58.636935	,-157.210931),
                    new GeoFence.Point(58.7037	,-157.081824),
                    new GeoFence.Point(58.716894	,-156.97608),
                    new GeoFence.Point(58.726876	,-156.952056),
                    new GeoFence.Point(58.743269	,-156.965099),
                    new GeoFence.Point(58.733292	,-156.992562),
                    new GeoFence.Point(58.727457	,-157.058849),
                    new GeoFence.Point(58.771317	,-157.05808),
                    new GeoFence.Point(58.786455	,-157.028106),
                    new GeoFence.Point(58.82103	,-156.987763),
                    new GeoFence.Point(58.829561	,-156.987076),
                    new GeoFence.Point(58.852569	,-156.978092),
                    new GeoFence.Point(58.872043	,-157.008835),
                    new GeoFence.Point(58.881055	,-157.006644),
                    new GeoFence.Point(58.898439	,-156.974715),
                    new GeoFence.Point(58.91156	,-156.968193),
                    new GeoFence.Point(58.919182	,-157.04338),
                    new GeoFence.Point(58.892232	,-157.074967),
                    new GeoFence.Point(58.877151	,-157.085954),
                    new GeoFence.Point(58.862952	,-157.163884),
                    new GeoFence.Point(58.845977	,-157.234886),
                    new GeoFence.Point(58.840808	,-157.294835),
                    new GeoFence.Point(58.833649,-157.341717),
                    new GeoFence.Point(58.826489	,-157.347866),
                    new GeoFence.Point(58.809378	,-157.406277),
                    new GeoFence.Point(58.796297	,-157.433433),
                    new GeoFence.Point(58.777976	,-157.527967),
                    new GeoFence.Point(58.75805	,-157.564089),
                    new GeoFence.Point(58.725629	,-157.738267)];
        private static List<CoordinateSharp.GeoFence.Point> CRFlatsPoints = [
                    new GeoFence.Point(60.034674, -143.952889),
                    new GeoFence.Point(60.078886, -144.056032),
                    new GeoFence.Point(60.106959, -144.119216),
                    new GeoFence.Point(60.123724, -144.190641),
                    new GeoFence.Point(60.141847, -144.270994),
                    new GeoFence.Point(60.183867, -144.195448),
                    new GeoFence.Point(60.202981, -144.183773),
                    new GeoFence.Point(60.206734, -144.207124),
                    new GeoFence.Point(60.188988, -144.246957),
                    new GeoFence.Point(60.185916, -144.345853),
                    new GeoFence.Point(60.173623, -144.402169),
                    new GeoFence.Point(60.185916, -144.505187),
                    new GeoFence.Point(60.207757, -144.628807),
                    new GeoFence.Point(60.282728, -144.680316),
                    new GeoFence.Point(60.320489, -144.928931),
                    new GeoFence.Point(60.367713, -145.232259),
                    new GeoFence.Point(60.350734, -145.303684),
                    new GeoFence.Point(60.389434, -145.464391),
                    new GeoFence.Point(60.405715, -145.46027),
                    new GeoFence.Point(60.437575, -145.534443),
                    new GeoFence.Point(60.463988, -145.678667),
                    new GeoFence.Point(60.473465, -145.754213),
                    new GeoFence.Point(60.448414, -145.877834),
                    new GeoFence.Point(60.465342, -145.953379),
                    new GeoFence.Point(60.519454, -145.789925),
                    new GeoFence.Point(60.547152, -145.754213),
                    new GeoFence.Point(60.558629, -145.825638),
                    new GeoFence.Point(60.457218, -146.217104),
                    new GeoFence.Point(60.373145, -146.191006),
                    new GeoFence.Point(60.209122, -146.212983),
                    new GeoFence.Point(59.792344, -144.574422),
                    new GeoFence.Point(60.034674, -143.952889)];

    }
}
