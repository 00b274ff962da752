/*
 * Supplies a web front end with its per-user data: fixed server settings, a combined bundle (home
 * URL, user record, module menus, screen list, favorites), the user's theme, and edits to
 * favorites. Screen data comes from ScreenCache.GetScreens for the current principal, and most
 * database work opens its own context through ProgramShared.CreateContext. GetCommonData runs five
 * loaders in parallel, and each one fills a different field of a single CommonData object.
 * Favorites are kept as one row per user, holding a comma-separated list of screen ids whose order
 * is the display order.
 */
using Fast.Database.Models;
using Fast.Logic;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using System.Security.Claims;

namespace Fast.Shared.Controllers;

/// <summary>
/// Every action requires an authenticated caller unless it is marked AllowAnonymous, as
/// GetServerSettings and GetThemeName are.
/// </summary>
[Authorize]
[ApiController]
[Route("api/[controller]")]
public class CommonController : ControllerBase
{
	#region nested classes
	/// <summary>
	/// Flattened copy of a cached screen, with null strings replaced by empty ones; SaveFavorites
	/// reads only Id from the items it receives.
	/// </summary>
	public class ScreenItem
	{
		public int Id;
		public string Name = "";
		public string Keywords = "";
		public string Path = "";
		public bool IsVisible;
		public bool UserHasPermission;
	}

	/// <summary>
	/// Used at two levels: module entries carry child screens, while the children keep an empty
	/// Children list and the modules keep an empty Path.
	/// </summary>
	public class ModuleMenu
	{
		public int Id;
		public bool IsNew;
		public string Name = "";
		public string Path = "";
		public List<ModuleMenu> Children = [];
	}

	public class ServerSettings
	{
		public string AppName = "";
		public string ModuleName = "";
		public string CompanyHeaderStr = "";
		public bool IsAuthenticationEnabled = true;

	}

	public class CommonData
	{
		public string HomeUrl = "";
		public AppUser UserInfo = new();
		public List<ScreenItem> ScreenItems = [];
		public List<ModuleMenu> ModuleMenus = [];
		public List<ScreenItem> Favorites = [];
	}
	#endregion

	public CommonController(IConfiguration configuration)
	{
		Configuration = configuration;
	}

	public IConfiguration Configuration { get; }

	[AllowAnonymous]
	[Route("[action]")]
	public IActionResult GetServerSettings()
	{
		// Every value here is a fixed literal except the authentication flag, which is copied from
		// ProgramShared.
		var serverSettings = new ServerSettings()
		{
			AppName = "T-REX",
			ModuleName = "trex.jobs",
			CompanyHeaderStr = "EXAMPLE ENERGY COMPANY",
			IsAuthenticationEnabled = ProgramShared.IsAuthenticationEnabled,
		};

		using var db = ProgramShared.CreateContext();
		var appSettings = db.AppSettings.AsNoTracking().ToList();

		return Ok(serverSettings);
	}

	[Route("[action]")]
	public async Task<IActionResult> GetCommonData()
	{
		var commonData = new CommonData();

		// Each task assigns a distinct CommonData field, so no two tasks write the same member,
		// and WhenAll waits for all of them before the object is serialized; a failure in any task
		// surfaces from the await.
		var tasks = new List<Task>()
		{
			Task.Run(async () => commonData.HomeUrl = await GetHomeUrl()),
			Task.Run(async () => commonData.UserInfo = await GetAppUserAsync()),
			Task.Run(async () => commonData.ModuleMenus = await GetModulesMenusAsync(User)),
			Task.Run(async () => commonData.ScreenItems = await GetScreenItemsAsync(User)),
			Task.Run(async () => commonData.Favorites = await GetFavoritesAsync(User))
		};
		await Task.WhenAll(tasks);

		return Ok(commonData);
	}

	[Route("[action]")]
	[AllowAnonymous]
	public async Task<IActionResult> GetThemeName()
	{
		using var db = ProgramShared.CreateContext();

		var appUserId = Util.GetAppUserId(User);

		// Theme names in this list collapse to "dark", and anything else becomes "light",
		// including an unknown user or a null theme; for example "t2" gives "dark" and "blue"
		// gives "light".
		List<string> darkThemeNames = ["dark", "t2", "t3"];

		var themeName = await db.AppUsers.Where(x => x.Id == appUserId).Select(x => x.Theme).FirstOrDefaultAsync() ?? "light";
		themeName = darkThemeNames.Contains(themeName) ? "dark" : "light";

		return Ok(themeName);
	}

	private async Task<string> GetHomeUrl()
	{
		using var db = ProgramShared.CreateContext();

		// The home URL is the path of the first cached screen whose Description is exactly
		// "Dashboard", or an empty string if there is none.
		var dashboardItem=(await ScreenCache.GetScreens(User)).FirstOrDefault(x => x.Description == "Dashboard");

		var homeUrl = dashboardItem?.Path ?? "";
		return homeUrl;
	}

	private static async Task<List<ScreenItem>> GetScreenItemsAsync(ClaimsPrincipal user)
	{
		var menusList = await ScreenCache.GetScreens(user);

		var screenItems = menusList.Select(s => new ScreenItem()
		{
			Id = s.Id,
			Name = s.Name ?? "",
			Keywords = s.Keywords ?? "",
			Path = s.Path ?? "",
			IsVisible = s.IsVisible,
			UserHasPermission = s.UserHasPermission
		}).ToList();

		return screenItems;
	}
	private static async Task<List<ModuleMenu>> GetModulesMenusAsync(ClaimsPrincipal user)
	{
		using var db = ProgramShared.CreateContext();

		// Only screens the user has permission for take part, so modules and children without
		// permission never appear.
		var screensList = (await ScreenCache.GetScreens(user)).Where(x => x.UserHasPermission).ToList();

		// Modules are hidden screens whose Description contains " Module", sorted by name.
		var modules = screensList.Where(s => !s.IsVisible && s.Description != null && s.Description.Contains(" Module"))
			.OrderBy(s => s.Name).Select(s => new { s.Id, s.Name, s.Path, s.ParentId }).ToList();

		// Visible screens that have a parent are grouped by ParentId; a lookup returns an empty
		// sequence for a missing key, so a module with no visible children still appears, with no
		// Children.
		var screens = screensList.Where(s => s.IsVisible && s.ParentId.HasValue)
			.OrderBy(s => s.Name).Select(s => new { s.Id, s.Name, s.Path, s.ParentId }).ToList().ToLookup(x => x.ParentId);

		var modulesMenu = new List<ModuleMenu>();
		foreach (var m in modules)
		{
			var moduleMenu = new ModuleMenu { Id = m.Id, Name = m.Name, Children = new() };
			foreach (var s in screens[m.Id])
			{
				var screenMenu = new ModuleMenu { Id = s.Id, Name = s.Name, Path = s.Path };
				moduleMenu.Children.Add(screenMenu);
			}
			modulesMenu.Add(moduleMenu);
		}

		return modulesMenu;
	}

	private async Task<AppUser> GetAppUserAsync()
	{
		var dbUser = await Util.GetAppUserAsync(User);
		return dbUser;
	}

	private static async Task<List<ScreenItem>> GetFavoritesAsync(ClaimsPrincipal user)
	{
		using var db = ProgramShared.CreateContext();

		var result = new List<ScreenItem>();
		var appUserId = Util.GetAppUserId(user);
		// Only the first favorites row found for the user is read.
		var favorite = await db.Favorites.AsNoTracking().Where(x => x.UserId == appUserId).FirstOrDefaultAsync();
		if (favorite != null)
		{
			var screenIds = Util.String.ConvertCommaSeparatedIdsToList(favorite.ScreenIds);
			var screens = await ScreenCache.GetScreens(user);
			// Keyed by Id so the stored ids below can be resolved directly; screens that are
			// hidden or have no path are excluded here.
			var screenItems = screens.Where(s => s.IsVisible && s.Path != null && screenIds.Contains(s.Id))
				.Select(s => new ScreenItem()
				{
					Id = s.Id,
					Name = s.Name ?? "",
					Keywords = s.Keywords ?? "",
					Path = s.Path ?? "",
					IsVisible = s.IsVisible,
					UserHasPermission = s.UserHasPermission
				}).ToDictionary(x => x.Id);

			// Walking the stored ids rather than the dictionary keeps the user's saved order; ids
			// that no longer match a visible screen are dropped without error.
			foreach (var screenId in screenIds)
			{
				if (screenItems.ContainsKey(screenId))
				{
					var screenItem = screenItems[screenId];
					screenItem.Name = GetCorrectedScreenItemName(screenItem);
					result.Add(screenItem);
				}
			}
		}
		return result;
	}

	[Route("[action]")]
	public async Task<IActionResult> SaveFavorites(List<ScreenItem> favorites)
	{
		using var db = ProgramShared.CreateContext();

		var appUserId = Util.GetAppUserId(User);
		// The whole row is replaced: an existing row is removed, and a new one is added only when
		// the list is non-empty, so an empty or null list clears the favorites. One
		// SaveChangesAsync commits both steps.
		var favorite = await db.Favorites.Where(x => x.UserId == appUserId).FirstOrDefaultAsync();

		if (favorite != null)
		{
			db.Favorites.Remove(favorite);
		}

		if (favorites != null && favorites.Any())
		{
			favorite = new Favorite { UserId = appUserId };
			var screenIds = string.Join(",", favorites.Select(x => x.Id).ToList());
			favorite.ScreenIds = screenIds;
			db.Favorites.Add(favorite);
		}
		await db.SaveChangesAsync();

		return Ok();
	}

	[Route("[action]")]
	public async Task<IActionResult> AddFavorite([FromBody] string windowUrl)
	{
		using var db = ProgramShared.CreateContext();

		var uri = new Uri(windowUrl);
		var hashWithParams = uri.Fragment;
		var hashOnly = uri.Fragment.Contains('?') ? uri.Fragment.Substring(0, uri.Fragment.IndexOf("?")) : uri.Fragment;

		var screens = await ScreenCache.GetScreens(User);
		// Four match flags are built per screen, each projection wrapping the previous one, which
		// is why later lines reach the screen through chained t members.
		var screensWithFullMatch = screens.Select(s => new { s, fullMatch = s.Path != null && s.Path == windowUrl }).ToList();
		var screensWithContainsMatch = screensWithFullMatch.Select(t => new { t, containsMatch = t.s.Path != null && t.s.Path.Contains(windowUrl) }).ToList();
		var screensWithHashWithParamsMatch = screensWithContainsMatch.Select(t => new { t, hashWithParamsMatch = t.t.s.Path != null && hashWithParams != "" && t.t.s.Path.Contains(hashWithParams) }).ToList();
		var screensWithHashOnlyMatch = screensWithHashWithParamsMatch.Select(t => new { t, hashOnlyMatch = t.t.t.s.Path != null && hashOnly != "" && t.t.t.s.Path.Contains(hashOnly) }).ToList();
		// Only visible screens with at least one match are kept. OrderByDescending starts a new
		// primary sort, but LINQ ordering is stable, so the ranking is full match, then contains,
		// then fragment with query, then bare fragment, with ties left in path order.
		var rankedMatches = screensWithHashOnlyMatch.Where(t => t.t.t.t.s.IsVisible && (t.t.t.t.fullMatch || t.t.t.containsMatch || t.t.hashWithParamsMatch || t.hashOnlyMatch))
			.OrderBy(t => t.t.t.t.s.Path).OrderByDescending(t => t.t.t.t.fullMatch).ThenByDescending(t => t.t.t.containsMatch).ThenByDescending(t => t.t.hashWithParamsMatch).ThenByDescending(t => t.hashOnlyMatch);

		var screenItem = rankedMatches.Select(t => new ScreenItem()
		{
			Id = t.t.t.t.s.Id,
			Name = t.t.t.t.s.Name ?? "",
			Keywords = t.t.t.t.s.Keywords ?? "",
			Path = t.t.t.t.s.Path ?? "",
			IsVisible = t.t.t.t.s.IsVisible,
			UserHasPermission = t.t.t.t.s.UserHasPermission
		}).FirstOrDefault();

		// With no matching screen, the response body is null and nothing is saved.
		if (screenItem != null)
		{
			screenItem.Name = GetCorrectedScreenItemName(screenItem);

			var appUserId = Util.GetAppUserId(User);
			var favorite = await db.Favorites.Where(x => x.UserId == appUserId).FirstOrDefaultAsync();

			if (favorite == null)
			{
				favorite = new Favorite { UserId = appUserId };
				db.Favorites.Add(favorite);
			}

			var screenIds = Util.String.ConvertCommaSeparatedIdsToList(favorite.ScreenIds);
			// A screen that is already a favorite is not added again, and null is returned so the
			// caller can tell nothing new was added; a new id goes at the end of the list.
			if (!screenIds.Contains(screenItem.Id))
			{
				screenIds.Add(screenItem.Id);
				favorite.ScreenIds = string.Join(",", screenIds);
			}
			else
				screenItem = null;
			await db.SaveChangesAsync();
		}

		return Ok(screenItem);
	}
	[Route("[action]")]
	public async Task<IActionResult> SaveTheme([FromBody] string themeName)
	{
		using var db = ProgramShared.CreateContext();

		var appUserId = Util.GetAppUserId(User);
		var appUser = await db.AppUsers.Where(x => x.Id == appUserId).FirstOrDefaultAsync();

		if (appUser != null)
		{
			// The theme is stored exactly as sent, and GetThemeName later maps it to "dark" or
			// "light".
			appUser.Theme = themeName;
			await db.SaveChangesAsync();
		}

		return Ok();
	}

	/// <summary>
	/// A path containing "Dash?module" gets "Dash " prefixed to its name, so "Gas" becomes "Dash
	/// Gas". Only favorites go through this; the screen list from GetScreenItemsAsync keeps the raw
	/// names.
	/// </summary>
	private static string GetCorrectedScreenItemName(ScreenItem screenItem)
	{
		var name = screenItem.Name;
		if (screenItem.Path.Contains("Dash?module"))
		{
			name = "Dash " + name;
		}
		return name;
	}
}
