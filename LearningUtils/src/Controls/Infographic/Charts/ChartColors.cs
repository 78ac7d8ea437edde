using System.Windows.Media;

namespace LearningUtils.Controls.Infographic.Charts;

/// <summary>The infographic's fixed chart and section palette, separate from the notebook accents.</summary>
public static class ChartColors
{
    private static readonly Color[] Palette =
    [
        Color.FromRgb(0x2D, 0x6C, 0xDF), Color.FromRgb(0x0F, 0x9D, 0x8A), Color.FromRgb(0xE0, 0x78, 0x2F),
        Color.FromRgb(0x8E, 0x44, 0xAD), Color.FromRgb(0xD0, 0x3E, 0x5C), Color.FromRgb(0x4C, 0x9A, 0x2A),
        Color.FromRgb(0xC7, 0x9A, 0x00), Color.FromRgb(0x00, 0x8B, 0xC7),
    ];

    public static int Count => Palette.Length;

    /// <summary>Any int, negative ones included, wraps onto the palette.</summary>
    public static Color At(int index) => Palette[(index % Palette.Length + Palette.Length) % Palette.Length];
}
