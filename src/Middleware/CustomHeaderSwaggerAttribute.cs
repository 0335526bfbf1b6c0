/*
 * Adds the frontend-version header to each operation in the generated OpenAPI document, under the
 * same name the compatibility middleware reads, so clients see it as an optional string.
 */
using Microsoft.OpenApi.Models;
using Swashbuckle.AspNetCore.SwaggerGen;

namespace BGRendererMax.Middleware
{
    /// <summary>
    /// Shows the optional X-Frontend-Version header on every operation.
    /// </summary>
    public class CustomHeaderSwaggerAttribute : IOperationFilter
    {
        public void Apply(OpenApiOperation operation, OperationFilterContext context)
        {
            // Creates the list when it is null, so the Add below always has a target.
            operation.Parameters ??= new List<OpenApiParameter>();
            operation.Parameters.Add(new OpenApiParameter
            {
                Name = FrontendVersionCompatibilityMiddleware.HeaderName,
                In = ParameterLocation.Header,
                Required = false,
                Schema = new OpenApiSchema {Type = "string"}
            });
        }
    }
}
