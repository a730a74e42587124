namespace WeldaRel.Launcher.Services;

/// <summary>
/// One row in the version picker. <see cref="Version"/> null or empty shows only the branch name;
/// otherwise the version is appended.
/// </summary>
public class GameVersionChoice
{
    /// <summary>The branch's machine id (<c>public</c>/<c>experimental</c>/...).</summary>
    public string BranchId { get; init; } = "public";
    public string Name { get; init; } = "Standard";
    public string? Version { get; init; }

    /// <summary>
    /// Example: Name "Beta" with Version "0.9" shows "Beta · 0.9". The defaults show just
    /// "Standard".
    /// </summary>
    public string DisplayName => string.IsNullOrEmpty(Version) ? Name : Name + " · " + Version;
    public override string ToString() => DisplayName;
}
