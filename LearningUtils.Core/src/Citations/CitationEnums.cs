/*
 * Enumerations for citation source kinds, formatting styles, and date precision.
 */
namespace LearningUtils.Core.Citations;

public enum CitationSourceType { Url, Text, Image }

public enum CitationStyle { Apa, Harvard, Mla, Chicago, Ieee, Vancouver }

public enum DatePrecision { None, Year, Month, Day }
