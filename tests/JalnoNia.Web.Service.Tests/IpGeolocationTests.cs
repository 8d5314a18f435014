/*
 * Checks geolocation through the program's MediatR commands against the fixture's IpGeolocation,
 * whose Lookups counter shows how many calls reached it. One test asks for a known address twice
 * and an unknown one once. The other registers a gamer with NetBird, enrolls a peer from a known
 * address, and resolves the gamer's location from a different HTTP address.
 */
using JalnoNia.Web.Domain;
using JalnoNia.Web.Infrastructure;
using JalnoNia.Web.Service.Commands;
using JalnoNia.Web.Service.Commands.IpGeolocation;

namespace JalnoNia.Web.Service.Tests;

[Collection("Program")]
public class IpGeolocationTests(ProgramFixture program)
{
    [Fact]
    public async Task AddressIsLocatedOnceThenFromCacheAndUnknownOneHasNone()
    {
        // The count is read first because other tests share the fixture and may already have
        // raised it, so only the difference is checked.
        var lookups = program.IpGeolocation.Lookups;

        Assert.Equal(new GeoLocation(52.52, 13.405), await program.SendAsync(new GetCachedGeoLocationCommand("203.0.113.50")));
        Assert.Equal(new GeoLocation(52.52, 13.405), await program.SendAsync(new GetCachedGeoLocationCommand("203.0.113.50")));
        Assert.Equal(lookups + 1, program.IpGeolocation.Lookups);

        Assert.Null(await program.SendAsync(new GetCachedGeoLocationCommand("198.51.100.9")));
    }

    [Fact]
    public async Task ClientIsLocatedByItsNetBirdPeerWhenTheHttpAddressIsUnknown()
    {
        var gamer = new Gamer { Email = "geo@netbird.test", FirebaseId = Guid.NewGuid().ToString(), Created = DateTime.UtcNow, LastUpdate = DateTime.UtcNow };
        await program.InScopeAsync(async services =>
        {
            var context = services.GetRequiredService<TorrariaWebDbContext>();
            context.Add(gamer);
            return await context.SaveChangesAsync();
        });
        var key = await program.SendAsync(new RegisterNetBirdGamerCommand(gamer.Id));
        program.NetBird.EnrollPeer(key.SetupKey!, "203.0.113.99");

        var location = await program.SendAsync(new ResolveClientGeoLocationCommand(gamer.FirebaseId, "198.51.100.10"));

        Assert.Equal(new ClientGeoLocation(52.52, 13.405, "203.0.113.99", "netbird"), location);
    }
}
