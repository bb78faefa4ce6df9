// Stand-in for BruTile.MbTiles.MbTilesTileSource: tile source over an MBTiles file (metadata + tiles tables).
using System.Globalization;
using BruTile.Predefined;
using SQLite;

namespace BruTile.MbTiles;

/// <summary>
/// Source de tuiles lue dans un fichier MBTiles : la table <c>metadata</c> donne le schéma (bounds
/// en degrés → étendue en mètres Spherical Mercator, minzoom/maxzoom, name, format, attribution),
/// la table <c>tiles</c> donne les octets de chaque tuile. Les lignes MBTiles sont numérotées à la
/// manière TMS (rangée 0 en bas).
/// </summary>
public class MbTilesTileSource : ILocalTileSource
{
    const double EarthHalfCircumference = 20037508.342789244;
    const double MaxMercatorLatitude = 85.05112878;

    readonly SQLiteConnectionString connectionString;

    public MbTilesTileSource(SQLiteConnectionString connectionString)
    {
        this.connectionString = connectionString ?? throw new ArgumentNullException(nameof(connectionString));

        using var connection = new SQLiteConnection(connectionString);
        var metadata = ReadMetadata(connection);

        var format = metadata.TryGetValue("format", out var f) && !string.IsNullOrWhiteSpace(f) ? f.Trim() : "png";
        Name = metadata.TryGetValue("name", out var n) && !string.IsNullOrWhiteSpace(n) ? n.Trim() : Path.GetFileNameWithoutExtension(connectionString.DatabasePath);
        Attribution = new Attribution(metadata.TryGetValue("attribution", out var a) ? a ?? "" : "", null);

        var zoomLevels = ReadZoomLevels(connection, metadata);
        var extent = ReadExtent(connection, metadata, zoomLevels);

        Schema = new GlobalSphericalMercator(format, YAxis.TMS, zoomLevels, Name, extent);
    }

    public ITileSchema Schema { get; }

    public string Name { get; }

    public Attribution Attribution { get; }

    /// <summary>Octets de la tuile demandée, ou null si le fichier ne l'a pas.</summary>
    public Task<byte[]> GetTileAsync(TileInfo tileInfo)
    {
        ArgumentNullException.ThrowIfNull(tileInfo);
        var index = tileInfo.Index;

        // Le fichier range ses tuiles en TMS : une rangée OSM (0 en haut) est retournée.
        long row = Schema.YAxis == YAxis.TMS
            ? index.Row
            : (1L << index.Level) - 1 - index.Row;

        using var connection = new SQLiteConnection(connectionString);
        var bytes = connection.ExecuteScalar<byte[]>(
            "SELECT tile_data FROM tiles WHERE zoom_level = ? AND tile_column = ? AND tile_row = ?",
            index.Level, index.Col, row);
        return Task.FromResult(bytes);
    }

    static Dictionary<string, string> ReadMetadata(SQLiteConnection connection)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var row in connection.Query<MetadataRow>("SELECT name, value FROM metadata"))
        {
            if (row.Name is not null)
            {
                result[row.Name.Trim()] = row.Value;
            }
        }

        return result;
    }

    static List<int> ReadZoomLevels(SQLiteConnection connection, Dictionary<string, string> metadata)
    {
        int? min = ParseInt(metadata, "minzoom");
        int? max = ParseInt(metadata, "maxzoom");

        // Sans minzoom/maxzoom dans metadata, on prend les niveaux présents dans la table tiles.
        if (min is null || max is null)
        {
            var range = connection.Query<ZoomRange>("SELECT MIN(zoom_level) AS MinZoom, MAX(zoom_level) AS MaxZoom FROM tiles").FirstOrDefault();
            min ??= range?.MinZoom;
            max ??= range?.MaxZoom;
        }

        if (min is null || max is null)
        {
            throw new FormatException("MBTiles: no zoom levels (metadata minzoom/maxzoom missing and tiles table empty).");
        }

        if (min > max)
        {
            (min, max) = (max, min);
        }

        return Enumerable.Range(min.Value, max.Value - min.Value + 1).ToList();
    }

    static Extent ReadExtent(SQLiteConnection connection, Dictionary<string, string> metadata, List<int> zoomLevels)
    {
        if (metadata.TryGetValue("bounds", out var bounds) && !string.IsNullOrWhiteSpace(bounds))
        {
            var parts = bounds.Split(',');
            if (parts.Length != 4)
            {
                throw new FormatException($"MBTiles: bounds '{bounds}' is not 'minlon,minlat,maxlon,maxlat'.");
            }

            var values = parts.Select(p => double.Parse(p.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture)).ToArray();
            var (minX, minY) = FromLonLat(values[0], values[1]);
            var (maxX, maxY) = FromLonLat(values[2], values[3]);
            return new Extent(Math.Min(minX, maxX), Math.Min(minY, maxY), Math.Max(minX, maxX), Math.Max(minY, maxY));
        }

        // Sans bounds : l'étendue des tuiles présentes au niveau le plus bas.
        var level = zoomLevels[0];
        var range = connection.Query<TileRange>(
            "SELECT MIN(tile_column) AS MinCol, MAX(tile_column) AS MaxCol, MIN(tile_row) AS MinRow, MAX(tile_row) AS MaxRow FROM tiles WHERE zoom_level = ?",
            level).FirstOrDefault();
        if (range?.MinCol is null)
        {
            return new Extent(-EarthHalfCircumference, -EarthHalfCircumference, EarthHalfCircumference, EarthHalfCircumference);
        }

        var tileSize = 2 * EarthHalfCircumference / (1L << level);
        return new Extent(
            -EarthHalfCircumference + range.MinCol.Value * tileSize,
            -EarthHalfCircumference + range.MinRow.Value * tileSize,
            -EarthHalfCircumference + (range.MaxCol.Value + 1) * tileSize,
            -EarthHalfCircumference + (range.MaxRow.Value + 1) * tileSize);
    }

    /// <summary>Degrés WGS84 → mètres Spherical Mercator (EPSG:3857).</summary>
    static (double X, double Y) FromLonLat(double lon, double lat)
    {
        lat = Math.Clamp(lat, -MaxMercatorLatitude, MaxMercatorLatitude);
        var x = lon * EarthHalfCircumference / 180.0;
        var y = Math.Log(Math.Tan((90.0 + lat) * Math.PI / 360.0)) * EarthHalfCircumference / Math.PI;
        return (x, y);
    }

    static int? ParseInt(Dictionary<string, string> metadata, string key) =>
        metadata.TryGetValue(key, out var text) && int.TryParse(text?.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value)
            ? value
            : null;

    class MetadataRow
    {
        [Column("name")]
        public string Name { get; set; }

        [Column("value")]
        public string Value { get; set; }
    }

    class ZoomRange
    {
        public int? MinZoom { get; set; }

        public int? MaxZoom { get; set; }
    }

    class TileRange
    {
        public int? MinCol { get; set; }

        public int? MaxCol { get; set; }

        public int? MinRow { get; set; }

        public int? MaxRow { get; set; }
    }
}
