namespace WeldaRel.Launcher.Services;

/// <summary>
/// Parses <c>weldarel://play</c> links.
/// </summary>
public static class DeepLink
{
    public sealed record PlayRequest(string ProductId, string? ModuleId, string? LessonId)
    {
        /// <summary>
        /// Command-line flags passed to the game.
        /// </summary>
        public string ToGameArgs()
        {
            var flags = new List<string>();
            // Ids are added unquoted. Ids from TryParse contain no whitespace, so each stays one
            // argument.
            if (!string.IsNullOrEmpty(ModuleId)) flags.Add($"--vds-module {ModuleId}");
            if (!string.IsNullOrEmpty(LessonId)) flags.Add($"--vds-lesson {LessonId}");
            return string.Join(" ", flags);
        }
    }

    /// <returns>Null when <paramref name="args"/> holds no <c>weldarel://</c> link, or the link is malformed.</returns>
    public static PlayRequest? TryParse(string[] args)
    {
        var uri = args.FirstOrDefault(a => a.StartsWith("weldarel://", StringComparison.OrdinalIgnoreCase));
        if (uri == null) return null;

        try
        {
            var parsed = new Uri(uri);
            if (!string.Equals(parsed.Host, "play", StringComparison.OrdinalIgnoreCase)) return null;

            var query = System.Web.HttpUtility.ParseQueryString(parsed.Query);
            // A product that is missing or empty after cleaning falls back to "weldarel".
            var productId = Sanitise(query["product"]) ?? "weldarel";
            var moduleId = Sanitise(query["module"], allowDots: true);
            var lessonId = Sanitise(query["lesson"], allowDots: true);
            // A link with neither a module nor a lesson does not count as a play request.
            if (moduleId is null && lessonId is null) return null;

            return new PlayRequest(productId, moduleId, lessonId);
        }
        catch
        {
            // A malformed URI throws in the Uri constructor and is reported as null.
            return null;
        }
    }

    /// <summary>
    /// Allow-lists the characters a product/module/lesson id can contain and rejects
    /// anything with path-traversal shape (<c>..</c>, leading dot/hyphen).
    /// </summary>
    private static string? Sanitise(string? value, bool allowDots = false)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        // Disallowed characters are dropped, not rejected; e.g. "a/b" becomes "ab". The checks
        // below apply to the cleaned text.
        var chars = value.Where(c => char.IsLetterOrDigit(c) || c == '-' || c == '_' || (allowDots && c == '.')).ToArray();
        var clean = new string(chars);
        if (clean.Length == 0 || clean.Length > 64) return null;
        if (clean.StartsWith('-') || clean.StartsWith('.')) return null;
        if (clean.EndsWith('.') || clean.Contains("..")) return null;
        return clean;
    }
}
