namespace LearningUtils.Core.Models;

public record DownloadProgress(long BytesReceived, long? TotalBytes)
{
    /// <summary>0–1, or null when the total is unknown.</summary>
    public double? Fraction => TotalBytes is > 0 ? (double)BytesReceived / TotalBytes.Value : null;
}
