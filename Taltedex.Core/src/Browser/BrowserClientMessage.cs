using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json;


namespace Taltedex.Core.Browser;


// A message the client (desktop) sends to the companion server:
// hello | view | ack | pong | take | give | follow | tab | input.
// Serialized with sorted keys (ordinal) in compact form.
public abstract record BrowserClientMessage
{
	/// <summary>
	/// A private constructor means only the nested records can derive, which keeps the switch below
	/// closed.
	/// </summary>
	private BrowserClientMessage() { }

	// hello
	public sealed record Hello(string Viewer) : BrowserClientMessage;

	// view
	public sealed record View(int Width, int Height, double Scale) : BrowserClientMessage;

	// ack
	public sealed record Ack(int Seq) : BrowserClientMessage;

	// pong
	public sealed record Pong : BrowserClientMessage
	{
		public static readonly Pong Instance = new();
	}

	// take
	public sealed record Take : BrowserClientMessage
	{
		public static readonly Take Instance = new();
	}

	// give
	public sealed record Give : BrowserClientMessage
	{
		public static readonly Give Instance = new();
	}

	// follow
	public sealed record Follow : BrowserClientMessage
	{
		public static readonly Follow Instance = new();
	}

	// tab
	public sealed record Tab(string Id) : BrowserClientMessage;

	// input
	public sealed record Input(BrowserInput Data) : BrowserClientMessage;

	// Serialize to canonical JSON (sorted keys, compact).
	// epoch: when provided, an input message is tagged with the
	// viewer's takeover-epoch so the companion can drop
	// signals that belong to a stale controller. Other messages never carry it.
	public string ToJson(int? epoch = null) {
		// Ordinal sorting fixes the key order, so a View gives height, scale, type, width.
		var fields = this switch {
			Hello h => new SortedDictionary<string, object?>(StringComparer.Ordinal) { ["type"] = "hello", ["viewer"] = h.Viewer },
			View v => new SortedDictionary<string, object?>(StringComparer.Ordinal) { ["type"] = "view", ["width"] = v.Width, ["height"] = v.Height, ["scale"] = v.Scale },
			Ack a => new SortedDictionary<string, object?>(StringComparer.Ordinal) { ["type"] = "ack", ["seq"] = a.Seq },
			Pong => new SortedDictionary<string, object?>(StringComparer.Ordinal) { ["type"] = "pong" },
			Take => new SortedDictionary<string, object?>(StringComparer.Ordinal) { ["type"] = "take" },
			Give => new SortedDictionary<string, object?>(StringComparer.Ordinal) { ["type"] = "give" },
			Follow => new SortedDictionary<string, object?>(StringComparer.Ordinal) { ["type"] = "follow" },
			Tab t => new SortedDictionary<string, object?>(StringComparer.Ordinal) { ["type"] = "tab", ["id"] = t.Id },
			Input i => WithEpoch(i.Data.WireFields(), epoch),
			_ => new SortedDictionary<string, object?>(StringComparer.Ordinal),
		};
		using var ms = new MemoryStream();
		// The inner block disposes the writer, which flushes its buffered output, before
		// ms.ToArray() reads the stream.
		using (var w = new Utf8JsonWriter(ms))
		{
			w.WriteStartObject();
			foreach (var (key, value) in fields)
			{
				// Only string, int, double and bool values are written. A null value, or any other
				// type, writes nothing and drops its key, so a Hello with a null Viewer gives
				// {"type":"hello"}.
				switch (value)
				{
					case string s: w.WriteString(key, s); break;
					case int n: w.WriteNumber(key, n); break;
					// Utf8JsonWriter throws on NaN or infinity, so a non-finite Scale fails
					// serialization.
					case double d: w.WriteNumber(key, d); break;
					case bool b: w.WriteBoolean(key, b); break;
				}
			}
			w.WriteEndObject();
		}
		return Encoding.UTF8.GetString(ms.ToArray());
	}

	public byte[] ToUtf8(int? epoch = null) => Encoding.UTF8.GetBytes(ToJson(epoch));

	internal static SortedDictionary<string, object?> WithEpoch(SortedDictionary<string, object?> f, int? e) {
		// Adds the key to the dictionary WireFields returned.
		if (e is {} v) f["epoch"] = v;
		return f;
	}
}
