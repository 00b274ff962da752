/*
 * Decides whether an app user may perform a named security action at a View, Modify or Standard
 * level, using security groups and their per-action permissions read from ProgramShared.AuthCache.
 * A request walks the user's groups in order: each group is first tested for an explicit refusal
 * and, only if not refused, for a grant, and the first group that grants ends the search. The same
 * per-group test also collects every user id whose groups grant a permission. Group permissions
 * are loaded once per instance into a dictionary keyed by group id, then by lowercased action
 * name. When authentication is disabled the checks grant access.
 */
using Fast.Database.Models;
using Fast.Models;
using Fast.Shared;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Fast.Logic
{
    public class AuthorizationHelper
    {
        /// <summary>
        /// Starts empty rather than null because the loader treats an empty dictionary as not yet
        /// loaded.
        /// </summary>
        private Dictionary<int, Dictionary<string, SecurityGroupPermission>> _permissionsByGroupIdThenByActionName = new Dictionary<int, Dictionary<string, SecurityGroupPermission>>();
        /// <summary>
        /// Null until GetAppUsersDic first fills it, then kept for the life of the instance.
        /// </summary>
        private Dictionary<int, AppUser> _appUsersDic;
        /// <summary>
        /// When false, every authorization method here returns its grant value without reading the
        /// cache.
        /// </summary>
        private readonly bool isAuthenticationEnabled;

        public AuthorizationHelper(bool isAuthenticationEnabled)
        {
            this.isAuthenticationEnabled = isAuthenticationEnabled;
        }

        public async Task<bool> IsAuthorizedAsync(int userInfoId, string securityActionName, PermissionType permission)
        {
            if (isAuthenticationEnabled)
            {
                var isAllowed = false;
                // Lowercased because the permission dictionary keys are built with ToLower, so
                // mixed-case names from callers still match.
                var actionName = securityActionName.ToLower();
                var actionNames = await ProgramShared.AuthCache.GetSecurityActionNames();
                // An unknown action name raises an exception instead of quietly returning false.
                if (!actionNames.Contains(actionName))
                     throw new Exception($"The security action [{securityActionName}] was not found.");
                var secGroups = (await ProgramShared.AuthCache.GetSecurityGroupsByAppUserId())[userInfoId].ToList();
                var groupIdx = 0;
                // Groups combine as "any group grants": a refusal in one group does not stop a
                // later group from granting, and the loop stops at the first grant.
                while (!isAllowed && groupIdx < secGroups.Count)
                {
                    SecurityGroup secGroup = secGroups[groupIdx];
                    var groupPermissionsByActionName = (await GetPermissionsByGroupIdThenByActionName())[secGroup.Id];
                    // The refusal test runs first so that, within one group, an explicit refusal
                    // beats a grant. Example: View requested, "view all" has IsAllowed true but
                    // the action's entry has IsViewAllowed false, so the group is denied and never
                    // reaches the grant test.
                    var isDenied = GetIsGroupDenied(groupPermissionsByActionName, permission, actionName);
                    if (!isDenied)
                    {
                        isAllowed = GetIsGroupAllowed(groupPermissionsByActionName, permission, actionName);
                    }
                    groupIdx++;
                }
                return isAllowed;
            }
            return true;
        }

        public async Task<bool> IsAuthorizedAsync(System.Security.Claims.ClaimsPrincipal user, string securityActionName, PermissionType permission)
        {
            if (isAuthenticationEnabled)
            {
                var siteUserInfoId = Util.GetAppUserId(user);
                return await IsAuthorizedAsync(siteUserInfoId, securityActionName, permission);
            }
            return true;
        }

        public async Task<List<int>> GetAllUserInfoIdsForPermissionAsync(string securityActionName, PermissionType permission)
        {
            // A HashSet keeps a user who belongs to several granting groups from appearing more
            // than once.
            var userInfoIds = new HashSet<int>();
            var secGroups = await ProgramShared.AuthCache.GetSecurityGroups();
            // Unlike IsAuthorizedAsync, the action name is not checked against the known actions,
            // so an unknown name just matches no action entry.
            foreach (SecurityGroup secGroup in secGroups)
            {
                var groupPermissionsByActionName = (await GetPermissionsByGroupIdThenByActionName())[secGroup.Id];
                var isAllowed = false;
                // Lowercased, as in IsAuthorizedAsync, because the permission keys are lowercase.
                var isDenied = GetIsGroupDenied(groupPermissionsByActionName, permission, securityActionName.ToLower());
                if (!isDenied)
                {
                    isAllowed = GetIsGroupAllowed(groupPermissionsByActionName, permission, securityActionName.ToLower());
                }
                if (isAllowed)
                {
                    foreach (var item in secGroup.SecurityUserGroups)
                    {
                        if (!userInfoIds.Contains(item.UserId))
                        {
                            userInfoIds.Add(item.UserId);
                        }
                    }
                }
            }
            return userInfoIds.ToList();
        }



        public bool GetIsGroupDenied(Dictionary<string, SecurityGroupPermission> groupPermissionsByActionName,
            PermissionType permissionType, string actionName)
        {
            if (isAuthenticationEnabled)
            {
                // A missing key counts as no refusal, so a group with no relevant entries is not
                // denied here.
                var isDenied = true;
                var noAccessAll = false;
                var noViewAll = false;
                var noModifyAll = false;
                var noAccessAction = false;
                if (groupPermissionsByActionName.ContainsKey("all actions"))
                    noAccessAll = !groupPermissionsByActionName["all actions"].IsAllowed;
                if (groupPermissionsByActionName.ContainsKey("view all"))
                    noViewAll = !groupPermissionsByActionName["view all"].IsAllowed;
                if (groupPermissionsByActionName.ContainsKey("modify all"))
                    noModifyAll = !groupPermissionsByActionName["modify all"].IsAllowed;
                // The action's own entry is read through the flag that matches the permission
                // type: IsViewAllowed for View, IsModifyAllowed for Modify, otherwise IsAllowed.
                if (groupPermissionsByActionName.ContainsKey(actionName))
                {
                    if (permissionType == PermissionType.View)
                    {
                        noAccessAction = !groupPermissionsByActionName[actionName].IsViewAllowed;
                    }
                    else if (permissionType == PermissionType.Modify)
                    {
                        noAccessAction = !groupPermissionsByActionName[actionName].IsModifyAllowed;
                    }
                    else
                    {
                        noAccessAction = !groupPermissionsByActionName[actionName].IsAllowed;
                    }
                }                
                // Refused if any applicable entry refuses. View considers "all actions", "view
                // all" and the action, Modify swaps in "modify all", and Standard uses only "all
                // actions" and the action.
                if (permissionType == PermissionType.View)
                {
                    isDenied = (noAccessAll || noViewAll || noAccessAction);
                }
                else if (permissionType == PermissionType.Modify)
                {
                    isDenied = (noAccessAll || noModifyAll || noAccessAction);
                }
                else if (permissionType == PermissionType.Standard)
                {
                    isDenied = (noAccessAll || noAccessAction);
                }
                return isDenied;
            }
            return false;
        }

        public bool GetIsGroupAllowed(Dictionary<string, SecurityGroupPermission> groupPermissionsByActionName,
            PermissionType permissionType, string actionName)
        {
            if (isAuthenticationEnabled)
            {
                // A missing key counts as not granted, so a group with no relevant entries ends up
                // not allowed.
                var isAllowed = true;
                var allowedAll = false;
                var allowedViewAll = false;
                var allowedModifyAll = false;
                var allowedAction = false;
                if (groupPermissionsByActionName.ContainsKey("all actions"))
                    allowedAll = groupPermissionsByActionName["all actions"].IsAllowed;
                if (groupPermissionsByActionName.ContainsKey("view all"))
                    allowedViewAll = groupPermissionsByActionName["view all"].IsAllowed;
                if (groupPermissionsByActionName.ContainsKey("modify all"))
                    allowedModifyAll = groupPermissionsByActionName["modify all"].IsAllowed;
                if (groupPermissionsByActionName.ContainsKey(actionName))
                {
                    if (permissionType == PermissionType.View)
                    {
                        allowedAction = groupPermissionsByActionName[actionName].IsViewAllowed;
                    }
                    else if (permissionType == PermissionType.Modify)
                    {
                        allowedAction = groupPermissionsByActionName[actionName].IsModifyAllowed;
                    }
                    else
                    {
                        allowedAction = groupPermissionsByActionName[actionName].IsAllowed;
                    }
                }
                // Granted if any applicable entry grants, using the same three combinations as the
                // refusal test. Example: Modify with only "modify all" IsAllowed true gives true.
                if (permissionType == PermissionType.View)
                {
                    isAllowed = (allowedAll || allowedViewAll || allowedAction);
                }
                else if (permissionType == PermissionType.Modify)
                {
                    isAllowed = (allowedAll || allowedModifyAll || allowedAction);
                }
                else if (permissionType == PermissionType.Standard)
                {
                    isAllowed = (allowedAll || allowedAction);
                }
                return isAllowed;
            }
            return true;
        }

        private async Task<Dictionary<int, AppUser>> GetAppUsersDic()
        {
            if (_appUsersDic == null)
            {
                // Users are indexed by Id; ToDictionary throws if two users share an Id.
                _appUsersDic = (await ProgramShared.AuthCache.GetAppUsers()).ToDictionary(x => x.Id);
            }
            return _appUsersDic;
        }

        private async Task<Dictionary<int, Dictionary<string, SecurityGroupPermission>>> GetPermissionsByGroupIdThenByActionName()
        {
            // The cache is filled on the first call and not refreshed afterwards, so later changes
            // in AuthCache are not seen by this instance; a result with no groups is fetched again
            // on the next call.
            if (!_permissionsByGroupIdThenByActionName.Any())
            {
                // Inner keys are lowercased action names; ToDictionary throws if one group holds
                // two permissions whose names differ only by case.
                _permissionsByGroupIdThenByActionName = (await ProgramShared.AuthCache.GetSecurityGroups()).
                    ToDictionary(x => x.Id, x => x.SecurityGroupPermissions.ToDictionary(a => a.SecurityAction.Name.ToLower()));
            }
            return _permissionsByGroupIdThenByActionName;
        }
    }
}
