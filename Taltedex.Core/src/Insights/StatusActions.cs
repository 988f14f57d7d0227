/*
 * A log filter and a line level; these default to All and None.
 */
namespace Taltedex.Core.Insights;

public enum LogLevelFilter { All, Errors, Warnings }
public enum LogLineLevel { None, Error, Warning }
