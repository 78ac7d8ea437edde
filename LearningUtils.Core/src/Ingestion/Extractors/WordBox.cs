namespace LearningUtils.Core.Ingestion.Extractors;

/// <summary>A word on a page; YCenter is measured from the top of the page.</summary>
public sealed record WordBox(string Text, double Left, double Right, double YCenter, double Height);
