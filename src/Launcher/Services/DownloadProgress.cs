namespace WeldaRel.Launcher.Services;

/// <summary>
/// Progress bookkeeping for simulator downloads.
/// </summary>
public static class DownloadProgress
{
    /// <summary>
    /// The download phase ends at 85%; the rest is left for the phases after the download.
    /// </summary>
    public const int DownloadPhaseMaximum = 85;

    /// <summary>
    /// Percentage of the (verified) byte count completed. Reaches exactly
    /// <see cref="DownloadPhaseMaximum"/> when every byte is verified, never before.
    /// </summary>
    public static int CalculatePercent(long verifiedBytes, long totalBytes)
    {
        // A zero or unknown total reports 0 instead of dividing by zero.
        if (totalBytes <= 0) return 0;
        var clampedVerified = Math.Clamp(verifiedBytes, 0, totalBytes);
        // The cast truncates, so 85 appears only at full size; e.g. 999 of 1000 bytes gives
        // 84.915, shown as 84.
        return (int)(clampedVerified * (double)DownloadPhaseMaximum / totalBytes);
    }
}
