/*
 * Zoom steps, pointer buttons, pointer devices and haptic kinds; unset values read as ZoomIn,
 * Primary, Touch and Selection.
 */
using System.Text.Json.Nodes;

namespace Taltedex.Core.Screen;

public enum ScreenZoomStep { ZoomIn, ZoomOut, Fit }

public enum ScreenPointerButton { Primary, Secondary, Middle, None }

public enum ScreenPointerDevice { Touch, Pen, Mouse }

public enum ScreenHaptic { Selection, Light, Success, Warning }
