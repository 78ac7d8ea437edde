using LearningUtils.Core.Artifacts;

namespace LearningUtils.Controls.Infographic.Charts;

public class ChartData
{
    public static ChartData From(InfographicSection section) => throw new NotImplementedException("Artifact viewer and Citations page");
}
