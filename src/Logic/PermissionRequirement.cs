namespace Fast.Logic
{
    /// <summary>
    /// Replaces the named policy using only the property SecurityActionName.  This allows the core authorization
    /// method to be used by means of permission attributes being declared within the controller.  Underlying permissions
    /// will still need to be configured using the built-in Role and Permissions pages where users have SecurityGroup membership which defines which permissions they have.
    /// </summary>
    public class PermissionRequirement : Microsoft.AspNetCore.Authorization.IAuthorizationRequirement
    {
        /// <summary>
        /// Set only through the constructor; handlers read these values to look up permissions.
        /// </summary>
        public string SecurityActionName { get; private set; }
        public Fast.Models.PermissionType PermissionType { get; private set; }

        public PermissionRequirement(string securityActionName, Fast.Models.PermissionType permissionType)
        {
            this.SecurityActionName = securityActionName;
            this.PermissionType = permissionType;
        }
    }
}
