using System.Text.RegularExpressions;
using Taltedex.Core.Model;

namespace Taltedex.Core.Transcripts;

/// A reference on a line of its own to a page the
/// agent saved, shown by name until it is our
/// turn to draw it.
public sealed record PageSegment(
  string Path,
  string Name) : ReplySegment;

/// What the path is in a way that explains itself.
public sealed record PageCardFace(
  string Name,
  string Hint,
  string AccessibleName);

/// One action on the card's chevron menu.
public sealed record PageCardMenuItem(
  string Id,
  string Title);

/// Reckons with a page card as a place the mind
/// touches, which answers for every surface alike.
public static partial class PageCards
{
  /// The seam of a page card.
  public const string
    AutomationId =
    "chat.page-card";

  /// What a card is for.
  public const string
    AccessibleHint =
    "Opens the page";

  /// How tall a page's picture is before it has
  /// been drawn.
  public const double
    PictureHeight =
    260.0;

  /// How wide a card may be, whatever its room.
  public const double
    Widest =
    480.0;

  /// Horizontal room around the words.
  public const double
    PadH =
    12.0;

  /// Vertical room about one line of words.
  public const double
    PadV =
    9.0;

  /// How tall a card is with the page drawn in
  /// its picture.
  public static double Height(
    double bodyLine,
    double timeLine) =>
    PictureHeight +
      FoldedHeight(
        bodyLine,
        timeLine);

  /// How tall a card is with no picture.
  public static double FoldedHeight(
    double bodyLine,
    double timeLine) =>
    PadV +
      bodyLine +
      2.0 +
      timeLine +
      PadV;

  /// How wide a card is allowed to be.
  public static double Width(
    double maxText) =>
    Math.Min(
      maxText,
      Widest);

  /// Whether a path is a page we draw: HTML.
  /// Everything else is a file an agent may put
  /// into a reply and that is still that file.
  public static bool Opens(
    string name) =>
    Path.GetExtension(
        name.TrimEnd('/', '\\'))
      .Equals(
        ".html",
        StringComparison
          .OrdinalIgnoreCase) ||
    Path.GetExtension(
        name.TrimEnd('/', '\\'))
      .Equals(
        ".htm",
        StringComparison
          .OrdinalIgnoreCase);

  /// Whether an opening re-reads every page that
  /// is about to show.
  public static bool ReadsFresh(
    string name,
    bool opening) =>
    opening && Opens(name);

  /// The name a page goes by as it stands.
  public static string FileName(
    string path)
  {
    // Trailing separators are dropped and both kinds are split on, so "a/b\\c.html/" gives
    // "c.html".
    var trimmed =
      path.TrimEnd('/', '\\');
    var cut =
      trimmed.LastIndexOfAny([
        '/',
        '\\'
      ]);
    return cut < 0
      ? trimmed
      : trimmed[(cut + 1)..];
  }

  /// The path of a page to draw that a line of a
  /// message stands for on its own: a saved page
  /// reference or the MEDIA mark.
  public static string? CardPath(
    string line)
  {
    // A blank or whitespace-only line never yields a card.
    var bare =
      line.Trim();
    if (bare.Length ==
        0) return null;
    string? candidate =
      null;

    // A saved page reference is tried before the MEDIA mark.
    if (
      Taltedex
        .Core
        .Artifacts
        .ArtifactCollector
        .PreviewPath(
          bare) is {} p
    )
      candidate =
        p;
    else {
      // The whole line must be "MEDIA:" followed by one quoted value or one run without spaces.
      // The match is case-sensitive.
      var media = MediaLine().Match(
        bare);
      if (
        media is
          {
            Success: true
          }
      )
        candidate =
          Unquote(
            media.Groups[1]
              .Value);
    }

    // Only .html and .htm paths become cards. An empty value gives null.
    return candidate is
        { Length: > 0 } c &&
      Opens(c)
      ? c
      : null;
  }

  /// <summary>
  /// Strips one matching pair of ", ' or `, so "`a b.html`" becomes "a b.html". A lone quote
  /// character is kept.
  /// </summary>
  private static string Unquote(
    string v
  ) =>
    v.Length >=
        2 &&
      v[0] ==
        v[^1] &&
      v[0] is '"' or '\'' or
        '`'
      ? v[1..^1].Trim()
      : v.Trim();

  /// Every page path a block of text puts forward,
  /// each once, in order.
  public static List<string> Paths(
    string text
  )
  {
    var paths = new List<string>();
    // This cheap check skips text that names no .htm or .html anywhere.
    if (
      !text.Contains(
        ".htm",
        StringComparison
          .OrdinalIgnoreCase)
    )
      return paths;
    foreach (
      var raw
        in
        text.Replace(
            "\r\n",
            "\n")
          .Split('\n')
    ) {
      var line =
        raw.Trim(
          ' ',
          '\t');
      if (
        !line.Contains(
          ".htm",
          StringComparison
            .OrdinalIgnoreCase)
      )
        continue;
      string?
        candidate =
          null;
      // Order matters: a saved reference comes first, then a MEDIA: prefix, then a bare absolute
      // or home path. MEDIA: here accepts spaces, unlike CardPath.
      if (
        Taltedex
          .Core
          .Artifacts
          .ArtifactCollector
          .PreviewPath(
            line) is {} shared
      )
        candidate =
          shared;
      else if (
        line.StartsWith(
          "MEDIA:",
          StringComparison
            .Ordinal)
      )
        candidate =
          line[6..]
            .Trim(
              ' ',
              '`',
              '"',
              '\'');
      else if (
        line.StartsWith(
          '/') ||
        line.StartsWith(
          "~/") ||
        line.StartsWith(
          "`/") ||
        line.StartsWith(
          "`~/")
      ) {
        var path =
          line.Trim(
            '`');
        // A path containing a space is kept only if it ends in lowercase .html or .htm. So
        // "/tmp/My Page.HTML" is dropped, while "/tmp/x.HTML" passes on to Opens.
        if (
          !path.Contains(' ') ||
          path.EndsWith(
            ".html",
            StringComparison
              .Ordinal) ||
          path.EndsWith(
            ".htm",
            StringComparison
              .Ordinal)
        )
          candidate =
            path;
      }

      // Duplicates are matched by exact string, and the first position is kept.
      if (
        candidate is not
          {
            Length:
              > 0
          } dest ||
        !Opens(dest) ||
        paths.Contains(
          dest)
      )
        continue;
      paths.Add(dest);
    }

    return paths;
  }

  /// The message whose words last put each page
  /// forward, so a card can say what the page has
  /// become.
  public static Dictionary<string, string>
  Latest(
    IEnumerable<ChatMessage>
      messages
  )
  {
    var map =
      new Dictionary<
        string,
        string>();
    // Later messages overwrite earlier ones, so each path maps to the last assistant message
    // naming it. Text from other roles is read as empty.
    foreach (
      var m
        in messages
    )
    foreach (
      var p
        in Paths(
          m.Role ==
              Role.Assistant
            ? m.Text
            : "")
    )
      map[p] =
        m.Id;
    return map;
  }

  /// Which pages a message puts forward that
  /// something later has become.
  public static HashSet<string>
  UpdatedBelow(
    string text,
    string id,
    IReadOnlyDictionary<
      string,
      string
    >
      latest
  )
  {
    // With no latest map, nothing counts as updated.
    if (
      latest.Count ==
      0
    )
      return [];
    var set =
      new HashSet<
        string
      >();
    // A page counts as updated when a different message named it last.
    foreach (
      var p
        in Paths(
          text
        )
        .Where(p =>
          latest.TryGetValue(
            p,
            out var last) &&
          last !=
            id)
    )
      set.Add(p);
    return set;
  }

  /// The lines a card shows and what its presence
  /// says about them.
  public static PageCardFace Face(
    string file,
    string title,
    bool folded,
    bool building,
    bool pictured)
  {
    // A title that equals the file name, ignoring case, counts as no title.
    var named =
      !string.IsNullOrEmpty(
        title) &&
      !string.Equals(
        title,
        file,
        StringComparison
          .OrdinalIgnoreCase);
    // Folded outranks building. Building shows only while there is no picture.
    var hint =
      folded
        ? "Updated below"
        : building &&
            !pictured
          ? "Building page…"
          : "Interactive page";
    // Gives, for example, "Interactive page · report.html". The file is added only when there is a
    // title and the card is not folded.
    var card =
      named &&
        !folded
        ? $"{hint}" +
          $" · {file}"
        : hint;

    // For example: "Page, Report, report.html, updated below".
    var accessible =
      $"Page, " +
      $"{(named ? title + ", " + file : file)}" +
      $"{(folded ? ", updated below" : "")}";
    return new(
      named
        ? title
        : file,
      card,
      accessible);
  }

  /// The actions a card's chevron offers.
  public static IReadOnlyList<PageCardMenuItem>
  Menu(
    bool canPin,
    bool pinned
  ) =>
    [
      new PageCardMenuItem(
        "page.open",
        "Open"),
      ..(canPin
        ? new[] {
          new PageCardMenuItem(
            "page.pin",
            pinned
              ? "Unpin"
              : "Pin as Tile")
        }
        : []),
      new PageCardMenuItem(
        "page.share",
        "Share…"),
      new PageCardMenuItem(
        "page.save",
        "Save As…"),
      new PageCardMenuItem(
        "page.copy-path",
        "Copy Path")
    ];

  /// Splits a reply into its words and the page
  /// cards that stand alone on their lines outside
  /// code fences.
  public static IReadOnlyList<ReplySegment>
  Split(
    string markdown
  )
  {
    if (
      !markdown.Contains(
        ".htm",
        StringComparison
          .OrdinalIgnoreCase)
    )
      return
      [
        new WordsSegment(
          markdown)
      ];

    var lines =
      markdown.Replace(
          "\r\n",
          "\n")
        .Split('\n');
    var cards =
      new Dictionary<
        int,
        PageSegment>();
    // Holds the opening marker. A trimmed line starting with that same marker closes the fence,
    // and a longer run closes it too.
    string? fence =
      null;
    for (
      var n = 0;
      n <
        lines.Length;
      ++n
    ) {
      var turned =
        lines[n]
          .TrimStart();
      // Lines inside a fence, the closing line included, never become cards.
      if (
        fence is
          not null
      ) {
        if (
          turned.StartsWith(
            fence,
            StringComparison
              .Ordinal)
        )
          fence =
            null;
        continue;
      }

      if (
        FenceOpen()
          .Match(turned) is
          { Success: true }
            opened
      ) {
        fence =
          opened.Groups[
              1
            ].Value;
        continue;
      }

      // In Markdown, more than 3 columns of indent is a code block, so such a line is skipped.
      if (
        Indent(
          lines[n]) >
        3
      )
        continue;
      if (
        CardPath(
          lines[n]
        ) is
          {} path
      )
        cards[n] =
          new(
            path,
            FileName(
              path));
    }

    if (
      cards.Count ==
      0
    )
      return
      [
        new WordsSegment(
          markdown)
      ];

    var out_ =
      new List<
        ReplySegment
      >();
    var run =
      new List<
        string
      >();
    // Runs that are only whitespace are dropped and outer newlines are trimmed. This keeps blank
    // lines around a card from becoming segments.
    void
    Flush()
    {
      var words =
        string.Join(
          "\n",
          run);
      run.Clear();
      if (
        words.Trim()
          .Length >
        0
      )
        out_.Add(
          new WordsSegment(
            words.Trim(
              '\n')));
    }

    for (
      var n = 0;
      n <
        lines.Length;
      ++n
    )
      if (
        cards.TryGetValue(
          n,
          out var card
        )
      ) {
        Flush();
        out_.Add(card);
      } else
        run.Add(lines[n]);
    Flush();
    return out_;
  }

  private static int Indent(
    string line
  )
  {
    var columns = 0;
    foreach (
      var ch
        in
        line)
      switch (ch) {
        case ' ':
          ++columns;
          break;
        case '\t':
          // A tab moves to the next multiple of 4, so two spaces then a tab gives 4.
          columns +=
            4 -
              columns % 4;
          break;
        default:
          return columns;
      }

    return columns;
  }

  [GeneratedRegex(
    @"^MEDIA:\s*(\""[^\""\n]+\""|`[^`\n]+`|'[^'\n]+'|\S+)$"
  )]
  private static partial Regex
  MediaLine();

  [GeneratedRegex(
    "^(`{3,}|~{3,})"
  )]
  private static partial Regex
  FenceOpen();
}
