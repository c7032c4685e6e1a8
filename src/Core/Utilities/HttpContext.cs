/*
 * The current HTTP request, for static code that has no constructor injection. The start hands in
 * the program's HTTP context accessor.
 */
using Microsoft.AspNetCore.Http;

namespace TorveLix.Core.Utilities
{
    public static class HttpContext
    {
        private static IHttpContextAccessor? _accessor;

        public static void Configure(IHttpContextAccessor accessor)
        {
            _accessor = accessor;
        }

        public static Microsoft.AspNetCore.Http.HttpContext? Current => _accessor?.HttpContext;
    }
}
