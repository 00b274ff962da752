/*
 * Calls the Common API through the test server's HttpClient and checks the settings, menu data,
 * theme and favorites it returns. Results are read as JSON, or straight from the database for
 * saved favorites. AddScreens seeds one module with three visible child screens and reloads
 * ScreenCache so the API sees them at once. The constructor resets the database before every test,
 * so each test's favorites and theme start empty.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Fast.Database.Models;

namespace Fast.Tests;

[Collection("Database")]
public class CommonControllerTests
{
    private readonly DatabaseFixture fixture;
    private readonly HttpClient client;

    public CommonControllerTests(DatabaseFixture fixture)
    {
        this.fixture = fixture;
        fixture.Reset();
        // Redirects are not followed, so a redirect status reaches the assertions unchanged.
        client = fixture.Factory.CreateClient(new() { AllowAutoRedirect = false });
    }

    /// <summary>
    /// A module "Trading" with two visible screens, a hidden module with no screens, and a dashboard.
    /// </summary>
    private (Screen deals, Screen prices) AddScreens()
    {
        using var db = fixture.Db();
        var view = new SecurityAction { Name = "Deals View", IsView = true };
        var use = new SecurityAction { Name = "Prices Use" };
        // The module itself is hidden and has no path. All three visible screens point to it
        // through Parent, and Dashboard shares the Deals view action.
        var module = new Screen { Name = "Trading", Description = "Trading Module", IsVisible = false };
        var deals = new Screen { Name = "Deals", Path = "https://app/#/deals", IsVisible = true, Parent = module, SecurityAction = view };
        var prices = new Screen { Name = "Prices", Path = "https://app/#/prices?x=1", IsVisible = true, Parent = module, SecurityAction = use };
        db.Screens.AddRange(module, deals, prices,
            new Screen { Name = "Dashboard", Description = "Dashboard", Path = "#/dash", IsVisible = true, Parent = module, SecurityAction = view });
        db.SaveChanges();
        // Loads the new screens into the cache; concurrent readers are otherwise served the last load.
        Fast.Logic.ScreenCache.GetScreens(new()).Wait();
        return (deals, prices);
    }

    [Fact]
    public async Task GetServerSettings_ReportsAuthenticationOff()
    {
        var json = await client.GetFromJsonAsync<JsonElement>("api/Common/GetServerSettings");
        Assert.False(json.GetProperty("isAuthenticationEnabled").GetBoolean());
        Assert.Equal("trex.jobs", json.GetProperty("moduleName").GetString());
    }

    [Fact]
    public async Task GetCommonData_GivesHomeUserModulesScreensAndFavoritesInSavedOrder()
    {
        var (deals, prices) = AddScreens();
        // Favorites are posted prices first and deals second, and they come back in that order
        // rather than by id.
        var save = await client.PostAsJsonAsync("api/Common/SaveFavorites", new[] { new { id = prices.Id }, new { id = deals.Id } });
        Assert.Equal(HttpStatusCode.OK, save.StatusCode);

        var json = await client.GetFromJsonAsync<JsonElement>("api/Common/GetCommonData");

        // homeUrl is the Dashboard screen's path, which is why it carries no host.
        Assert.Equal("#/dash", json.GetProperty("homeUrl").GetString());
        Assert.Equal("System", json.GetProperty("userInfo").GetProperty("userName").GetString());
        var module = Assert.Single(json.GetProperty("moduleMenus").EnumerateArray());
        Assert.Equal("Trading", module.GetProperty("name").GetString());
        // The hidden module still appears as the one menu. Its children come back in name order,
        // and screenItems counts all four screens, the module included.
        Assert.Equal(["Dashboard", "Deals", "Prices"], module.GetProperty("children").EnumerateArray().Select(x => x.GetProperty("name").GetString()));
        Assert.Equal(4, json.GetProperty("screenItems").GetArrayLength());
        Assert.Equal(["Prices", "Deals"], json.GetProperty("favorites").EnumerateArray().Select(x => x.GetProperty("name").GetString()));
    }

    [Fact]
    public async Task SaveTheme_ThenGetThemeName_MapsToDarkOrLight()
    {
        // "t2" reads back as dark and "sepia" as light.
        await client.PostAsJsonAsync("api/Common/SaveTheme", "t2");
        Assert.Equal("dark", await client.GetStringAsync("api/Common/GetThemeName"));
        await client.PostAsJsonAsync("api/Common/SaveTheme", "sepia");
        Assert.Equal("light", await client.GetStringAsync("api/Common/GetThemeName"));
    }

    [Fact]
    public async Task AddFavorite_AddsTheScreenWhoseFragmentMatches_AndOnlyOnce()
    {
        var (_, prices) = AddScreens();

        // The host and path differ from the screen's path. The fragment "#/prices?x=1", query
        // included, is what matches Prices.
        var first = await client.PostAsJsonAsync("api/Common/AddFavorite", "https://other-host/index.html#/prices?x=1");
        var item = await first.Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal(prices.Id, item.GetProperty("id").GetInt32());

        // Adding the same screen a second time returns 204, and the user's saved list still holds
        // one id.
        var second = await client.PostAsJsonAsync("api/Common/AddFavorite", "https://other-host/index.html#/prices?x=1");
        Assert.Equal(HttpStatusCode.NoContent, second.StatusCode);
        using var db = fixture.Db();
        Assert.Equal(prices.Id.ToString(), db.Favorites.Single(x => x.UserId == 48).ScreenIds);
    }

    [Fact]
    public async Task AThrowingHandler_GivesStatus500WithTheMessageAsJsonString()
    {
        // A string that is not an absolute URL makes the handler throw. The client gets status 500
        // with the exception message as a JSON string.
        var response = await client.PostAsJsonAsync("api/Common/AddFavorite", "not an absolute url");
        Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
        var message = await response.Content.ReadFromJsonAsync<string>();
        Assert.Contains("URI", message);
    }
}
