using System.Linq;
using Microsoft.AspNetCore.Authorization;
using Fast.Models;

namespace Fast.Logic
{
    /// <summary>
    /// This class extends the AuthorizeAttribute with the securityActionName, which is how the permissions are stored
    /// in the database, and the permission type.
    /// The policy name is formulated from these two values using the convention SecurityActionName.PermissionType.
    /// This allows redundant names to be handled by database while not affecting the browser.  Using a text string is a safer
    /// method than using the SecurityActions enum which could cause authorization issues if the enums are accidentally
    /// out of sync between the server and the client.
    /// </summary>
    public class PermissionAttribute : AuthorizeAttribute
    {
        /// <summary>
        /// The format must stay "{name}.{type}", because AuthorizationPolicyProvider splits on the
        /// dot. An action name that contains a dot would be split in the wrong place.
        /// </summary>
        public PermissionAttribute(string securityActionName, PermissionType permissionType)
        {
            Policy = $"{securityActionName}.{permissionType}";
        }
    }
}
