using System.Windows.Media;

namespace LearningUtils.Controls.Mindmap;

/// <summary>
/// Color palettes for mind-map nodes and edges, with a switchable active
/// palette that can be persisted and restored.
/// </summary>
public static class MindmapPalette
{
    public static MindmapPaletteKind Active { get; private set; } = MindmapPaletteKind.Vibrant;

    /// <summary>Fires after <see cref="Active"/> changes.</summary>
    public static event Action? ActiveChanged;

    public static Action<MindmapPaletteKind>? Persist { get; set; }

    public static void SetActive(MindmapPaletteKind kind, bool persist = true)
    {
        // No-op for the same kind, so neither persistence nor rebuild fires.
        if (Active == kind) return;
        Active = kind;
        // Persist runs before listeners are notified; restores pass persist: false to avoid
        // writing back what was just read.
        if (persist) Persist?.Invoke(kind);
        ActiveChanged?.Invoke();
    }

    public static void RestoreFrom(string? saved)
    {
        // Unknown, null or empty text leaves the current palette; numeric strings also parse under
        // Enum.TryParse.
        if (Enum.TryParse<MindmapPaletteKind>(saved, ignoreCase: true, out var kind))
            SetActive(kind, persist: false);
    }

    private static readonly Dictionary<MindmapPaletteKind, Color[]> Palettes = new()
    {
        [MindmapPaletteKind.Vibrant] = Hex("4C8BF5", "34A853", "FBBC05", "EA4335", "A142F4", "24C1E0", "FF7043", "EC407A"),
        [MindmapPaletteKind.Pastel] = Hex("7FA8D9", "73C8A0", "E0A96D", "E08585", "9AA4D6", "9CC179", "D98CB3", "B98A8A"),
        [MindmapPaletteKind.Sunset] = Hex("FF6B6B", "FF8E72", "FFA94D", "E6B33E", "F4845F", "F27059", "C9486B", "8E4585"),
        [MindmapPaletteKind.Forest] = Hex("2E7D32", "43A047", "7CB342", "9E9D24", "558B2F", "00897B", "33691E", "8D6E63"),
        [MindmapPaletteKind.Ocean] = Hex("1E88E5", "039BE5", "00ACC1", "00897B", "5C6BC0", "26C6DA", "1565C0", "3949AB"),
        [MindmapPaletteKind.Monochrome] = Hex("5A6470", "6E7884", "828C98", "97A1AD", "4A5460", "AAB4C0", "3E4854", "707A86"),
    };

    /// <summary>All palette kinds, in declaration order.</summary>
    public static IEnumerable<MindmapPaletteKind> All => Palettes.Keys;

    private static Color[] Hex(params string[] hexes) =>
        hexes.Select(h => Color.FromRgb(
            Convert.ToByte(h.Substring(0, 2), 16),
            Convert.ToByte(h.Substring(2, 2), 16),
            Convert.ToByte(h.Substring(4, 2), 16))).ToArray();

    /// <summary>Modular color for a node index and specific palette.</summary>
    public static Color ColorFor(int colorIndex, MindmapPaletteKind kind)
    {
        var colors = Palettes[kind];
        int m = colorIndex % colors.Length;
        // C# % keeps the dividend's sign: index -3 with 8 colors gives -3, corrected to 5.
        if (m < 0) m += colors.Length;
        return colors[m];
    }

    /// <summary>Modular color for a node index and the active palette.</summary>
    public static Color ColorFor(int colorIndex) => ColorFor(colorIndex, Active);

    private static readonly Dictionary<int, Brush> _brushCache = new();

    /// <summary>Frozen cached <see cref="SolidColorBrush"/> per index and palette.</summary>
    public static Brush BrushFor(int colorIndex, MindmapPaletteKind kind)
    {
        // The key uses modulo 8 on a fixed size, assuming eight colors per palette, with the kind
        // in the bits above.
        int key = ((int)kind << 8) | ((colorIndex % 8 + 8) % 8);
        if (!_brushCache.TryGetValue(key, out var brush))
        {
            brush = new SolidColorBrush(ColorFor(colorIndex, kind));
            brush.Freeze();
            _brushCache[key] = brush;
        }
        return brush;
    }

    /// <summary>Frozen cached brush for the active palette.</summary>
    public static Brush BrushFor(int colorIndex) => BrushFor(colorIndex, Active);
}
