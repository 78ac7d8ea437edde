using System.Windows;
using System.Windows.Media;

namespace LearningUtils.Controls.Infographic.Charts;

public static class ChartEngineFactory
{
    public static FrameworkElement Render(ChartData data, Color accent) => throw new NotImplementedException("Artifact viewer and Citations page");
}
