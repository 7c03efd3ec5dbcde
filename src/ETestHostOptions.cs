/*
 * Settings bag that the builder fills. The startup module defaults to EDataTestModule, seed
 * objects are kept as lists keyed by type, and the context initializer, HTTP context and object
 * mapper stay null unless set.
 */
using System.Reflection;
using BribeVik.Framework.Contexts;
using BribeVik.Framework.ObjectMapping;
using Microsoft.AspNetCore.Http;

namespace BribeVik.Framework.Testing;

/// <summary>
/// What ETestHostBuilder collects for one ETestHost.
/// </summary>
internal sealed class ETestHostOptions
{
    public List<Assembly> Assemblies { get; } = new List<Assembly>();

    public Type StartupModuleType { get; set; } = typeof(EDataTestModule);

    public Dictionary<Type, List<object>> Seeds { get; } = new Dictionary<Type, List<object>>();

    public Action<EApplicationContext>? ContextInitializer { get; set; }

    public HttpContext? HttpContext { get; set; }

    public IObjectMapper? ObjectMapper { get; set; }

    public bool UseAutoMapper { get; set; }

    public bool KeepOnFailure { get; set; }
}
