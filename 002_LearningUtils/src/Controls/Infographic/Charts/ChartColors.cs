using System.Windows.Media;

namespace LearningUtils.Controls.Infographic.Charts;

public static class ChartColors
{
    public static Color At(int index) => throw new NotImplementedException("Artifact viewer and Citations page");
}
