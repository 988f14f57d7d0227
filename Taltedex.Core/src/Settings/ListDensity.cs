/*
 * List density, with Standard as the zero default.
 */
namespace Taltedex.Core.Settings;

public enum ListDensity { Standard, Compact }
