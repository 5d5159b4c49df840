/*
 * Parses small news and server status JSON documents through the same gates: a size limit, strict
 * UTF-8 decoding, a parser without comments or trailing commas, an allow-list of property names,
 * and length-bounded strings. The two records carry the parsed results.
 */
using System.Text;
using System.Text.Json;

namespace IxbeDor.Patching;

public sealed record NewsItem(string Title, string Body, DateTimeOffset? PublishedUtc);
public sealed record ServerStatus(string State, string Message, int? Online);

public static class NativeMetadata
{
    /// <summary>
    /// A depth of 4 covers an array of flat objects; deeper nesting makes parsing throw.
    /// </summary>
    private static readonly JsonDocumentOptions DocumentOptions = new()
    {
        AllowTrailingCommas = false,
        CommentHandling = JsonCommentHandling.Disallow,
        MaxDepth = 4
    };

    public static IReadOnlyList<NewsItem> ParseNews(ReadOnlySpan<byte> utf8)
    {
        ValidateUtf8AndSize(utf8);
        using var document = JsonDocument.Parse(utf8.ToArray(), DocumentOptions);
        // The root must be an array of at most 20 items.
        if (document.RootElement.ValueKind != JsonValueKind.Array ||
            document.RootElement.GetArrayLength() > 20)
        {
            throw new InvalidDataException("Некорректный формат новостей.");
        }

        var result = new List<NewsItem>();
        foreach (var item in document.RootElement.EnumerateArray())
        {
            // Also rejects any item that is not a JSON object.
            RejectUnknown(item, "title", "body", "publishedUtc");
            var title = RequiredBoundedString(item, "title", 120);
            var body = RequiredBoundedString(item, "body", 4000);
            DateTimeOffset? published = null;
            // publishedUtc is optional, but if present it must be a date string; an explicit null
            // is rejected.
            if (item.TryGetProperty("publishedUtc", out var rawDate))
            {
                if (rawDate.ValueKind != JsonValueKind.String ||
                    !rawDate.TryGetDateTimeOffset(out var parsed))
                    throw new InvalidDataException("Некорректная дата новости.");
                published = parsed;
            }
            result.Add(new NewsItem(title, body, published));
        }
        return result;
    }

    public static ServerStatus ParseStatus(ReadOnlySpan<byte> utf8)
    {
        ValidateUtf8AndSize(utf8);
        using var document = JsonDocument.Parse(utf8.ToArray(), DocumentOptions);
        var root = document.RootElement;
        RejectUnknown(root, "state", "message", "online");
        var state = RequiredBoundedString(root, "state", 24);
        // The comparison is case-sensitive, so "Online" is rejected.
        if (state is not ("online" or "maintenance" or "offline"))
            throw new InvalidDataException("Неизвестное состояние сервера.");
        var message = RequiredBoundedString(root, "message", 240);
        int? online = null;
        if (root.TryGetProperty("online", out var rawOnline))
        {
            // Non-integers such as 1.5, an explicit null, and values outside 0 to 1,000,000 are
            // all rejected.
            if (rawOnline.ValueKind != JsonValueKind.Number ||
                !rawOnline.TryGetInt32(out var value) || value is < 0 or > 1_000_000)
                throw new InvalidDataException("Некорректный онлайн.");
            online = value;
        }
        return new(state, message, online);
    }

    /// <summary>
    /// Empty input fails with the same exception as oversized input.
    /// </summary>
    private static void ValidateUtf8AndSize(ReadOnlySpan<byte> bytes)
    {
        if (bytes.Length > PatchConstants.MaxMetadataBytes || bytes.Length == 0)
            throw new InvalidDataException("Метаданные превышают лимит.");
        try
        {
            // The encoder is created to throw on invalid bytes, so counting characters checks the
            // encoding without building a string.
            _ = new UTF8Encoding(false, true).GetCharCount(bytes);
        }
        catch (DecoderFallbackException ex)
        {
            throw new InvalidDataException("Метаданные не являются UTF-8.", ex);
        }
    }

    /// <summary>
    /// Throws if the property is missing or not a string.
    /// </summary>
    private static string RequiredBoundedString(JsonElement item, string property, int maxLength)
    {
        if (!item.TryGetProperty(property, out var value) || value.ValueKind != JsonValueKind.String)
            throw new InvalidDataException($"Отсутствует поле {property}.");
        var text = value.GetString()!;
        // Length is counted in UTF-16 code units, and an empty string fails, but whitespace-only
        // text passes; CR, LF and tab are the only control characters allowed.
        if (text.Length == 0 || text.Length > maxLength ||
            text.Any(c => char.IsControl(c) && c is not '\r' and not '\n' and not '\t'))
            throw new InvalidDataException($"Некорректное поле {property}.");
        return text;
    }

    private static void RejectUnknown(JsonElement item, params string[] allowed)
    {
        if (item.ValueKind != JsonValueKind.Object)
            throw new InvalidDataException("Ожидался JSON object.");
        foreach (var property in item.EnumerateObject())
        {
            // Names are matched case-sensitively, so "Title" is rejected where "title" is
            // expected.
            if (!allowed.Contains(property.Name, StringComparer.Ordinal))
                throw new InvalidDataException("Неизвестное поле: " + property.Name);
        }
    }
}
