namespace LearningUtils.Core.Models;

/// <summary>
/// How a TOC entry was obtained, in priority order.
/// </summary>
public enum TocOrigin { Heading, Generated, EvenSplit }

/// <summary>Per-page summary length.</summary>
public enum SummaryLength { Brief, Moderate, Detailed }

/// <summary>Per-page summary style.</summary>
public enum SummaryStyle { Paragraph, BulletPoints, Academic, KeyTakeaways }

/// <summary>Infographic plan density.</summary>
public enum InfographicDensity { Compact, Standard, Full }

/// <summary>Quiz question difficulty.</summary>
public enum QuizDifficulty { Easy, Medium, Hard }

/// <summary>Quiz modality.</summary>
public enum QuizMode { Practice, Test }
