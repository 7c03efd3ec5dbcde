/*
 * Turns JSON test data into entity lists. Placeholders such as {{now-30d}} are first rewritten as
 * text in the raw JSON. System.Text.Json then deserializes the result with lenient options.
 * Finally, entities whose primary key still holds its default value receive a generated key.
 * ReadFrom only adds a file lookup through EFakeDataSource in front of the same path, and no state
 * is shared between calls, so each batch numbers its keys on its own.
 */
using System.Globalization;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using BribeVik.Framework.Domain.Entities;

namespace BribeVik.Framework.Testing;

/// <summary>
/// 把 JSON 测试数据读成实体列表。
///
/// 日期可以用 <c>{{now-30d}}</c>、<c>{{now+12h}}</c> 这种占位符表达相对时间；
/// 主键还是默认值的实体会自动补上主键。
/// </summary>
public static class EFakeDataSeeder
{
    /// <summary>
    /// Matches a double-braced token with no braces inside it, so {{now+1d}} matches but nested
    /// braces never do.
    /// </summary>
    private static readonly Regex PlaceholderPattern = new Regex(@"\{\{[^{}]+\}\}", RegexOptions.Compiled);

    /// <summary>把一段 JSON 文本读成实体列表。</summary>
    public static List<TEntity> Read<TEntity>(string json)
        where TEntity : class
    {
        // Blank input yields an empty list instead of a parse error.
        if (string.IsNullOrWhiteSpace(json))
        {
            return new List<TEntity>();
        }

        // A JSON null literal also ends up as an empty list.
        List<TEntity> result = JsonSerializer.Deserialize<List<TEntity>>(ApplyPlaceholders(json), CreateOptions()) ?? new List<TEntity>();

        // 测试数据里没有“下一个 id 是几”的问题，逐条指派即可，只有主键还是默认值的才补。
        FillPrimaryKeys(result);
        return result;
    }

    /// <summary>按名字或路径取文件再读。</summary>
    public static List<TEntity> ReadFrom<TEntity>(string pathOrName, string? root = null)
        where TEntity : class
    {
        return Read<TEntity>(EFakeDataSource.Read(pathOrName, root));
    }

    private static JsonSerializerOptions CreateOptions()
    {
        return new JsonSerializerOptions
        {
            // 属性名大小写不敏感，调用方不必每个字段都写成实体的 PascalCase。
            PropertyNameCaseInsensitive = true,
            NumberHandling = JsonNumberHandling.AllowReadingFromString,
            ReadCommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true
        };
    }

    private static string ApplyPlaceholders(string json)
    {
        return PlaceholderPattern.Replace(json, match =>
        {
            // Drops the two braces on each side and trims, so "{{ now }}" becomes "now". The
            // replacement is plain text, so the placeholder must sit inside JSON quotes, as in
            // "CreatedAt": "{{now-30d}}", for the result to parse. Tokens are replaced anywhere in
            // the text, including inside other string values.
            string token = match.Value.Substring(2, match.Value.Length - 4).Trim();
            if (token.Equals("guid", StringComparison.OrdinalIgnoreCase))
            {
                return Guid.NewGuid().ToString();
            }

            if (token.Equals("now", StringComparison.OrdinalIgnoreCase))
            {
                return DateTime.Now.ToString("o", CultureInfo.InvariantCulture);
            }

            if (token.Equals("today", StringComparison.OrdinalIgnoreCase))
            {
                return DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            }

            // Offsets are taken from the local clock at read time and written in the same
            // round-trip "o" format as {{now}}.
            TimeSpan? offset = ParseOffset(token);
            if (offset.HasValue)
            {
                return (DateTime.Now + offset.Value).ToString("o", CultureInfo.InvariantCulture);
            }

            // Any other double-braced token stops the whole read, and the exception lists the
            // supported forms.
            throw new EException("无法识别的测试数据占位符「" + match.Value + "」。可用：{{now}}、{{now±Nd}}、{{now±Nh}}、{{now±Nm}}、{{today}}、{{guid}}。");
        });
    }

    private static TimeSpan? ParseOffset(string token)
    {
        // A valid offset needs "now", a sign, at least one digit and a unit, which gives the
        // minimum length of 5.
        if (!token.StartsWith("now", StringComparison.OrdinalIgnoreCase) || token.Length < 5)
        {
            return null;
        }

        char sign = token[3];
        if (sign != '+' && sign != '-')
        {
            return null;
        }

        // For example, "now+12h" has length 7 and its sign at index 3. The amount is Substring(4,
        // 2) = "12" and the unit is 'h', which gives 12 hours.
        string amountText = token.Substring(4, token.Length - 5);
        char unit = token[token.Length - 1];
        if (!int.TryParse(amountText, NumberStyles.Integer, CultureInfo.InvariantCulture, out int amount))
        {
            return null;
        }

        // Upper and lower case mean the same unit, and M is minutes, never months. Any other unit
        // letter makes the token unrecognised.
        TimeSpan? delta = unit switch
        {
            'D' or 'd' => TimeSpan.FromDays(amount),
            'H' or 'h' => TimeSpan.FromHours(amount),
            'M' or 'm' => TimeSpan.FromMinutes(amount),
            _ => null
        };

        if (delta == null)
        {
            return null;
        }

        return sign == '-' ? delta.Value.Negate() : delta.Value;
    }

    private static void FillPrimaryKeys<TEntity>(List<TEntity> entities)
        where TEntity : class
    {
        Type type = typeof(TEntity);
        string keyName;
        try
        {
            // Types whose primary key the helper cannot name are returned untouched.
            keyName = EntityHelper.GetPrimaryKeyName(type);
        }
        catch (EException)
        {
            return;
        }

        PropertyInfo? property = type.GetProperty(keyName);
        // A missing or read-only key property also leaves the batch exactly as deserialized.
        if (property == null || !property.CanWrite)
        {
            return;
        }

        Type keyType = property.PropertyType;

        foreach (TEntity entity in entities)
        {
            if (entity == null)
            {
                continue;
            }

            if (!EntityHelper.IsDefaultPrimaryKeyValue(property.GetValue(entity)))
            {
                continue;
            }

            // int/long 是值类型，这里在批内顺延一个，避免两条测试数据撞在 1 上。
            property.SetValue(entity, NewKeyValue(keyType, entities, property));
        }
    }

    private static object? NewKeyValue<TEntity>(Type keyType, List<TEntity> entities, PropertyInfo property)
        where TEntity : class
    {
        if (keyType == typeof(Guid))
        {
            return Guid.NewGuid();
        }

        if (keyType == typeof(string))
        {
            return Guid.NewGuid().ToString("N");
        }

        // The used keys are recomputed on every call, so keys assigned earlier in the same loop
        // count too: keys 5, 0, 0 become 5, 6, 7.
        List<object?> existing = entities
            .Where(e => e != null)
            .Select(e => property.GetValue(e))
            .Where(v => v != null && !EntityHelper.IsDefaultPrimaryKeyValue(v))
            .ToList();

        if (keyType == typeof(int))
        {
            return existing.Count == 0 ? 1 : existing.Cast<int>().Max() + 1;
        }

        if (keyType == typeof(long))
        {
            return existing.Count == 0 ? 1L : existing.Cast<long>().Max() + 1L;
        }

        if (keyType == typeof(short))
        {
            return existing.Count == 0 ? (short)1 : (short)(existing.Cast<short>().Max() + 1);
        }

        // Other key types fall back to their default value, or to null for reference types, so
        // they stay unfilled.
        return keyType.IsValueType ? Activator.CreateInstance(keyType) : null;
    }
}
