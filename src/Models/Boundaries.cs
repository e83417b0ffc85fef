/*
 * Defines a boundary record stored as a row by sqlite-net, with its point list kept in a text
 * column, and a field-by-field equality test. CheckIfEqual compares the descriptive fields, the
 * points and the ownership flag, and returns false at the first difference it finds.
 */
using System;
using System.Collections.Generic;
using System.Formats.Tar;
using SQLite;
using SQLiteNetExtensions.Attributes;

namespace BrideZa.Models;

public class Boundaries
{
    [PrimaryKey, AutoIncrement]
    public int LocalId { get; set; }

    [MaxLength(64)]
    public string Name { get; set; }
    [MaxLength(64)]
    public string District { get; set; }
    /// <summary>
    /// SQLiteNetExtensions serializes Points into the PointsBlob column when writing and restores
    /// it when reading, so PointsBlob holds the stored text form and Points the usable list.
    /// </summary>
    [TextBlob("PointsBlob")]
    public List<Point>? Points { get; set; } // For Blobs
    public string PointsBlob { get; set; } // For Blobs - when saving to database
    [MaxLength(255)]
    public string Description { get; set; }
    [MaxLength(64)]
    public string Type { get; set; } = "multipointLine";
    [MaxLength(255)]
    public string Tags { get; set; }

    public bool LoadOnMap { get; set; } = false;
    [MaxLength(64)]
    public string GUID { get; set; }
    [MaxLength(64)]
    public string Shape { get; set; } = "line";
    [MaxLength(32)]
    public string HexColor { get; set; } = "";
    public bool ManagedByApp { get; set; } = true;

    /// <summary>
    /// Requires a non-null compare, since its properties are read directly. LocalId, PointsBlob,
    /// Tags, LoadOnMap and HexColor are not compared, so two records that differ only in those
    /// fields count as equal.
    /// </summary>
    public bool CheckIfEqual(Boundaries compare)
    {
        if (Description != compare.Description)
            return false;
        if (District != compare.District)
            return false;
        if (GUID != compare.GUID)
            return false;
        if (Name != compare.Name)
            return false;
        // Point has no equality of its own, so the lists are compared by their JSON text: two
        // copies with the same points are equal.
        if (System.Text.Json.JsonSerializer.Serialize(Points) != System.Text.Json.JsonSerializer.Serialize(compare.Points))
            return false;
        if (Type != compare.Type)
            return false;
        if (Shape != compare.Shape)
            return false;
        if (ManagedByApp != compare.ManagedByApp)
            return false;

        return true;
    }
}
