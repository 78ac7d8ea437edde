namespace LearningUtils.Controls.Mindmap;

/// <summary>Mind-map colour palettes; the names are saved in preferences and shown in the menu.</summary>
public enum MindmapPaletteKind { Vibrant, Pastel, Sunset, Forest, Ocean, Monochrome }
