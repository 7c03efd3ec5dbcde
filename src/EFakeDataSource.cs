/*
 * Locates a test-data file by name or path and returns its text. Both entry points walk the same
 * ordered candidate list and stop at the first file that exists. Read throws with every tried path
 * listed, while TryRead returns null on blank input or when nothing matches.
 */
namespace BribeVik.Framework.Testing;

/// <summary>
/// 按名字定位测试数据文件。
///
/// 依次查找几个候选路径，查不到就把查过的路径列进异常消息，别让人对着一个空引用干瞪眼。
/// </summary>
public static class EFakeDataSource
{
    /// <summary>测试数据的默认根目录。</summary>
    public const string DefaultRoot = "TestData";

    public static string Read(string pathOrName, string? root = null)
    {
        if (string.IsNullOrWhiteSpace(pathOrName))
        {
            throw new EException("测试数据名不能为空。");
        }

        // A blank root falls back to TestData.
        string resolvedRoot = string.IsNullOrWhiteSpace(root) ? DefaultRoot : root!;
        List<string> tried = CandidatePaths(pathOrName, resolvedRoot);
        foreach (string candidate in tried)
        {
            if (File.Exists(candidate))
            {
                return File.ReadAllText(candidate);
            }
        }

        throw new EException($"找不到测试数据「{pathOrName}」。已按顺序查找：{string.Join("；", tried)}。" +
                             $"请把 JSON 放到 {resolvedRoot}/ 下并设为「复制到输出目录」，或直接传入完整路径。");
    }

    /// <summary>找到就读，找不到返回 null。</summary>
    public static string? TryRead(string pathOrName, string? root = null)
    {
        if (string.IsNullOrWhiteSpace(pathOrName))
        {
            return null;
        }

        string resolvedRoot = string.IsNullOrWhiteSpace(root) ? DefaultRoot : root!;
        foreach (string candidate in CandidatePaths(pathOrName, resolvedRoot))
        {
            if (File.Exists(candidate))
            {
                return File.ReadAllText(candidate);
            }
        }

        return null;
    }

    private static List<string> CandidatePaths(string pathOrName, string root)
    {
        string name = pathOrName.Trim();
        string baseDirectory = AppContext.BaseDirectory;

        // 补上 .json 只是补命名约定，不是猜输出目录结构。
        string fileName = name.EndsWith(".json", StringComparison.OrdinalIgnoreCase) ? name : name + ".json";

        // For "orders" with the default root, the order is: "orders", base/orders,
        // TestData/orders.json, base/TestData/orders.json. The first two candidates use the name
        // exactly as given, without .json.
        var candidates = new List<string>
        {
            name,
            Path.Combine(baseDirectory, name),
            Path.Combine(root, fileName),
            Path.Combine(baseDirectory, root, fileName)
        };

        // Path.Combine returns an absolute name unchanged, so duplicate candidates are removed
        // before they are tried or reported.
        return candidates.Distinct(StringComparer.Ordinal).ToList();
    }
}
