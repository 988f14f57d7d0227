/*
 * Seams a transcript uses for link fetches, string preferences and measuring math, so a host can
 * supply each.
 */
namespace Taltedex.Core.Transcripts;

public interface ILinkFetching
{
	Task<LinkFetchResult> PageAsync(Uri url);
	Task<LinkFetchResult> ImageAsync(Uri url);
}

public interface IPreferences
{
	string Get(string key);
	void Set(string key, string value);
}

// A null result lets a measurer report that it has no size for the given LaTeX.
public delegate (double, double, double)? MathMeasure(string latex, double size, bool block);
