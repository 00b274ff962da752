using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Fast.Database.Models;

namespace Fast.Tests;

[Collection("Database")]
public class AuthControllerTests
{
    private readonly DatabaseFixture fixture;
    private readonly HttpClient client;

    public AuthControllerTests(DatabaseFixture fixture)
    {
        this.fixture = fixture;
        fixture.Reset();
        client = fixture.Factory.CreateClient(new() { AllowAutoRedirect = false });
    }

    [Theory]
    [InlineData("/x", "/x")]
    [InlineData("http://elsewhere/", "/")]
    public async Task Login_RedirectsOnlyToLocalUrls(string returnUrl, string expected)
    {
        var response = await client.GetAsync("api/Auth/Login?returnUrl=" + Uri.EscapeDataString(returnUrl));
        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        Assert.Equal(expected, response.Headers.Location!.OriginalString);
    }

    [Fact]
    public async Task CheckCookieStatus_ReportsSystemSignedIn()
    {
        var json = await client.GetFromJsonAsync<JsonElement>("api/Auth/CheckCookieStatus");
        Assert.Equal("System", json.GetProperty("username").GetString());
        Assert.True(json.GetProperty("isAuthenticated").GetBoolean());
    }

    [Theory]
    [InlineData("", "%2F")]
    [InlineData("/x", "%2Fx")]
    [InlineData("http://elsewhere/", "%2F")]
    public async Task Logout_RedirectsToTheTenantLogoutUrl(string redirectUri, string expected)
    {
        using (var db = fixture.Db())
        {
            db.AppSettings.Add(new AppSetting { Name = "AzureAd-TenantId", Value = "tenant-1" });
            db.SaveChanges();
        }
        var response = await client.GetAsync("api/Auth/Logout?redirectUri=" + Uri.EscapeDataString(redirectUri));
        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        Assert.Equal(DatabaseFixture.Settings("AzureAd:Instance") + "tenant-1/oauth2/v2.0/logout?post_logout_redirect_uri=" + expected, response.Headers.Location!.OriginalString);
        Assert.Contains(response.Headers.GetValues("Set-Cookie"), x => x.StartsWith("FastAppBffCookie="));
    }
}
