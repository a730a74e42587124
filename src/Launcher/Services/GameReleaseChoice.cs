namespace WeldaRel.Launcher.Services;

/// <summary>
/// One release the user can install.
/// </summary>
public class GameReleaseChoice
{
    /// <summary>Null means the latest release.</summary>
    public string? Version { get; init; }
    public DateTime? CreatedAt { get; init; }
    public bool IsActive { get; init; }

    /// <summary>True for the latest release.</summary>
    public bool IsLatest => Version == null;

    public string DisplayName
    {
        get
        {
            // Parts are appended in order: version, current marker, date. Either of the last two
            // may be absent, e.g. "1.2.0 · Current release".
            if (!IsLatest)
                return Version! +
                       (IsActive ? " · Current release" : "") +
                       (CreatedAt is { } created ? $" · {created:d MMM yyyy}" : "");
            return "Latest available";
        }
    }

    public override string ToString() => DisplayName;
}
