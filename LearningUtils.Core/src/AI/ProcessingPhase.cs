/*
 * Names the three processing stages: extracting points, consolidating, then writing.
 */
namespace LearningUtils.Core.AI;

public enum ProcessingPhase { ExtractingPoints, Consolidating, Writing }
