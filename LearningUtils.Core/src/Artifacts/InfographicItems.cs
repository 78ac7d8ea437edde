/*
 * Plain shapes that a section's JSON items are deserialized into, picked by the section's type;
 * rows, series and points instead back the section's Rows and Series lists. String members default
 * to empty, so a property the model leaves out reads as "" rather than null.
 */
namespace LearningUtils.Core.Artifacts;

// The shapes of an infographic section's items, one per section type.

public class InfographicStat { public string Value { get; set; } = ""; public string Label { get; set; } = ""; }

public class InfographicKeyPoint { public string? Icon { get; set; } public string Title { get; set; } = ""; public string Body { get; set; } = ""; }

public class InfographicStep { public string Title { get; set; } = ""; public string Body { get; set; } = ""; }

public class InfographicTimelineItem { public string Date { get; set; } = ""; public string Title { get; set; } = ""; public string Body { get; set; } = ""; }

public class InfographicDefinition { public string Term { get; set; } = ""; public string Definition { get; set; } = ""; }

public class InfographicFlashcard { public string Question { get; set; } = ""; public string Answer { get; set; } = ""; }

/// <summary>
/// Values is nullable, unlike the other members here.
/// </summary>
public class InfographicRow { public string Attribute { get; set; } = ""; public List<string>? Values { get; set; } }

public class InfographicSeries { public string Name { get; set; } = ""; public List<InfographicPoint> Points { get; set; } = new(); }

public class InfographicPoint { public string X { get; set; } = ""; public double Y { get; set; } }
