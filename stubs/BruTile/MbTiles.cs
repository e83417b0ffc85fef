// Stand-in for the BruTile.MbTiles package: a tile source over an .mbtiles file (SQLite). The file
// is opened for real, read-only, so a missing or broken file fails as the app expects; tiles are
// read from the file's tiles table when asked for.
using SQLite;

namespace BruTile.MbTiles;

public class MbTilesTileSource : ITileSource
{
    private readonly SQLiteConnectionString _connectionString;

    public MbTilesTileSource(SQLiteConnectionString connectionString)
    {
        _connectionString = new SQLiteConnectionString(connectionString.DatabasePath, SQLiteOpenFlags.ReadOnly, connectionString.StoreDateTimeAsTicks);
        using var connection = new SQLiteConnection(_connectionString);
        var metadata = connection.Query<MetadataRow>("SELECT name, value FROM metadata");
        Name = metadata.FirstOrDefault(m => m.name == "name")?.value ?? Path.GetFileNameWithoutExtension(connectionString.DatabasePath);
    }

    public string Name { get; }

    public Task<byte[]> GetTileAsync(TileInfo tileInfo)
    {
        return Task.Run(() =>
        {
            using var connection = new SQLiteConnection(_connectionString);
            // .mbtiles rows count from the bottom (TMS); the index counts from the top.
            var tmsRow = (1 << tileInfo.Index.Level) - 1 - tileInfo.Index.Row;
            return connection.ExecuteScalar<byte[]>(
                "SELECT tile_data FROM tiles WHERE zoom_level = ? AND tile_column = ? AND tile_row = ?",
                tileInfo.Index.Level, tileInfo.Index.Col, tmsRow);
        });
    }

    private class MetadataRow
    {
        public string name { get; set; }
        public string value { get; set; }
    }
}
