/*
 * Registers a request step that compares the major number of a client-sent frontend version with
 * this assembly's major version, and stops a mismatched request before the rest of the pipeline
 * runs.
 */
using BGRendererMax.Models;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace BGRendererMax.Middleware
{
    /// <summary>
    /// Answers 400 to a request whose X-Frontend-Version header has another major version than
    /// this worker; requests without the header pass.
    /// </summary>
    public static class FrontendVersionCompatibilityMiddleware
    {
        public const string HeaderName = "X-Frontend-Version";

        public static IApplicationBuilder UseFrontendVersionCompatibilityMiddleware(this IApplicationBuilder app)
        {
            // Read once when the step is registered, not on each request.
            int major = typeof(Startup).Assembly.GetName().Version.Major;
            return app.Use(async (context, next) =>
            {
                string version = context.Request.Headers[HeaderName];
                // Only the text before the first dot is compared, so "3.1.0" passes a worker with
                // major 3, while "4.0" or "v3.0" is refused.
                if (!string.IsNullOrEmpty(version) && version.Split('.')[0].Trim() != major.ToString())
                {
                    context.Response.StatusCode = StatusCodes.Status400BadRequest;
                    await context.Response.WriteAsJsonAsync(new ApiOperationResult
                    {
                        Result = $"Frontend version {version} does not match worker major version {major}."
                    });
                    // Returning without calling next ends the pipeline with the 400 reply.
                    return;
                }
                await next();
            });
        }
    }
}
