/*
 * Checks the sign-in session kept in Services.Store. It covers a browser sign-in through
 * Services.Auth, silent renewal after the service expires the token, and sign-out both from this
 * side and when the service revokes the session. After sign-out in either form, an API call fails
 * with the code SIGNED_OUT.
 */
using Prilalor.Core;
using Prilalor.Core.Mcp;
using Xunit;

namespace Prilalor.Tests.Service;

[Collection(RenderServiceCollection.Name)]
public class SignInTests
{
    [Fact]
    public async Task SignInRenewsATokenTheServiceLetExpireAndSignsOut()
    {
        // The browser the sign-in opens follows the authorize address back to the loopback listener.
        var session = await Services.Auth.SignInAsync(CancellationToken.None);
        Assert.True(session.SignedIn);
        Assert.Equal("free", (await Services.Api.AccountAsync(CancellationToken.None)).Plan);

        await StandIn.AdminAsync("/admin/tokens/expire");
        // This account call renews the expired token, so the stored access token now differs from
        // the one the sign-in returned.
        await Services.Api.AccountAsync(CancellationToken.None);
        Assert.NotEqual(session.AccessToken, Services.Store.Load().AccessToken);

        Services.Auth.SignOut();
        var e = await Assert.ThrowsAsync<PrilalorException>(() => Services.Api.AccountAsync(CancellationToken.None));
        Assert.Equal("SIGNED_OUT", e.Code);
    }

    [Fact]
    public async Task ASessionTheServiceEndedIsSignedOutHereToo()
    {
        await StandIn.SignedInAsync();
        // Revoking on the service ends the session there, without any call from this side.
        await StandIn.AdminAsync("/admin/tokens/revoke");

        var e = await Assert.ThrowsAsync<PrilalorException>(() => Services.Api.AccountAsync(CancellationToken.None));
        Assert.Equal("SIGNED_OUT", e.Code);
        // The refused call also clears the stored session, so the store reports not signed in.
        Assert.False(Services.Store.Load().SignedIn);
    }
}
