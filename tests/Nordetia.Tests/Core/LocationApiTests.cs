// The geocoding client ILocationApi (LocationApi: the photo viewer's address search and reverse lookup, and the file
// processor's lookup of GPS positions) against the geocoding stand-in.
using Nordetia.Core.Services;
using Xunit;

namespace Nordetia.Tests.Core;

public class LocationApiTests
{
    [Fact]
    public async Task Reverse_lookup_and_address_search_parse_the_answers_for_the_position_and_text_given()
    {
        using var server = StandInServer.Start("GeocodingServer");
        ILocationApi api = new RedirectedLocationApi(server.Url);

        var place = await api.ReverseLookup(48.8584, -2.2945);
        Assert.Equal((48.8584, "Cell 48N 2W"), (place.Latitude, place.Address.City));
        Assert.Equal(4, place.BoundingBox.Count);

        // The search is run again on the same client (LocationApi re-initialises before every request).
        var found = Assert.Single(await api.NormalizeAddress(place.Address.City));
        Assert.Equal("Cell 48N 2W", found.Address.City);
        Assert.InRange(found.Latitude, 48, 49);
    }
}
