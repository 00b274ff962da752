/*
 * ASP.NET Core middleware that tags log events with the current user's id and turns an unhandled
 * exception from later middleware into a JSON-encoded error message.
 */
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using Serilog.Context;
using System;
using System.Threading.Tasks;

namespace Fast.Logic
{
    public class SerilogMiddleware
    {
        private readonly RequestDelegate next;

        public SerilogMiddleware(RequestDelegate next)
        {
            this.next = next;
        }

        public async Task Invoke(HttpContext context)
        {
            try
            {
                int userId = Util.GetAppUserId(context.User);
                // Adds the user id as a UserID property to the log events written while the rest
                // of the pipeline runs.
                LogContext.PushProperty("UserID", userId);
                await next(context);
            }
            catch (Exception ex)
            {
                string msg = Util.String.GetExceptionMessage(ex);
                string errorJson = JsonConvert.SerializeObject(msg);

                // Headers and status can only be changed before the response starts; once it has,
                // the message is appended to the output already sent.
                if (context.Response.HasStarted == false)
                {
                    context.Response.ContentType = "application/json";
                    context.Response.StatusCode = StatusCodes.Status500InternalServerError;
                }
                await context.Response.WriteAsync(errorJson);
            }
        }
    }
}
