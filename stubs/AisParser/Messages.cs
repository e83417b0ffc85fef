// Stand-in for AisParser's message classes (package AisParser), written from the fields NMEAModels reads.
namespace AisParser;

/// <summary>AIS message types by their number.</summary>
public enum MessageType
{
    PositionReportClassA = 1,
    PositionReportClassAAssignedSchedule = 2,
    PositionReportClassAResponseToInterrogation = 3,
    StaticAndVoyageRelatedData = 5,
    PositionReportClassB = 18,
    ExtendedPositionReportClassB = 19,
}

public abstract class AisMessage
{
    public MessageType MessageType { get; internal set; }
    public uint Mmsi { get; internal set; }
}

/// <summary>
/// Position fields as sent: degrees (91 and 181 mean not available), knots (102.3 not available),
/// course in degrees (360 not available), heading in degrees (511 not available).
/// </summary>
public abstract class PositionReportMessage : AisMessage
{
    public double Latitude { get; internal set; }
    public double Longitude { get; internal set; }
    public double CourseOverGround { get; internal set; }
    public double SpeedOverGround { get; internal set; }
    public uint TrueHeading { get; internal set; }
}

/// <summary>Message types 1, 2 and 3.</summary>
public class PositionReportClassAMessage : PositionReportMessage
{
}

/// <summary>Message type 18.</summary>
public class PositionReportClassBMessage : PositionReportMessage
{
}

/// <summary>Message type 19.</summary>
public class ExtendedPositionReportClassBMessage : PositionReportClassBMessage
{
    public string ShipName { get; internal set; }
}

/// <summary>Message type 5.</summary>
public class StaticAndVoyageRelatedDataMessage : AisMessage
{
    public string ShipName { get; internal set; }
}
