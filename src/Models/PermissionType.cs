namespace Fast.Models;

public enum PermissionType
{
    View,
    Modify,
    Standard,
    // ScreenCache asks for Use on screens that are not view screens; it is the Standard permission.
    Use = Standard
}
