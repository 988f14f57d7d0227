/*
 * Row lead markers; the zero default is None.
 */
using System.Text.Json.Nodes;

namespace Taltedex.Core.Jobs;

public enum RowLead { None, Running, Failed, Overdue, Paused }
