/*
 * Holds one process-wide IConfiguration that framework code reads, such as the SQLite module's
 * connection settings. UseConfiguration replaces it for all later readers.
 */
using Microsoft.Extensions.Configuration;

namespace BribeVik.Framework.Config;

/// <summary>
/// 进程级的框架配置，未设置时为空配置。
/// </summary>
public static class EConfig
{
    public static IConfiguration Configuration { get; private set; } = new ConfigurationBuilder().Build();

    public static void UseConfiguration(IConfiguration configuration)
    {
        Configuration = configuration;
    }
}
