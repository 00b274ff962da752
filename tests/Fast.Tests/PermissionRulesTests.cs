/*
 * Checks AuthorizationHelper's group rules and the screens ScreenCache returns for a user. The
 * group tests need no database: a group's permissions are a dictionary keyed by action name, where
 * the "all actions", "view all" and "modify all" entries count alongside the action's own entry.
 * The screen test seeds two modules, three screens, two actions and a group holding user 48. It
 * then reads the screens for a principal with that id while the static authentication switch is
 * on.
 */
using System.Security.Claims;
using Fast.Database.Models;
using Fast.Logic;
using Fast.Models;
using Fast.Shared;

namespace Fast.Tests;

[Collection("Database")]
public class PermissionRulesTests
{
    private readonly DatabaseFixture fixture;

    public PermissionRulesTests(DatabaseFixture fixture)
    {
        this.fixture = fixture;
        // xUnit builds a new instance for every test, so Reset runs before each one on the fixture
        // shared through the Database collection.
        fixture.Reset();
    }

    /// <summary>
    /// The tuple fields map to IsAllowed, IsViewAllowed and IsModifyAllowed in that order; a
    /// repeated name makes ToDictionary throw.
    /// </summary>
    private static Dictionary<string, SecurityGroupPermission> Permissions(params (string name, bool allowed, bool view, bool modify)[] rows) =>
        rows.ToDictionary(x => x.name, x => new SecurityGroupPermission { IsAllowed = x.allowed, IsViewAllowed = x.view, IsModifyAllowed = x.modify });

    [Fact]
    public void GroupRule_DenyOnAnyMatchingEntryBeatsAllow()
    {
        var helper = new AuthorizationHelper(true);
        // "all actions" allows, but the action itself refuses View: denied for View, still allowed for Modify.
        var group = Permissions(("all actions", true, false, false), ("deals", true, false, true));
        Assert.True(helper.GetIsGroupDenied(group, PermissionType.View, "deals"));
        Assert.False(helper.GetIsGroupDenied(group, PermissionType.Modify, "deals"));
        Assert.True(helper.GetIsGroupAllowed(group, PermissionType.Modify, "deals"));

        // "view all" false denies View of every action but not Standard use, which ignores it.
        var noViewAll = Permissions(("view all", false, false, false), ("prices", true, true, true));
        Assert.True(helper.GetIsGroupDenied(noViewAll, PermissionType.View, "prices"));
        Assert.False(helper.GetIsGroupDenied(noViewAll, PermissionType.Use, "prices"));
        Assert.True(helper.GetIsGroupAllowed(noViewAll, PermissionType.Use, "prices"));

        // "modify all" true allows Modify of an action the group does not list; nothing listed allows nothing.
        Assert.True(helper.GetIsGroupAllowed(Permissions(("modify all", true, false, false)), PermissionType.Modify, "other"));
        Assert.False(helper.GetIsGroupAllowed(Permissions(), PermissionType.View, "other"));
        // A helper built with false reports no denial, even for an "all actions" entry that
        // refuses everything.
        Assert.False(new AuthorizationHelper(false).GetIsGroupDenied(Permissions(("all actions", false, false, false)), PermissionType.View, "x"));
    }

    [Fact]
    public async Task ScreenCache_KeepsPermittedScreensAndOnlyModulesWithAPermittedChild()
    {
        using (var db = fixture.Db())
        {
            var view = new SecurityAction { Name = "Deals View", IsView = true };
            var use = new SecurityAction { Name = "Prices" };
            var module = new Screen { Name = "Trading", Description = "Trading Module" };
            var empty = new Screen { Name = "Admin", Description = "Admin Module" };
            db.Screens.AddRange(module, empty,
                new Screen { Name = "Deals", IsVisible = true, Parent = module, SecurityAction = view },
                new Screen { Name = "Prices", IsVisible = true, Parent = module, SecurityAction = use },
                new Screen { Name = "Users", IsVisible = true, Parent = empty, SecurityAction = use });
            var group = new SecurityGroup { Name = "traders" };
            group.SecurityGroupPermissions.Add(new SecurityGroupPermission { SecurityAction = view, IsViewAllowed = true });
            group.SecurityGroupPermissions.Add(new SecurityGroupPermission { SecurityAction = use, IsAllowed = false });
            group.SecurityUserGroups.Add(new SecurityUserGroup { UserId = 48 });
            db.SecurityGroups.Add(group);
            db.SaveChanges();
        }
        // The NameIdentifier claim carries the same id as the UserId of the seeded group
        // membership.
        var user = new ClaimsPrincipal(new ClaimsIdentity([new Claim(ClaimTypes.NameIdentifier, "48")], "test"));

        // The switch is static, so the finally block turns it off again even when an assertion
        // fails, and it does not reach later tests.
        ProgramShared.IsAuthenticationEnabled = true;
        try
        {
            var screens = await ScreenCache.GetScreens(user);
            Assert.Equal(["Deals", "Prices", "Trading", "Users"], screens.Select(x => x.Name).Order());
            // Prices is returned but not permitted, because its group entry has IsAllowed false.
            // Trading counts as permitted through its Deals child. Admin is left out entirely,
            // since its only child, Users, uses the refused action.
            Assert.Equal(["Deals", "Trading"], screens.Where(x => x.UserHasPermission).Select(x => x.Name).Order());
            // The action name as stored, with its capitals, finds the group's entry.
            Assert.Equal([48], await new AuthorizationHelper(true).GetAllUserInfoIdsForPermissionAsync("Deals View", PermissionType.View));
        }
        finally
        {
            ProgramShared.IsAuthenticationEnabled = false;
        }
    }
}
