namespace Taltedex.Core.Groups;

/// <summary>The Bots page's kind filter; <see cref="GroupFilters"/> titles it.</summary>
public enum BotKindFilter
{
    Any,
    Bots,
    Groups
}

/// <summary>The Bots page's activity filter; <see cref="GroupFilters"/> titles and applies it.</summary>
public enum BotActivityFilter
{
    Any,
    Active,
    Recent,
    Older
}
