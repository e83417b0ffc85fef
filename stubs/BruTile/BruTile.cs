// Stand-in for the BruTile package (namespace BruTile): tile sources and tile addresses, as the
// app names them. Nothing is fetched or drawn here.
namespace BruTile;

public interface ITileSource
{
    string Name { get; }
}

public interface ITileProvider
{
}

public interface ITileSchema
{
}

public class TileSource : ITileSource
{
    public TileSource(ITileProvider tileProvider, ITileSchema tileSchema)
    {
        Provider = tileProvider;
        Schema = tileSchema;
    }

    public ITileProvider Provider { get; }
    public ITileSchema Schema { get; }
    public string Name { get; set; }
}

public readonly record struct TileIndex(int Col, int Row, int Level);

public class TileInfo
{
    public TileIndex Index { get; set; }
}
