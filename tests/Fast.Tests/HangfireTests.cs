/*
 * Requests the Hangfire dashboard path through a client from the shared fixture's factory. It
 * expects a 200 response whose body carries the dashboard title, which shows the page is served
 * without any sign-in.
 */
using System.Net;

namespace Fast.Tests;

[Collection("Database")]
public class HangfireTests
{
    private readonly DatabaseFixture fixture;

    public HangfireTests(DatabaseFixture fixture)
    {
        this.fixture = fixture;
    }

    [Fact]
    public async Task Dashboard_IsOpenWithAuthenticationOff()
    {
        var response = await fixture.Factory.CreateClient().GetAsync("hangfire");
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Contains("Hangfire Dashboard", await response.Content.ReadAsStringAsync());
    }
}
