using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using Wpf.Ui.Controls;

namespace LearningUtils.Theming;

/// <summary>
/// Pure icon/colour resolution for notebook tiles (and their detail pages).
/// Wraps Wpf.Ui.Controls.SymbolRegular.
/// </summary>
public static class NotebookVisuals
{
    /// <summary>
    /// Must equal the number of Accent resources; both an explicit index and the id-derived default
    /// are reduced modulo this.
    /// </summary>
    internal const int PaletteSize = 8;

    /// <summary>
    /// A selectable notebook icon: a stable key plus a human label, for the edit
    /// dialog's picker. An unknown key falls back to the id-derived default, see
    /// <see cref="Icon"/>.
    /// </summary>
    public sealed record IconChoice(string Name, string Label, SymbolRegular Symbol);

    /// <summary>Icons the edit dialog offers, in display order.</summary>
    public static IReadOnlyList<IconChoice> IconChoices { get; } = new[]
    {
        new IconChoice("book", "Book", SymbolRegular.Book24),
        new IconChoice("doc", "Document", SymbolRegular.Document24),
        new IconChoice("doc.text", "Notes", SymbolRegular.DocumentText24),
        new IconChoice("folder", "Folder", SymbolRegular.Folder24),
        new IconChoice("graduationcap", "Study", SymbolRegular.HatGraduation24),
        new IconChoice("brain", "Brain", SymbolRegular.Brain24),
        new IconChoice("atom", "Science", SymbolRegular.Atom24),
        new IconChoice("globe", "Geography", SymbolRegular.Globe24),
        new IconChoice("leaf", "Nature", SymbolRegular.Leaf24),
        new IconChoice("music.note", "Music", SymbolRegular.MusicNote124),
        new IconChoice("paintpalette", "Art", SymbolRegular.PaintBrush24),
    };

    // Case-insensitive lookup from icon key to glyph; unknown/blank keys fall back
    // to the id-derived palette below.
    private static readonly Dictionary<string, SymbolRegular> IconMap = IconChoices.ToDictionary(
        c => c.Name, c => c.Symbol, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Named icon when <paramref name="iconName"/> matches a known name (see
    /// <see cref="IconChoices"/>), else the deterministic id-derived palette.
    /// Null/blank/unknown name falls back too.
    /// </summary>
    public static SymbolRegular Icon(string? iconName, Guid id)
    {
        // The blank check comes first because the dictionary lookup throws on a null key.
        if (!string.IsNullOrWhiteSpace(iconName) && IconMap.TryGetValue(iconName, out var named))
        {
            return named;
        }
        // Fallback set differs from IconChoices. The chosen index depends on its length and order,
        // so editing it changes the default icon of every notebook without a stored name.
        SymbolRegular[] set =
        {
            SymbolRegular.Book24,
            SymbolRegular.Document24,
            SymbolRegular.Folder24,
            SymbolRegular.Atom24,
            SymbolRegular.Globe24,
            SymbolRegular.Lightbulb24,
            SymbolRegular.Brain24,
            SymbolRegular.PaintBrush24,
        };
        return set[HashIndex(id, set.Length)];
    }

    /// <summary>
    /// 0..<see cref="PaletteSize"/>-1 accent key (the index into the app's
    /// Accent0..Accent7 resources). Null falls back to the id-derived value.
    /// </summary>
    public static int AccentIndex(int? accentColorIndex, Guid id) =>
        accentColorIndex is { } i ? Math.Abs(i) % PaletteSize : HashIndex(id, PaletteSize);

    /// <summary>
    /// Brush for <paramref name="accentColorIndex"/>, resolved from the app's
    /// Accent0..Accent7 resources. Null falls back to an id-derived accent. Returns
    /// a fallback brush if the resource is absent.
    /// </summary>
    public static Brush AccentBrush(int? accentColorIndex, Guid id)
    {
        var index = AccentIndex(accentColorIndex, id);
        // A missing resource gives a fixed-colour brush rather than null.
        return Application.Current.TryFindResource($"Accent{index}") is Brush brush
            ? brush
            : new SolidColorBrush(Color.FromRgb(0x2D, 0x6C, 0xDF));
    }

    /// <summary>
    /// Gives an index in 0..modulo-1 that stays the same for a given id; modulo must be positive.
    /// Example: bytes summing to 1003 with modulo 8 give 3.
    /// </summary>
    private static int HashIndex(Guid id, int modulo)
    {
        var bytes = id.ToByteArray();
        var sum = 0;
        foreach (var b in bytes)
        {
            // The mask keeps the sum non-negative; 16 bytes add up to at most 4080, so it never
            // trims anything here.
            sum = (sum + b) & 0x7FFFFFFF;
        }
        return sum % modulo;
    }
}
