using System;
using System.Net.Http;
using System.Text.Json;

namespace WeldaRel.Launcher.Services;



/// <summary>
/// A news item as displayed to the user.
/// </summary>
public class NewsItem
{
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    public string Category { get; set; } = "";
    /// <summary>
    /// Only the two links may be null; the text fields default to empty strings when a value is
    /// missing.
    /// </summary>
    public string? ImageUrl { get; set; }
    public string? Url { get; set; }
}

/// <summary>
/// A changelog entry for version history.
/// </summary>
public class ChangelogEntry
{
    public string Version { get; set; } = "";
    public string Date { get; set; } = "";
    public string Notes { get; set; } = "";
}
