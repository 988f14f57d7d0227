/*
 * Four immutable value records hold doubles for browser geometry, each with a static Zero; record
 * struct equality compares every field by value, so two points with equal X and Y are equal.
 */
namespace Taltedex.Core.Browser;

/// <summary>
/// Dependency-free browser points, sizes, rectangles and vectors.
/// </summary>
public readonly record struct BrowserPoint(double X, double Y) {
  /// <summary>
  /// Zero equals default(BrowserPoint), since both have every field at 0.
  /// </summary>
  public static readonly BrowserPoint Zero = new(0, 0);
}

public readonly record struct BrowserSize(double Width, double Height) {
  public static readonly BrowserSize Zero = new(0, 0);
}

public readonly record struct BrowserRect(double X, double Y, double Width, double Height) {
  public static readonly BrowserRect Zero = new(0, 0, 0, 0);
}

public readonly record struct BrowserVector(double Dx, double Dy) {
  public static readonly BrowserVector Zero = new(0, 0);
}
