using Fast.Database.Models;
using Fast.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.EntityFrameworkCore;
using System.Security.Claims;

namespace Fast.Logic
{
    /// <summary>
    /// Screen plus a per-user permission flag filled in by ScreenCache.
    /// </summary>
    public class ScreenItem : Screen
    {
        public bool UserHasPermission { get; set; }
    }
}
