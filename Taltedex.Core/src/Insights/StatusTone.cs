/*
 * A five-value tone enum; zero is Good, so an unset tone reads as Good.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Taltedex.Core.Rpc;

namespace Taltedex.Core.Insights;

public enum StatusTone { Good, Warning, Bad, Offline, Quiet }
