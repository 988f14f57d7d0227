using System.Text.Json.Nodes;

namespace Taltedex.Core.Composer;

/// <summary>One price-list row.</summary>
public sealed record PriceRow(string Id, string Model, string Name, string Detail, bool Priced, bool Current);

/// <summary>A group of price rows with a title and a footer.</summary>
public sealed record PriceSection(string Id, string Title, IReadOnlyList<PriceRow> Rows, string Footer);
