// Stand-in for Mapsui.Layers, Mapsui.Providers and Mapsui.Tiling(.Layers): layers and the data they
// hold. Nothing is drawn or fetched; what is set is kept.
using BruTile;
using Mapsui.Providers;
using Mapsui.Styles;

namespace Mapsui.Layers
{
    public interface ILayer
    {
        string Name { get; set; }
        object Tag { get; set; }
    }

    public abstract class BaseLayer : ILayer
    {
        public string Name { get; set; }
        public object Tag { get; set; }
        public double Opacity { get; set; } = 1;
        public IStyle Style { get; set; }
        public double MaxVisible { get; set; } = double.MaxValue;
        public bool IsMapInfoLayer { get; set; }
    }

    public class Layer : BaseLayer
    {
        public Layer(string layerName)
        {
            Name = layerName;
        }

        public IProvider DataSource { get; set; }
    }

    public class MemoryLayer : BaseLayer
    {
        public IEnumerable<IFeature> Features { get; set; } = new List<IFeature>();
    }

    public class PointFeature : IFeature
    {
        public PointFeature(MPoint point)
        {
            Point = point;
        }

        public MPoint Point { get; }
        public ICollection<IStyle> Styles { get; } = new List<IStyle>();
    }

    /// <summary>
    /// The map's layers in drawing order. Layers are added from worker threads too, so changes are
    /// locked and enumeration runs over a copy.
    /// </summary>
    public class LayerCollection : IEnumerable<ILayer>
    {
        private readonly List<ILayer> _layers = new();

        public void Add(ILayer layer)
        {
            lock (_layers) { _layers.Add(layer); }
        }

        public void Insert(int index, params ILayer[] layers)
        {
            lock (_layers) { _layers.InsertRange(index, layers); }
        }

        public bool Remove(ILayer layer)
        {
            lock (_layers) { return _layers.Remove(layer); }
        }

        public IEnumerable<ILayer> FindLayer(string layerName)
        {
            return this.Where(l => l.Name == layerName);
        }

        public IEnumerator<ILayer> GetEnumerator()
        {
            lock (_layers) { return _layers.ToList().GetEnumerator(); }
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace Mapsui.Providers
{
    public interface IProvider
    {
    }

    public class MemoryProvider : IProvider
    {
        public MemoryProvider(IEnumerable<IFeature> features)
        {
            Features = features.ToList();
        }

        public IReadOnlyList<IFeature> Features { get; }
    }
}

namespace Mapsui.Nts.Providers
{
    /// <summary>
    /// Only keeps the wrapped provider, while Mapsui's simplifies the geometries it gets from that
    /// provider.
    /// </summary>
    public class GeometrySimplifyProvider : IProvider
    {
        public GeometrySimplifyProvider(IProvider provider)
        {
            Provider = provider;
        }

        public IProvider Provider { get; }
    }
}

namespace Mapsui.Tiling.Layers
{
    using Mapsui.Layers;

    public class TileLayer : BaseLayer
    {
        public TileLayer(ITileSource tileSource)
        {
            TileSource = tileSource;
            Name = tileSource.Name;
        }

        public ITileSource TileSource { get; }
    }

    /// <summary>
    /// Only keeps the source layer and its name, while Mapsui's renders the source layer into
    /// tiles.
    /// </summary>
    public class RasterizingTileLayer : BaseLayer
    {
        public RasterizingTileLayer(ILayer layer)
        {
            SourceLayer = layer;
            Name = layer.Name;
        }

        public ILayer SourceLayer { get; }
    }
}

namespace Mapsui.Tiling
{
    using Mapsui.Tiling.Layers;

    public static class OpenStreetMap
    {
        public static TileLayer CreateTileLayer()
        {
            // The tile source here has a null tile provider and schema, so it cannot give tiles,
            // while Mapsui's fetches OpenStreetMap tiles over HTTP.
            return new TileLayer(new TileSource(null, null) { Name = "OpenStreetMap" });
        }
    }
}
