using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Fast.Database.Models;
using Fast.Logic;
using Fast.Models;
using Fast.Shared;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.DependencyInjection;

namespace Fast.Tests;

/// <summary>
/// Endpoints for these tests only: a [Permission] action and a shared-secret action.
/// </summary>
[ApiController]
[Route("api/[controller]/[action]")]
public class AuthTestController : ControllerBase
{
    [Permission("Deals", PermissionType.View)]
    public int ViewDeals() => Util.GetAppUserId(User);

    [Permission("Nothing such", PermissionType.View)]
    public int Unknown() => 0;

    [Authorize(AuthenticationSchemes = "SharedSecret")]
    public string Secret() => User.Identity!.Name!;

}

/// <summary>
/// The program with IsAuthenticationEnabled true, signing in through the sign-in stand-in
/// (stubs/signin on 127.0.0.1:5104, started by test.sh).
/// </summary>
[Collection("Database")]
public class AuthEnabledTests : IDisposable
{
    private static WebApplicationFactory<Fast.Web.Program>? factory;
    private static readonly HttpClient standIn = new(new HttpClientHandler { AllowAutoRedirect = false }) { BaseAddress = new(DatabaseFixture.Settings("AzureAd:Authority") + "/") };
    private readonly DatabaseFixture fixture;
    private readonly HttpClient client;

    public AuthEnabledTests(DatabaseFixture fixture)
    {
        this.fixture = fixture;
        fixture.Reset();
        factory ??= fixture.Factory.WithWebHostBuilder(b => b.UseSetting("IsAuthenticationEnabled", "true")
            .ConfigureServices(s => s.AddControllers().AddApplicationPart(typeof(AuthTestController).Assembly)));
        client = NewClient();
        ProgramShared.IsAuthenticationEnabled = true;
    }

    public void Dispose() => ProgramShared.IsAuthenticationEnabled = false;

    private static HttpClient NewClient() => factory!.CreateClient(new() { AllowAutoRedirect = false, BaseAddress = new("https://localhost") });

    /// <summary>
    /// Login, the stand-in signing in the given user, then the program's callback; gives the callback's answer.
    /// </summary>
    private static async Task<HttpResponseMessage> SignIn(HttpClient client, string email)
    {
        var login = await client.GetAsync("api/Auth/Login?returnUrl=/x");
        var authorize = await standIn.GetAsync(login.Headers.Location + "&user=" + Uri.EscapeDataString(email));
        return await client.GetAsync(authorize.Headers.Location);
    }

    /// <summary>
    /// An access token from the stand-in, by its authorization-code flow.
    /// </summary>
    private static async Task<string> AccessToken(string email)
    {
        var clientId = DatabaseFixture.Settings("AzureAd:ClientId");
        var authorize = await standIn.GetAsync($"authorize?response_type=code&client_id={clientId}&redirect_uri=http://127.0.0.1/cb&user={email}");
        var token = await standIn.PostAsync("token", new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["grant_type"] = "authorization_code", ["code"] = QueryHelpers.ParseQuery(authorize.Headers.Location!.Query)["code"]!,
            ["client_id"] = clientId, ["client_secret"] = DatabaseFixture.Settings("AzureAd:ClientSecret"), ["redirect_uri"] = "http://127.0.0.1/cb",
        }));
        return (await token.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("access_token").GetString()!;
    }

    private int AddUser(string email, DateTimeOffset? lockoutEnd = null)
    {
        using var db = fixture.Db();
        var user = new AppUser { UserName = email, Email = email, NormalizedEmail = email.ToUpperInvariant(), LockoutEnd = lockoutEnd };
        db.AppUsers.Add(user);
        db.SaveChanges();
        return user.Id;
    }

    /// <summary>
    /// Actions deals/prices/users (view screens under two modules). Group 1 allows all actions but
    /// refuses prices and users; group 2 allows prices. Alice is in both; Bob only in group 3 (prices).
    /// </summary>
    private (int alice, int bob) AddGroups()
    {
        var alice = AddUser("alice@example.com");
        var bob = AddUser("bob@example.com");
        using var db = fixture.Db();
        SecurityAction Action(string name) => new() { Name = name, IsView = true };
        var (deals, prices, users, all) = (Action("deals"), Action("prices"), Action("users"), Action("all actions"));
        var trading = new Screen { Name = "Trading", Description = "Trading Module" };
        var admin = new Screen { Name = "Admin", Description = "Admin Module" };
        db.Screens.AddRange(trading, admin,
            new Screen { Name = "Deals", Path = "#/deals", IsVisible = true, Parent = trading, SecurityAction = deals },
            new Screen { Name = "Prices", Path = "#/prices", IsVisible = true, Parent = trading, SecurityAction = prices },
            new Screen { Name = "Users", Path = "#/users", IsVisible = true, Parent = admin, SecurityAction = users });
        void Group(int userId, params (SecurityAction action, bool allowed, bool view)[] permissions)
        {
            var group = new SecurityGroup { Name = "g" + db.SecurityGroups.Local.Count };
            group.SecurityUserGroups.Add(new SecurityUserGroup { UserId = userId });
            foreach (var (action, allowed, view) in permissions)
                group.SecurityGroupPermissions.Add(new() { SecurityAction = action, IsAllowed = allowed, IsViewAllowed = view });
            db.SecurityGroups.Add(group);
        }
        Group(alice, (all, true, false), (prices, true, false), (users, true, false));
        Group(alice, (prices, false, true));
        Group(bob, (prices, false, true));
        db.SaveChanges();
        return (alice, bob);
    }

    [Fact]
    public async Task Login_ThroughTheStandIn_SetsTheCookie_AndReturnsToTheUrl()
    {
        AddUser("alice@example.com");
        var callback = await SignIn(client, "alice@example.com");
        Assert.Equal("/x", callback.Headers.Location!.OriginalString);
        Assert.Contains(callback.Headers.GetValues("Set-Cookie"), x => x.StartsWith("FastAppBffCookie="));

        var status = await client.GetFromJsonAsync<JsonElement>("api/Auth/CheckCookieStatus");
        Assert.Equal("alice@example.com", status.GetProperty("username").GetString());
        Assert.True(status.GetProperty("isAuthenticated").GetBoolean());
        Assert.False((await NewClient().GetFromJsonAsync<JsonElement>("api/Auth/CheckCookieStatus")).GetProperty("isAuthenticated").GetBoolean());

        // The login hint cookie written at sign-in goes to the provider on the next login.
        var again = await client.GetAsync("api/Auth/Login?returnUrl=/x");
        Assert.Contains("login_hint=alice%40example.com", again.Headers.Location!.Query);
    }

    [Fact]
    public async Task Login_RefusesAnUnknownOrLockedOutUser()
    {
        AddUser("carol@example.com", DateTimeOffset.UtcNow.AddHours(1));
        foreach (var email in new[] { "nobody@example.com", "carol@example.com" })
        {
            var callback = await SignIn(client, email);
            Assert.Equal(HttpStatusCode.Forbidden, callback.StatusCode);
            Assert.DoesNotContain(callback.Headers.TryGetValues("Set-Cookie", out var c) ? c : [], x => x.StartsWith("FastAppBffCookie="));
        }
    }

    [Fact]
    public async Task GetCommonData_GivesOnlyTheScreensAndModulesTheGroupsAllow()
    {
        AddGroups();
        await SignIn(client, "alice@example.com");
        var json = await client.GetFromJsonAsync<JsonElement>("api/Common/GetCommonData");

        var module = Assert.Single(json.GetProperty("moduleMenus").EnumerateArray());
        Assert.Equal("Trading", module.GetProperty("name").GetString());
        Assert.Equal(["Deals", "Prices"], module.GetProperty("children").EnumerateArray().Select(x => x.GetProperty("name").GetString()));
        Assert.Equal(["Deals", "Prices", "Trading"], json.GetProperty("screenItems").EnumerateArray()
            .Where(x => x.GetProperty("userHasPermission").GetBoolean()).Select(x => x.GetProperty("name").GetString()).Order());
    }

    [Fact]
    public async Task PermissionEndpoint_AdmitsAPermittedUserByCookieOrBearer_AndRefusesAnother()
    {
        var (alice, _) = AddGroups();
        await SignIn(client, "alice@example.com");
        Assert.Equal(alice.ToString(), await client.GetStringAsync("api/AuthTest/ViewDeals"));

        var bob = NewClient();
        await SignIn(bob, "bob@example.com");
        Assert.Equal(HttpStatusCode.Forbidden, (await bob.GetAsync("api/AuthTest/ViewDeals")).StatusCode);

        var anonymous = await NewClient().GetAsync("api/AuthTest/ViewDeals");
        Assert.StartsWith(DatabaseFixture.Settings("AzureAd:Authority") + "/authorize", anonymous.Headers.Location!.ToString());

        var bearer = NewClient();
        bearer.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", await AccessToken("alice@example.com"));
        Assert.Equal(alice.ToString(), await bearer.GetStringAsync("api/AuthTest/ViewDeals"));
        bearer.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", await AccessToken("bob@example.com"));
        Assert.Equal(HttpStatusCode.Forbidden, (await bearer.GetAsync("api/AuthTest/ViewDeals")).StatusCode);
    }

    [Fact]
    public async Task PermissionEndpoint_RefusesAUserInNoGroup_AndFailsOnAnUnknownAction()
    {
        AddGroups();
        AddUser("dave@example.com");
        await SignIn(client, "dave@example.com");
        Assert.Equal(HttpStatusCode.Forbidden, (await client.GetAsync("api/AuthTest/ViewDeals")).StatusCode);
        var unknown = await client.GetAsync("api/AuthTest/Unknown");
        Assert.Equal(HttpStatusCode.InternalServerError, unknown.StatusCode);
        Assert.Contains("[Nothing such] was not found", await unknown.Content.ReadAsStringAsync());
    }

    [Theory]
    [InlineData("YOUR_SHARED_SECRET", HttpStatusCode.OK)]
    [InlineData("another secret", HttpStatusCode.Unauthorized)]
    public async Task SharedSecretScheme_AcceptsOnlyTheSecret(string secret, HttpStatusCode expected)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, "api/AuthTest/Secret") { Headers = { { "X-Shared-Secret", secret } } };
        Assert.Equal(expected, (await client.SendAsync(request)).StatusCode);
    }

    [Fact]
    public async Task Logout_DeletesTheCookies_AndRedirectsWithTheIdTokenHint()
    {
        AddUser("alice@example.com");
        await SignIn(client, "alice@example.com");

        var logout = await client.GetAsync("api/Auth/Logout");

        Assert.Equal(HttpStatusCode.Redirect, logout.StatusCode);
        Assert.Contains(Uri.EscapeDataString("id_token_hint=eyJ"), logout.Headers.Location!.ToString());
        Assert.Contains(logout.Headers.GetValues("Set-Cookie"), x => x.StartsWith("FastAppBffCookie=;"));
        Assert.False((await client.GetFromJsonAsync<JsonElement>("api/Auth/CheckCookieStatus")).GetProperty("isAuthenticated").GetBoolean());
    }

    [Fact]
    public async Task HangfireDashboard_AdmitsACookieOrBearerUser_AndRefusesAnAnonymousOne()
    {
        AddUser("alice@example.com");
        await SignIn(client, "alice@example.com");
        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("hangfire")).StatusCode);

        var bearer = NewClient();
        bearer.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", await AccessToken("alice@example.com"));
        Assert.Equal(HttpStatusCode.OK, (await bearer.GetAsync("hangfire")).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await NewClient().GetAsync("hangfire")).StatusCode);
    }
}
