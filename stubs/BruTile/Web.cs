// Stand-in for BruTile's web and cache namespaces (BruTile.Web, BruTile.Cache, BruTile.Wmsc,
// BruTile.Predefined): the tile request and provider objects the app builds. No tile is fetched.
namespace BruTile.Cache
{
    public interface IPersistentCache<T>
    {
    }
}

namespace BruTile.Web
{
    using BruTile.Cache;

    public interface IRequest
    {
    }

    public class HttpTileProvider : ITileProvider
    {
        public HttpTileProvider(IRequest request, IPersistentCache<byte[]> persistentCache = null)
        {
            Request = request;
            PersistentCache = persistentCache;
        }

        public IRequest Request { get; }
        public IPersistentCache<byte[]> PersistentCache { get; }
    }

    /// <summary>
    /// A tile source served over HTTP, as WmtsParser makes one per layer of a capabilities document.
    /// </summary>
    public class HttpTileSource : ITileSource
    {
        public HttpTileSource(string name)
        {
            Name = name;
        }

        public string Name { get; }
        public IPersistentCache<byte[]> PersistentCache { get; set; }
    }
}

namespace BruTile.Wmsc
{
    using BruTile.Web;

    public class WmscRequest : IRequest
    {
        public WmscRequest(Uri baseUrl, ITileSchema schema, IEnumerable<string> layers, IEnumerable<string> styles)
        {
            BaseUrl = baseUrl;
            Schema = schema;
            Layers = layers.ToList();
            Styles = styles.ToList();
        }

        public Uri BaseUrl { get; }
        public ITileSchema Schema { get; }
        public IList<string> Layers { get; }
        public IList<string> Styles { get; }
    }
}

namespace BruTile.Predefined
{
    public class WkstNederlandSchema : ITileSchema
    {
        public string Format { get; set; }
        public string Srs { get; set; }
    }
}
