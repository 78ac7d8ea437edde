/*
 * Turns a free-text icon name into a Wpf.Ui glyph through one static, case-insensitive lookup
 * table that Resolve reads. An exact match wins; otherwise the text before the first dot is tried,
 * and null comes back when neither matches.
 */
using Wpf.Ui.Controls;

namespace LearningUtils.Controls.Infographic;

/// <summary>
/// Maps friendly icon names used in LLM-generated infographic specs to
/// Wpf.Ui <see cref="SymbolRegular"/> glyphs. Returns null for unknown names
/// so the renderer can omit them silently.
/// </summary>
internal static class IconMap
{
    /// <summary>
    /// Keys compare ignoring case, so "Star" finds the "star" entry. Several names share one glyph,
    /// such as "hammer" and "wrench.and.screwdriver".
    /// </summary>
    private static readonly Dictionary<string, SymbolRegular> Map = new(StringComparer.OrdinalIgnoreCase)
    {
        ["lightbulb"] = SymbolRegular.Lightbulb24,
        ["star"] = SymbolRegular.Star24,
        ["checkmark"] = SymbolRegular.Checkmark24,
        ["checkmark.circle"] = SymbolRegular.CheckmarkCircle24,
        ["bolt"] = SymbolRegular.Flash24,
        ["heart"] = SymbolRegular.Heart24,
        ["flag"] = SymbolRegular.Flag24,
        ["book"] = SymbolRegular.Book24,
        ["book.closed"] = SymbolRegular.Book24,
        ["text.book.closed"] = SymbolRegular.TextBook24,
        ["gear"] = SymbolRegular.Settings24,
        ["gearshape"] = SymbolRegular.Settings24,
        ["person"] = SymbolRegular.Person24,
        ["person.2"] = SymbolRegular.People24,
        ["globe"] = SymbolRegular.Globe24,
        ["clock"] = SymbolRegular.Clock24,
        ["calendar"] = SymbolRegular.CalendarLtr24,
        ["magnifyingglass"] = SymbolRegular.Search24,
        ["exclamationmark.triangle"] = SymbolRegular.Warning24,
        ["info.circle"] = SymbolRegular.Info24,
        ["shield"] = SymbolRegular.Shield24,
        ["lock"] = SymbolRegular.LockClosed24,
        ["lock.shield"] = SymbolRegular.LockShield24,
        ["wrench"] = SymbolRegular.Wrench24,
        ["wrench.and.screwdriver"] = SymbolRegular.WrenchScrewdriver24,
        ["hammer"] = SymbolRegular.WrenchScrewdriver24,
        ["rocket"] = SymbolRegular.Rocket24,
        ["target"] = SymbolRegular.TargetArrow24,
        ["scope"] = SymbolRegular.Target24,
        ["dollarsign"] = SymbolRegular.Money24,
        ["dollarsign.circle"] = SymbolRegular.Money24,
        ["chart.bar"] = SymbolRegular.DataBarVertical24,
        ["chart.pie"] = SymbolRegular.DataPie24,
        ["flame"] = SymbolRegular.Fire24,
        ["leaf"] = SymbolRegular.LeafOne24,
        ["testtube"] = SymbolRegular.Beaker24,
        ["flask"] = SymbolRegular.Beaker24,
        ["trophy"] = SymbolRegular.Trophy24,
    };

    public static SymbolRegular? Resolve(string? name)
    {
        // Null, empty or all-blank input returns null before Trim is called on it.
        if (string.IsNullOrWhiteSpace(name))
            return null;

        // Trimming lets " star " match, since the comparer handles case but not surrounding
        // spaces.
        var key = name.Trim();
        if (Map.TryGetValue(key, out var icon))
            return icon;

        // Fall back: strip a dotted suffix to see if the parent name matches.
        var parent = key.Split('.')[0];
        // For example, "checkmark.square" misses, so "checkmark" is tried and gives Checkmark24,
        // while "chart.line" falls back to "chart", which is absent, so it returns null. An
        // undotted miss repeats the same lookup and also returns null.
        return Map.TryGetValue(parent, out var fallback) ? fallback : null;
    }
}
