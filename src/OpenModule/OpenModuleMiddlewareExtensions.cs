/*
 * Registers OpenModuleMiddleware in the request pipeline through the UseOpenModule extension on
 * IApplicationBuilder.
 */
using Microsoft.AspNetCore.Builder;

namespace Syrilio.OpenModule
{
    public static class OpenModuleMiddlewareExtensions
    {
        public static IApplicationBuilder UseOpenModule(this IApplicationBuilder app) => app.UseMiddleware<OpenModuleMiddleware>();
    }
}
