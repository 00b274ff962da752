/*
 * Screen with a per-user flag that ScreenCache sets for each request.
 */
using Fast.Database.Models;

namespace Fast.Logic
{
    public class ScreenItem : Screen
    {
        public bool UserHasPermission { get; set; }
    }
}
