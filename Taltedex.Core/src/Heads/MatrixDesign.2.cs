namespace Taltedex.Core.Heads;

/// <summary>
/// The design vocabulary of a matrix head: its silhouettes, eyes and mouths.
/// Older heads were stored as the shapes vocabulary
/// (<see cref="MatrixSilhouettes.ShapesForm"/>).
/// </summary>
public enum MatrixSilhouette { Shield, Square, Wide, Arch, Round, Tall, Pebble, Cloud, Heart, Drop, Leaf, Hex, Octagon }
/// <summary>
/// Slits must stay first: MatrixDesign.Of leaves Eyes at its default, which is the zero member.
/// </summary>
public enum MatrixEyes { Slits, Dots, Disc, Ring, Happy, Crossed, Heart, Zero }
/// <summary>
/// None must stay first for the same reason: Of relies on the default mouth being none.
/// </summary>
public enum MatrixMouth { None, Smile, Grin, Line, Open, Smirk }

public enum MatrixDotKind { Body, Shadow, Highlight, Heat }
