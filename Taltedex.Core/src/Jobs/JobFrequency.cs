/*
 * Seven schedule frequencies; an unset frequency reads as Daily.
 */
using System.Text.Json.Nodes;

namespace Taltedex.Core.Jobs;

public enum JobFrequency { Daily, Weekdays, Weekly, Monthly, Hourly, Every15, Custom }
