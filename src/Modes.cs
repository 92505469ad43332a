/*
 * The hoe modes and the settings' choices. The config file stores each value by its name, and
 * Plugin cycles several of them by their numbers, so the order and the zero values matter.
 */
namespace SecondHoe;

// The hoe mode the selected piece stands for; None when no hoe piece is selected.
internal enum Tool { None, Level, Raise, Path, Pave, Restore }

// Where a click's target height comes from.
internal enum HeightMode { Feet, Aim, Area, PaintOnly }

internal enum BrushShape { Rectangle, Circle, Survey }

// Cycled Off -> Drops -> NoDrops.
internal enum ClearMode { Off, Drops, NoDrops }

// Cycled Surface -> Grid -> Terrain -> Off.
internal enum PreviewMode { Off, Surface, Grid, Terrain }

// In the order of Trim.Specs; a laid piece stores its number plus one, and Off (0) lays none.
internal enum TrimMaterial { Off, WoodBeam, LogBeam, StoneFence, StoneWall, BlackMarble, AshwoodBeam, Grausten, TimberBeam }

internal enum PavingMaterial { Default, Stone, BlackMarble, Grausten }

// The kind of ground Shape.Classify measured under the area.
internal enum Grade { Flat, Hill, Across }
