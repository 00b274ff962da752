using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Fast.Database.Models;
using Fast.Shared;
using System.Linq;
using Fast.Models;
using System.Security.Claims;
using Serilog;

namespace Fast.Logic
{
    /// <summary>
    /// Security Groups may allow or deny permissions.  This is evaluated by first considering the most specific group if the user is
    /// assigned to multiple groups.  If the most specific group denies access, then there will be no other group that allows access.
    /// If the most specific group allows access, then that is returned as the evaluated permission.  
    /// The first evaluation which triggers an "Allowed" state is the evaluated value.  Therefore, in this implementation any "Succeed" will stop
    /// further evaluation.  If no group allows the requested permission, the requirement is left unsatisfied.
    /// </summary>
    public class PermissionHandler : AuthorizationHandler<PermissionRequirement>
    {
        /// <summary>
        /// One handler per database context; the permission data itself comes from the shared
        /// AuthCache.
        /// </summary>
        private readonly MyDbContext db;
        public PermissionHandler(MyDbContext context)
        {
            db = context;
        }

        protected override async Task HandleRequirementAsync(
            AuthorizationHandlerContext context,
            PermissionRequirement requirement)
        {
            // If the user has no claims, the requirement is left unmet, and nothing is looked up.
            bool isAllowed = false;
            if (context?.User?.Claims?.Any() == true)
            {
                var appUserId = Util.GetAppUserId(context.User);

                string actionName = requirement.SecurityActionName;
                // An action name that does not exist throws instead of quietly refusing, so a
                // misspelt attribute shows up at once.
                bool isActionNameDefined = (await ProgramShared.AuthCache.GetSecurityActionNames()).Contains(actionName);
                if (!isActionNameDefined)
                {
                    throw new Exception("The security action [" + requirement.SecurityActionName + "] was not found.");
                }
                // The indexer throws if the user id has no entry in the cache.
                var securityGroups = ((await ProgramShared.AuthCache.GetSecurityGroupsByAppUserId())[appUserId]).ToList();

                var helper = new AuthorizationHelper(ProgramShared.IsAuthenticationEnabled);
                // The loop stops at the first group that allows access; groups are taken in the
                // order the cache returns them.
                for (int i = 0; !isAllowed && i < securityGroups.Count; i++)
                {
                    var securityGroup = securityGroups[i];
                    // ToDictionary throws if one group holds two permissions whose action names
                    // differ only by case.
                    var permissions = securityGroup.SecurityGroupPermissions.ToDictionary(x => x.SecurityAction.Name, StringComparer.OrdinalIgnoreCase);

                    var isDenied = helper.GetIsGroupDenied(permissions, requirement.PermissionType, actionName);
                    // A group that denies the action adds nothing, and the loop goes on to the
                    // next group.
                    if (!isDenied)
                    {
                        isAllowed = helper.GetIsGroupAllowed(permissions, requirement.PermissionType, actionName);
                    }
                }
                // Fail is never called, so a different handler can still satisfy the requirement.
                if (isAllowed)
                {
                    context.Succeed(requirement);
                }
            }
        }
    }
}
