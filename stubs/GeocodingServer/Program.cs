// Stand-in for the Nominatim geocoding API (reverse lookup and search) that LocationApi / ILocationApi call.
//
// GeocodingServer [--urls http://127.0.0.1:PORT] [--port PORT]
// There is no map data: a place is the grid cell the coordinates fall in. Reverse lookup names the cells around the
// point (1/1000 degree "Block", whole-degree "Cell", ten-degree "Region", hemisphere "country"); search reads
// "lat, lon" or a cell name back to its coordinates, and finds no place for any other text.
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using StandIns;

var inv = CultureInfo.InvariantCulture;

StandInHost.Run("GeocodingServer", StandInHost.Urls(args, "http://127.0.0.1:8830"), request => Task.FromResult(Route(request)));

Response Route(Request request)
{
    if (request.Method != "GET") return null;
    switch (request.Path.TrimEnd('/'))
    {
        case "/reverse":
        case "/reverse.php":
            if (!double.TryParse(request.Query["lat"], NumberStyles.Float, inv, out var lat) || !double.TryParse(request.Query["lon"], NumberStyles.Float, inv, out var lon)
                || Math.Abs(lat) > 90 || Math.Abs(lon) > 180)
                return Response.Error(400, "lat and lon must be decimal degrees");
            return Response.Json(Place(lat, lon, null, addressDetails: true));

        case "/search":
        case "/search.php":
            var q = request.Query["q"]?.Trim();
            if (string.IsNullOrEmpty(q)) return Response.Error(400, "q required");
            int limit = int.TryParse(request.Query["limit"], out var l) && l > 0 ? l : 10;
            bool details = request.Query["addressdetails"] == "1";
            return Response.Json(Search(q).Take(limit).Select(p => Place(p.Lat, p.Lon, q, details)).ToArray());

        default:
            return null;
    }
}

IEnumerable<(double Lat, double Lon)> Search(string q)
{
    var pair = Regex.Match(q, @"^\s*(-?\d+(?:\.\d+)?)\s*[,; ]\s*(-?\d+(?:\.\d+)?)\s*$");
    if (pair.Success)
    {
        double lat = double.Parse(pair.Groups[1].Value, inv), lon = double.Parse(pair.Groups[2].Value, inv);
        if (Math.Abs(lat) <= 90 && Math.Abs(lon) <= 180) { yield return (lat, lon); yield break; }
    }
    // "Block 48.858N 2.294E" / "Cell 48N 2E" (the names reverse lookup gives) come back as the cell's centre.
    var cell = Regex.Match(q, @"(Block|Cell)\s+(\d+(?:\.\d+)?)([NS])\s+(\d+(?:\.\d+)?)([EW])", RegexOptions.IgnoreCase);
    if (cell.Success)
    {
        double size = cell.Groups[1].Value.Equals("Block", StringComparison.OrdinalIgnoreCase) ? 0.001 : 1;
        double lat = double.Parse(cell.Groups[2].Value, inv) * (cell.Groups[3].Value.ToUpperInvariant() == "S" ? -1 : 1);
        double lon = double.Parse(cell.Groups[4].Value, inv) * (cell.Groups[5].Value.ToUpperInvariant() == "W" ? -1 : 1);
        yield return (lat + Math.Sign(lat == 0 ? 1 : lat) * size / 2, lon + Math.Sign(lon == 0 ? 1 : lon) * size / 2);
    }
}

Dictionary<string, object> Place(double lat, double lon, string query, bool addressDetails)
{
    string ns = lat < 0 ? "S" : "N", ew = lon < 0 ? "W" : "E";
    string F(double v, int decimals) => Math.Round(Math.Abs(v), decimals).ToString("0." + new string('#', Math.Max(1, decimals)), inv).TrimEnd('.');
    double blockLat = Math.Truncate(lat * 1000) / 1000, blockLon = Math.Truncate(lon * 1000) / 1000;
    var address = new Dictionary<string, object>
    {
        ["road"] = $"Block {F(blockLat, 3)}{ns} {F(blockLon, 3)}{ew}",
        ["suburb"] = $"Sector {F(Math.Truncate(lat * 10) / 10, 1)}{ns} {F(Math.Truncate(lon * 10) / 10, 1)}{ew}",
        ["city"] = $"Cell {F(Math.Truncate(lat), 0)}{ns} {F(Math.Truncate(lon), 0)}{ew}",
        ["state"] = $"Region {F(Math.Truncate(lat / 10) * 10, 0)}{ns} {F(Math.Truncate(lon / 10) * 10, 0)}{ew}",
        ["country"] = (lat < 0 ? "South" : "North") + (lon < 0 ? "west" : "east") + " Land",
        ["country_code"] = (ns + ew).ToLowerInvariant(),
        ["postcode"] = $"{(int)Math.Floor(lat + 90):000}{(int)Math.Floor(lon + 180):000}",
    };
    var parts = new List<string>();
    if (query != null) parts.Add(query);
    parts.AddRange(new[] { "road", "suburb", "city", "state", "postcode", "country" }.Select(k => (string)address[k]));
    long osmId = Math.Abs(BitConverter.ToInt32(SHA256.HashData(Encoding.UTF8.GetBytes((string)address["road"])), 0));
    double lat0 = Math.Max(-90, lat - 0.0005), lat1 = Math.Min(90, lat + 0.0005), lon0 = Math.Max(-180, lon - 0.0005), lon1 = Math.Min(180, lon + 0.0005);
    var place = new Dictionary<string, object>
    {
        ["place_id"] = osmId.ToString(inv),
        ["osm_type"] = "node",
        ["osm_id"] = osmId.ToString(inv),
        ["lat"] = lat.ToString("R", inv),
        ["lon"] = lon.ToString("R", inv),
        ["display_name"] = string.Join(", ", parts),
        ["class"] = "place",
        ["type"] = "locality",
        // Nominatim's order: south, north, west, east.
        ["boundingbox"] = new[] { lat0, lat1, lon0, lon1 }.Select(v => v.ToString("R", inv)).ToArray(),
    };
    if (addressDetails) place["address"] = address;
    return place;
}
