/*
 * Data shapes for a freight record and its package location, with Root wrapping a single freight;
 * the classes hold values only and have no behaviour.
 */
namespace BrideZa.Models;

public class Freight
{
    public string vesselName { get; set; } // Ensure this is set properly
    public int lastUpdatedDateTime { get; set; }
    public string? status { get; set; }
    public string? userName { get; set; }
    public string? lastUpdatedUser { get; set; }
    public string? notes { get; set; }
    public string? shipStatus { get; set; }
    public string? processor { get; set; }
    public string? ShippingID { get; set; }
    public string? destination { get; set; }
    public PkgLocation? pkg_location { get; set; }
    public string? username { get; set; }
    public int updatedTime { get; set; }
    public int createdDateTime { get; set; }
    public string? currentLocation { get; set; }
}

public class PkgLocation
{
    /// <summary>
    /// Coordinates are kept as strings, so callers must parse them before using them as numbers.
    /// </summary>
    public string? lng { get; set; }
    public string? lat { get; set; }
}

public class Root
{
    public Freight? freight { get; set; }
}
