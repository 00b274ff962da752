/*
 * Wraps the invalid-model-state response factory so that validation errors are logged with the
 * user id before the built-in response is produced.
 */
using Microsoft.AspNetCore.Mvc;
using Serilog.Context;
using System.Linq;

namespace Fast.Logic
{
    public class SerilogPostConfigure
    {
        public static void Configure(ApiBehaviorOptions options)
        {
            // Captured first so the wrapper can still produce the built-in response.
            Func<ActionContext, IActionResult> builtInFactory = options.InvalidModelStateResponseFactory;
            options.InvalidModelStateResponseFactory = context =>
            {
                if (context.ModelState.IsValid == false)
                {
                    int userId = Util.GetAppUserId(context.HttpContext.User);
                    LogContext.PushProperty("UserID", userId);

                    // Joins all error messages from all fields with " | " into one log line.
                    string modelErrors = string.Join(" | ", context.ModelState.Values.SelectMany(v => v.Errors).Select(e => e.ErrorMessage));
                    Serilog.Log.Error("ModelState: " + modelErrors);
                }
                return builtInFactory(context);
            };
        }
    }
}
