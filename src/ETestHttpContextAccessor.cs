using Microsoft.AspNetCore.Http;

namespace BribeVik.Framework.Testing;

/// <summary>
/// Hands out the HttpContext given to WithHttpContext, or null.
/// </summary>
internal sealed class ETestHttpContextAccessor : IHttpContextAccessor
{
    public HttpContext? HttpContext { get; set; }
}
