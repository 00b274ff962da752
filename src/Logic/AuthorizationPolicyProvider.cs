using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Options;

namespace Fast.Logic
{
    /// <summary>
    /// This class allows a custom authorization policy to be created at runtime to enforce that the 
    /// current user has access to the requested end-point.  Because it is implemented with the named
    /// policy convention, it is dynamically based by using Security Group based permissions instead of
    /// pre-defined policies.  In the secured controllers you will notice that the first argument of the attribute
    /// is a unique name for the entity.  Given the action SaveChanges(), it could be for example "Table1.Edit".  
    /// This is what would normally be added to a list of specified policies; however, in this case it is dynamically
    /// created using Policy.PermissionRequirement.
    /// </summary>
    public class AuthorizationPolicyProvider(IOptions<AuthorizationOptions> options) : DefaultAuthorizationPolicyProvider(options)
    {
        /// <summary>
        /// Names not registered up front are expected in the form "ActionName.PermissionType", as
        /// PermissionAttribute builds them. Example: "Table1.Edit".
        /// </summary>
        public override async Task<AuthorizationPolicy?> GetPolicyAsync(string policyName)
        {
            // Policies registered by name take precedence; only names the base provider does not
            // know are parsed.
            var policy = await base.GetPolicyAsync(policyName);
            if (policy == null)
            {
                    // Only the first two segments are used. A name without a dot fails at arr[1],
                    // and an unknown permission type makes Enum.Parse throw.
                    var arr = policyName.Split(".");
                    var securityActionName = arr[0];
                    // Enum.Parse matches case-sensitively here, so the text must match a
                    // PermissionType member exactly.
                    Models.PermissionType permissionType = (Models.PermissionType)Enum.Parse(typeof(Models.PermissionType), arr[1]);

                    // NOTE: Authentication is handled by the JWT Bearer scheme; default policy only enforces permission requirement
                    policy = new AuthorizationPolicyBuilder()
                        .AddRequirements(new PermissionRequirement(securityActionName, permissionType))
                        .Build();
                // A new policy object is built on every call for the same name.
                return await Task.FromResult(policy);
            }
            return policy;
        }
    }
}
