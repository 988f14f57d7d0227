/*
 * Two enums: an item kind, and a three-way filter defaulting to All.
 */
using System;
using System.Text.Json.Nodes;

namespace Taltedex.Core.Insights;

public enum StarMapKind { Skill, Memory }
public enum StarMapFilter { All, Used, Learned }
