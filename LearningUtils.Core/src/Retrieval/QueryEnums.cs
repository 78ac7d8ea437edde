using System;

namespace LearningUtils.Core.Retrieval;

/// <summary>How the knowledge pipeline routes a query.</summary>
public enum RoutingMode
{
    /// <summary>Sections first, then chunks as a fallback.</summary>
    SectionFirst,
    /// <summary>Chunks first, then sections.</summary>
    ChunkFirst
}

/// <summary>
/// The semantic kind of a user query.
/// </summary>
public enum QueryKind
{
    /// <summary>
    /// Members take implicit values from declaration order, starting at zero; inserting or
    /// reordering one renumbers every member after it.
    /// </summary>
    Definition,
    Explanation,
    HowTo,
    Comparison,
    Enumeration,
    Factoid,
    Summary,
    Reasoning,
    Overview,
    Other
}

/// <summary>User-facing format selection.</summary>
public enum QueryFormat { Prose, Bullets, Steps, Table }
