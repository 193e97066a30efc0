// Tests for the geocoding stand-in (stubs/GeocodingServer), sent the Nominatim queries LocationApi builds.
using System.Text.Json.Nodes;
using Xunit;

namespace Nordetia.Tests.Servers
{
    public class GeocodingServerTests
    {
        [Fact]
        public async Task Reverse_lookup_and_search_answer_from_the_coordinates_and_text_given()
        {
            using var server = StandInServer.Start("GeocodingServer");
            using var client = new HttpClient(new LoopbackRedirectHandler(server.Url));

            // NominatimReverseLookupRequest: lat, lon, format=json, zoom=18.
            var place = JsonNode.Parse(await client.GetStringAsync("https://nominatim.openstreetmap.org/reverse?lat=48.8584&lon=-2.2945&format=json&zoom=18"));
            Assert.Equal(48.8584, double.Parse((string)place["lat"], System.Globalization.CultureInfo.InvariantCulture));
            Assert.Equal("Cell 48N 2W", (string)place["address"]["city"]);
            Assert.Equal(4, place["boundingbox"].AsArray().Count);

            // NominatimSearchRequest: q, format, limit, dedupe, addressdetails; the city name found above leads back there.
            var found = JsonNode.Parse(await client.GetStringAsync("https://nominatim.openstreetmap.org/search.php?q=Cell+48N+2W&format=json&limit=5&dedupe=1&addressdetails=1")).AsArray();
            var item = Assert.Single(found);
            Assert.Equal("Cell 48N 2W", (string)item["address"]["city"]);

            // Other text lands on a point of its own, the same each time.
            var a = await client.GetStringAsync("https://nominatim.openstreetmap.org/search?q=Main+St+%26+5th&format=json&limit=1&dedupe=1&addressdetails=0");
            var b = await client.GetStringAsync("https://nominatim.openstreetmap.org/search?q=Main+St+%26+5th&format=json&limit=1&dedupe=1&addressdetails=0");
            Assert.Equal(a, b);
            Assert.StartsWith("Main St & 5th", (string)JsonNode.Parse(a)[0]["display_name"]);
        }
    }
}
