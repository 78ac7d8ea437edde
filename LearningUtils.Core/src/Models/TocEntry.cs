/*
 * One table-of-contents section of a file: a title, an optional summary and its origin, spanning a
 * run of chunk positions.
 */
namespace LearningUtils.Core.Models;

public class TocEntry
{
    public string Title { get; set; } = "";
    public string? Summary { get; set; }
    /// <summary>Inclusive range of chunk positions.</summary>
    public int FirstPosition { get; set; }
    public int LastPosition { get; set; }
    public TocOrigin Origin { get; set; }
}
