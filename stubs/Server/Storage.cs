// Stands in for S3 (path style /{bucket}/{key} for AWSSDK.S3: GET, HEAD, PUT, list), the custom-map web server
// (/<name>.mbtiles) and the online base-map WMTS capabilities. Objects come from data/s3/<bucket>/ and data/web/,
// plus the maps and images data/generated.json describes, made at start; PUTs are kept in memory.
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Net.Http.Headers;
using SQLite;

namespace BrideZaServer;

public record StoredObject(byte[] Data, string ContentType, DateTime Modified)
{
    public string ETag { get; } = "\"" + Convert.ToHexStringLower(MD5.HashData(Data)) + "\"";
}

public class ObjectStore
{
    /// <summary>Keyed "bucket/key"; the web folder is the bucket "".</summary>
    public readonly ConcurrentDictionary<string, StoredObject> Objects = new();
    public readonly HashSet<string> Buckets = new() { "" };
    /// <summary>Tiles of the generated maps by (zoom, x, y) with y counted from the top, for the WMTS.</summary>
    public readonly Dictionary<(int, int, int), byte[]> Tiles = new();
    static readonly FileExtensionContentTypeProvider types = new();

    public ObjectStore(string dataDir)
    {
        var s3 = Path.Combine(dataDir, "s3");
        foreach (var bucket in Directory.GetDirectories(s3))
        {
            Buckets.Add(Path.GetFileName(bucket));
            Load(Path.GetFileName(bucket), bucket);
        }
        Load("", Path.Combine(dataDir, "web"));
        foreach (var g in JsonDocument.Parse(File.ReadAllText(Path.Combine(dataDir, "generated.json"))).RootElement.EnumerateArray())
        {
            var color = Convert.ToUInt32(g.GetProperty("color").GetString(), 16);
            var key = g.GetProperty("key").GetString();
            Put(g.GetProperty("bucket").GetString(), key, key.EndsWith(".png") ? Png(color) : MbTiles(g, color), null);
        }
    }

    void Load(string bucket, string dir)
    {
        if (Directory.Exists(dir))
            foreach (var f in Directory.GetFiles(dir, "*", SearchOption.AllDirectories))
                Objects[bucket + "/" + Path.GetRelativePath(dir, f).Replace('\\', '/')] = new StoredObject(File.ReadAllBytes(f), Type(f), File.GetLastWriteTimeUtc(f));
    }

    /// <summary>
    /// When the PUT carries no Content-Type, the type here is guessed from the key's extension; S3
    /// itself stores such an object as binary/octet-stream.
    /// </summary>
    public StoredObject Put(string bucket, string key, byte[] data, string contentType) =>
        Objects[bucket + "/" + key] = new StoredObject(data, contentType ?? Type(key), DateTime.UtcNow);

    static string Type(string name) => types.TryGetContentType(name, out var t) ? t : name.EndsWith(".mbtiles") ? "application/vnd.sqlite3" : "binary/octet-stream";

    /// <summary>An MBTiles file (metadata and tiles tables) covering bounds [w, s, e, n] at minzoom..maxzoom, each tile one colour.</summary>
    byte[] MbTiles(JsonElement g, uint color)
    {
        var b = g.GetProperty("bounds").EnumerateArray().Select(x => x.GetDouble()).ToArray();
        int min = g.GetProperty("minzoom").GetInt32(), max = g.GetProperty("maxzoom").GetInt32();
        var path = Path.Combine(Path.GetTempPath(), $"bz-{Guid.NewGuid():N}.mbtiles");
        var tile = Png(color);
        using (var db = new SQLiteConnection(path))
        {
            db.Execute("CREATE TABLE metadata (name TEXT, value TEXT)");
            db.Execute("CREATE TABLE tiles (zoom_level INTEGER, tile_column INTEGER, tile_row INTEGER, tile_data BLOB)");
            db.Execute("CREATE UNIQUE INDEX tile_index ON tiles (zoom_level, tile_column, tile_row)");
            var meta = new Dictionary<string, string>
            {
                ["name"] = g.GetProperty("name").GetString(), ["type"] = "overlay", ["version"] = "1.1", ["format"] = "png",
                ["description"] = g.GetProperty("description").GetString(), ["bounds"] = string.Join(",", b.Select(x => x.ToString(System.Globalization.CultureInfo.InvariantCulture))),
                ["minzoom"] = min.ToString(), ["maxzoom"] = max.ToString()
            };
            foreach (var (k, v) in meta)
                db.Execute("INSERT INTO metadata (name, value) VALUES (?, ?)", k, v);
            for (var z = min; z <= max; z++)
                for (var x = TileX(b[0], z); x <= TileX(b[2], z); x++)
                    for (var y = TileY(b[3], z); y <= TileY(b[1], z); y++)
                    {
                        db.Execute("INSERT INTO tiles VALUES (?, ?, ?, ?)", z, x, (1 << z) - 1 - y, tile);
                        Tiles[(z, x, y)] = tile;
                    }
        }
        var bytes = File.ReadAllBytes(path);
        File.Delete(path);
        return bytes;
    }

    static int TileX(double lng, int z) => (int)Math.Floor((lng + 180) / 360 * (1 << z));

    static int TileY(double lat, int z)
    {
        var r = lat * Math.PI / 180;
        return (int)Math.Floor((1 - Math.Log(Math.Tan(r) + 1 / Math.Cos(r)) / Math.PI) / 2 * (1 << z));
    }

    /// <summary>A 256x256 PNG of one RGBA colour.</summary>
    static byte[] Png(uint rgba)
    {
        const int size = 256;
        var raw = new byte[size * (size * 4 + 1)];
        for (var i = 0; i < raw.Length; i++)
            raw[i] = i % (size * 4 + 1) == 0 ? (byte)0 : (byte)(rgba >> (8 * (3 - (i % (size * 4 + 1) - 1) % 4)));
        var idat = new MemoryStream();
        using (var z = new ZLibStream(idat, CompressionLevel.SmallestSize, true))
            z.Write(raw);
        var png = new MemoryStream();
        png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
        Chunk(png, "IHDR", Be(size).Concat(Be(size)).Concat(new byte[] { 8, 6, 0, 0, 0 }).ToArray());
        Chunk(png, "IDAT", idat.ToArray());
        Chunk(png, "IEND", Array.Empty<byte>());
        return png.ToArray();
    }

    static void Chunk(Stream s, string type, byte[] data)
    {
        var td = Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
        uint crc = 0xFFFFFFFF;
        foreach (var x in td)
        {
            crc ^= x;
            for (var k = 0; k < 8; k++)
                crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
        }
        s.Write(Be((uint)data.Length));
        s.Write(td);
        s.Write(Be(~crc));
    }

    static byte[] Be(uint v) => new[] { (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v };
    static byte[] Be(int v) => Be((uint)v);
}

public static class Storage
{
    public static void Map(WebApplication app, ObjectStore store)
    {
        app.MapMethods("/{name}.mbtiles", new[] { "GET", "HEAD" }, (HttpContext c, string name) => Get(c, store, "", name + ".mbtiles"));
        app.MapGet("/arcgis/rest/services/MarineChart_Services/NOAACharts/MapServer/WMTS", (HttpRequest r) => Capabilities(r, "NOAACharts"));
        // Any user and style name are accepted and no access_token is read; the Mapbox styles API
        // requires an access token on each request.
        app.MapGet("/styles/v1/{user}/{style}/wmts", (HttpRequest r, string style) => Capabilities(r, style));
        app.MapGet("/wmts/tile/{z:int}/{y:int}/{x:int}.png", (int z, int y, int x) =>
            store.Tiles.TryGetValue((z, x, y), out var t) ? Results.Bytes(t, "image/png") : Results.NotFound());

        app.MapGet("/{bucket}", (HttpRequest r, string bucket) => List(r, store, bucket));
        app.MapMethods("/{bucket}/{**key}", new[] { "GET", "HEAD" }, (HttpContext c, string bucket, string key) => Get(c, store, bucket, key));
        app.MapPut("/{bucket}/{**key}", async (HttpContext c, string bucket, string key) =>
        {
            // No Authorization header or request signature is checked, so every PUT into a known
            // bucket succeeds; S3 refuses a request whose signature does not verify.
            if (!store.Buckets.Contains(bucket) || bucket == "")
                return Error(c, 404, "NoSuchBucket", "The specified bucket does not exist");
            var body = new MemoryStream();
            await c.Request.Body.CopyToAsync(body);
            var data = body.ToArray();
            if (c.Request.Headers.ContentEncoding.ToString().Contains("aws-chunked") || c.Request.Headers["x-amz-content-sha256"].ToString().StartsWith("STREAMING-"))
                data = Dechunk(data);
            c.Response.Headers.ETag = store.Put(bucket, key, data, c.Request.ContentType).ETag;
            return Results.Ok();
        });
    }

    static IResult Get(HttpContext c, ObjectStore store, string bucket, string key)
    {
        if (!store.Buckets.Contains(bucket))
            return Error(c, 404, "NoSuchBucket", "The specified bucket does not exist");
        if (!store.Objects.TryGetValue(bucket + "/" + key, out var o))
            return Error(c, 404, "NoSuchKey", "The specified key does not exist.");
        return Results.Bytes(o.Data, o.ContentType, lastModified: o.Modified, entityTag: EntityTagHeaderValue.Parse(o.ETag), enableRangeProcessing: true);
    }

    /// <summary>ListObjects (v1 or v2): keys under prefix, folded at delimiter into CommonPrefixes.</summary>
    static IResult List(HttpRequest r, ObjectStore store, string bucket)
    {
        if (!store.Buckets.Contains(bucket) || bucket == "")
            return Error(r.HttpContext, 404, "NoSuchBucket", "The specified bucket does not exist");
        // Only prefix and delimiter are read; max-keys, marker, continuation-token and start-after
        // are ignored. Every matching key comes back in one page with IsTruncated false, whereas
        // S3 returns at most 1000 keys per page and sets IsTruncated when more remain.
        string prefix = r.Query["prefix"], delimiter = r.Query["delimiter"];
        var xml = new StringBuilder($"<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<ListBucketResult xmlns=\"http://s3.amazonaws.com/doc/2006-03-01/\"><Name>{bucket}</Name><Prefix>{SecurityElement.Escape(prefix)}</Prefix>");
        var keys = store.Objects.Where(o => o.Key.StartsWith(bucket + "/" + prefix)).OrderBy(o => o.Key, StringComparer.Ordinal).ToList();
        var folders = new SortedSet<string>(StringComparer.Ordinal);
        var count = 0;
        foreach (var (full, o) in keys)
        {
            var key = full[(bucket.Length + 1)..];
            var cut = string.IsNullOrEmpty(delimiter) ? -1 : key.IndexOf(delimiter, (prefix ?? "").Length, StringComparison.Ordinal);
            if (cut >= 0)
            {
                folders.Add(key[..(cut + delimiter.Length)]);
                continue;
            }
            count++;
            xml.Append($"<Contents><Key>{SecurityElement.Escape(key)}</Key><LastModified>{o.Modified:yyyy-MM-ddTHH:mm:ss.fffZ}</LastModified><ETag>{SecurityElement.Escape(o.ETag)}</ETag><Size>{o.Data.Length}</Size><StorageClass>STANDARD</StorageClass></Contents>");
        }
        foreach (var f in folders)
            xml.Append($"<CommonPrefixes><Prefix>{SecurityElement.Escape(f)}</Prefix></CommonPrefixes>");
        // KeyCount is written for every listing, since list-type is never read; S3 leaves KeyCount
        // out of a version 1 ListObjects response.
        xml.Append($"<KeyCount>{count + folders.Count}</KeyCount><MaxKeys>1000</MaxKeys><IsTruncated>false</IsTruncated></ListBucketResult>");
        return Results.Text(xml.ToString(), "application/xml");
    }

    static IResult Error(HttpContext c, int status, string code, string message)
    {
        c.Response.Headers["x-amz-request-id"] = Guid.NewGuid().ToString("N")[..16];
        if (HttpMethods.IsHead(c.Request.Method))
            return Results.StatusCode(status);
        return Results.Text($"<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<Error><Code>{code}</Code><Message>{message}</Message><Resource>{SecurityElement.Escape(c.Request.Path)}</Resource></Error>", "application/xml", statusCode: status);
    }

    /// <summary>Strips aws-chunked framing: "size-hex[;chunk-signature=...]\r\n data \r\n" until a 0 chunk (trailers follow).</summary>
    static byte[] Dechunk(byte[] b)
    {
        var o = new MemoryStream();
        for (var i = 0; i < b.Length;)
        {
            var e = i;
            while (e + 1 < b.Length && !(b[e] == '\r' && b[e + 1] == '\n'))
                e++;
            // Any chunk-signature after the ';' and any trailing checksum are dropped unchecked;
            // S3 verifies the chunk signatures of a signed streaming upload and rejects the upload
            // on a mismatch.
            var n = Convert.ToInt32(Encoding.ASCII.GetString(b, i, e - i).Split(';')[0], 16);
            if (n == 0)
                break;
            o.Write(b, e + 2, n);
            i = e + 2 + n + 2;
        }
        return o.ToArray();
    }

    /// <summary>A WMTS 1.0.0 capabilities document: one layer in web-mercator tiles served from /wmts/tile.</summary>
    static IResult Capabilities(HttpRequest r, string layer)
    {
        var root = $"{r.Scheme}://{r.Host}";
        var matrices = new StringBuilder();
        for (var z = 0; z <= 18; z++)
            matrices.Append($"<TileMatrix><ows:Identifier>{z}</ows:Identifier><ScaleDenominator>{559082264.0287178 / (1 << z):R}</ScaleDenominator><TopLeftCorner>-20037508.3427892 20037508.3427892</TopLeftCorner><TileWidth>256</TileWidth><TileHeight>256</TileHeight><MatrixWidth>{1 << z}</MatrixWidth><MatrixHeight>{1 << z}</MatrixHeight></TileMatrix>");
        var xml = $"""
            <?xml version="1.0" encoding="UTF-8"?>
            <Capabilities xmlns="http://www.opengis.net/wmts/1.0" xmlns:ows="http://www.opengis.net/ows/1.1" xmlns:xlink="http://www.w3.org/1999/xlink" version="1.0.0">
            <ows:ServiceIdentification><ows:Title>{layer}</ows:Title><ows:ServiceType>OGC WMTS</ows:ServiceType><ows:ServiceTypeVersion>1.0.0</ows:ServiceTypeVersion></ows:ServiceIdentification>
            <Contents><Layer><ows:Title>{layer}</ows:Title><ows:Identifier>{layer}</ows:Identifier>
            <ows:WGS84BoundingBox><ows:LowerCorner>-180 -85.0511287798</ows:LowerCorner><ows:UpperCorner>180 85.0511287798</ows:UpperCorner></ows:WGS84BoundingBox>
            <Style isDefault="true"><ows:Identifier>default</ows:Identifier></Style><Format>image/png</Format>
            <TileMatrixSetLink><TileMatrixSet>GoogleMapsCompatible</TileMatrixSet></TileMatrixSetLink>
            <ResourceURL format="image/png" resourceType="tile" template="{root}/wmts/tile/{"{TileMatrix}/{TileRow}/{TileCol}"}.png"/></Layer>
            <TileMatrixSet><ows:Identifier>GoogleMapsCompatible</ows:Identifier><ows:SupportedCRS>urn:ogc:def:crs:EPSG::3857</ows:SupportedCRS>{matrices}</TileMatrixSet></Contents>
            </Capabilities>
            """;
        return Results.Text(xml, "application/xml");
    }
}
