using Taltedex.Core.Jobs;

namespace Taltedex.Core.Insights;

/// <summary>
/// A pinned tile's version history, by the pin the dialog was opened for.
/// </summary>
public sealed class TileVersionsModel
{
    /// <summary>The popover's title.</summary>
    public const string Title = "Versions";

    /// <summary>The reader's problem screen.</summary>
    public const string ProblemTitle = "Couldn’t Read This Tile’s Versions";

    /// <summary>Its action.</summary>
    public const string TryAgain = "Try Again";

    /// <summary>Said while the versions are read.</summary>
    public const string ReadingWords = "Reading versions…";

    /// <summary>Said under the list when the gateway won't take a new version.</summary>
    public const string ReadOnlyWords = " This gateway is read-only, so versions can’t be rolled back from here.";

    /// <summary>
    /// The pin is fixed for the model's whole life; every read, roll-back and version pin uses its
    /// GatewayPath.
    /// </summary>
    private readonly TilePin _pin;
    /// <summary>
    /// Exactly one of these two is ever set. The public constructor fills only _reader and the
    /// private one fills only _store, and either may still be null.
    /// </summary>
    private readonly Func<string, TileVersionReader>? _reader;
    private readonly Func<string, TileVersionStore>? _store;
    /// <summary>
    /// Counts LoadAsync calls. Only the call holding the latest count may publish its result.
    /// </summary>
    private int _generation;

    /// <summary>The name the popover was opened with.</summary>
    public string Name { get; }

    /// <summary>True when the gateway takes a new version, so a roll-back may be made.</summary>
    public bool Writable => _store != null;

    /// <summary>The version a roll-back is being made to right now, if one is.</summary>
    public int? RollingBack { get; private set; }

    /// <summary>Why the last roll-back didn't happen, if it didn't.</summary>
    public string? RollBackError { get; private set; }

    /// <summary>Raised when <see cref="Now"/> or a roll-back changes.</summary>
    public event Action? Changed;

    /// <summary>The current state.</summary>
    public State Now { get; private set; } = new State.Reading();

    /// <summary>By an explicit reader, which stays read-only.</summary>
    public TileVersionsModel(TilePin pin, string name, Func<string, TileVersionReader>? reader)
    {
        // Leaves _store null, so Writable is false and RollBackAsync always returns null for this
        // model.
        _pin = pin;
        Name = name;
        _reader = reader;
    }

    /// <summary>
    /// Private, so a store can only come in through WritableFor. It leaves _reader null, and the
    /// store is then used for listing as well.
    /// </summary>
    private TileVersionsModel(TilePin pin, string name, Func<string, TileVersionStore>? store)
    {
        _pin = pin;
        Name = name;
        _store = store;
    }

    /// <summary>The popover for a pin, when the gateway is writable too, so roll-back works.</summary>
    public static TileVersionsModel WritableFor(TilePin pin, string name,
        Func<string, TileVersionStore>? store)
        => new(pin, name, store);

    /// <summary>What the menu offers for a pin, on a build that reads versions at all.</summary>
    public static TileVersionsOffer Offer(TilePin pin, bool readOnlyGateway)
        => readOnlyGateway && pin.IsPage
            ? pin.GatewayPath == null ? TileVersionsOffer.Disabled : TileVersionsOffer.Enabled
            : TileVersionsOffer.Hidden;

    /// <param name="supportsWritable">True on a given build where the writable version store was compiled in.</param>
    public static TileVersionsOffer Offer(TilePin pin, bool readOnlyGateway, bool supportsWritable)
        => supportsWritable
            ? pin.IsPage
                ? pin.GatewayPath == null ? TileVersionsOffer.Disabled : TileVersionsOffer.Enabled
                : TileVersionsOffer.Hidden
            : Offer(pin, readOnlyGateway);

    /// <summary>The line under the menu item, naming the version in view, or none.</summary>
    public static string? MenuSubtitle(TilePin pin)
        => pin.Version is { } number ? $"Version {number}" : null;

    /// <summary>True when going to this version means rolling back, which is asked first.</summary>
    public static bool AsksFirst(TileVersion version, TileVersionList list)
        => version.Number < list.Current;

    /// <summary>What the act of putting this version on the tile is called.</summary>
    public static string Verb(TileVersion version, TileVersionList list)
        => AsksFirst(version, list) ? TileWords.RollBack : TileWords.Restore;

    /// <summary>The roll-back question's message, naming the bot when a job keeps the tile updated.</summary>
    public static string RollBackWords(int number, string botName, bool hasJob)
        => !hasJob || string.IsNullOrWhiteSpace(botName)
            ? $"This puts Version {number} back on the tile. Newer versions stay here so you can "
                + "restore them later."
            : $"This puts Version {number} back on the tile and asks {botName} to keep its updates "
                + "on this version. Newer versions stay here so you can restore them later.";

    /// <summary>Reads the list afresh, so an older read finishing late can't replace a newer one.</summary>
    public async Task LoadAsync(CancellationToken ct = default)
    {
        // Taken before any await. A call started later raises the count, and an earlier call that
        // finishes after it finds a mismatch and drops its result.
        int generation = ++_generation;
        RollBackError = null;
        Set(new State.Reading());
        State next;
        // A missing path, a pin that isn't a page, or no source at all gives a Problem without
        // calling the gateway.
        if (_pin.GatewayPath is not { } path || !_pin.IsPage || (_reader == null && _store == null))
            next = new State.Problem("This tile’s page couldn’t be read, or is too large to keep versions of.");
        else
        {
            try
            {
                // With a store, listing goes through NoteAsync; the reader is used only when there
                // is no store.
                TileVersionList list = _store != null
                    ? await _store(path).NoteAsync(TileVersionKind.Outside, null, ct)
                    : await _reader!(path).ListAsync(ct);
                next = new State.Listed(list);
            }
            catch (Exception e) when (e is not OperationCanceledException || !ct.IsCancellationRequested)
            {
                // Reached for any failure, including a cancellation not caused by ct. A
                // cancellation of ct itself propagates instead and leaves Now as Reading.
                next = new State.Problem(TileVersionError.Words(e));
            }
        }

        // A stale read also raises no Changed event.
        if (generation == _generation)
            Set(next);
    }

    /// <summary>Puts a version back on the tile, and lists the versions again.</summary>
    public async Task<TileVersionList?> RollBackAsync(int number, CancellationToken ct = default)
    {
        // Returns null, with RollBackError untouched, when the model isn't writable, there is no
        // path, or a roll-back is already running. Only one runs at a time.
        if (_store is not { } store || _pin.GatewayPath is not { } path || RollingBack != null)
            return null;
        // Set and announced before the await, so the view can mark that row as busy.
        RollingBack = number;
        RollBackError = null;
        Changed?.Invoke();
        try
        {
            TileVersionList list = await store(path).RollBackAsync(number, ct);
            // Cleared before Set, so the Changed event that Set raises already shows the roll-back
            // as finished.
            RollingBack = null;
            Set(new State.Listed(list));
            return list;
        }
        catch (Exception e) when (e is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            // A failed roll-back keeps the previous list in Now and reports only through
            // RollBackError.
            RollingBack = null;
            RollBackError = TileVersionError.Words(e);
            Changed?.Invoke();
            return null;
        }
        catch (OperationCanceledException)
        {
            RollingBack = null;
            Changed?.Invoke();
            throw;
        }
    }

    private void Set(State state)
    {
        Now = state;
        Changed?.Invoke();
    }

    /// <summary>The rows in view, newest first, and which one is on the tile.</summary>
    public static IReadOnlyList<Row> Rows(TileVersionList list, DateTimeOffset? now = null,
        TimeZoneInfo? zone = null)
        => list.NewestFirst
            .Select(v =>
            {
                // The current row is found by number, so a list whose Current matches no version
                // marks no row.
                bool current = v.Number == list.Current;
                // At is in seconds and may be fractional: 1700000000.25 becomes 1700000000250 ms.
                // The label reads like "Draft, current. words", and version 3's id is
                // tile.version.3.
                return new Row(v.Number, v.Title, current, v.Words,
                    JobWords.RelativeDateTime(
                        DateTimeOffset.FromUnixTimeMilliseconds((long)Math.Round(v.At * 1000)), now, zone),
                    v.Title + (current ? ", current" : "") + ". " + v.Words,
                    $"tile.version.{v.Number}");
            })
            .ToList();

    /// <summary>Said under the list.</summary>
    public static string Footer(TileVersionList list)
        => Footer(list, false);

    /// <param name="writable">Appends the read-only-gateway note when false.</param>
    public static string Footer(TileVersionList list, bool writable)
    {
        // Only a list of exactly one version gets the only-version wording; an empty list gets the
        // other one.
        string words = list.Versions.Count == 1
            ? "This is the only version so far. Each change makes a new one, and the ones "
                + "before stay here."
            : "Click a version to see it full size. Rolling back puts that version on the "
                + "tile; the others stay here.";
        // ReadOnlyWords starts with a space, so it joins the sentence before it.
        return writable ? words : words + ReadOnlyWords;
    }

    /// <summary>A version as a file pin, or <c>null</c> when the tile has no gateway path.</summary>
    public TilePin? VersionPin(TileVersion version)
        => _pin.GatewayPath is not { } path
            ? null
            : TilePin.Make(TileKind.File, TileVersionFiles.PathOf(version, path), version.File,
                _pin.Profile, _pin.SessionId, _pin.SessionTitle, _pin.PinnedAt);

    /// <summary>One row, already worded.</summary>
    public sealed record Row(int Number, string Title, bool Current, string Words, string When,
        string AccessibilityLabel, string AutomationId);

    /// <summary>The reader's answer.</summary>
    public abstract record State
    {
        /// <summary>Being read.</summary>
        public sealed record Reading : State;

        /// <summary>What the page has been.</summary>
        public sealed record Listed(TileVersionList List) : State;

        /// <summary>A line to show.</summary>
        public sealed record Problem(string Words) : State;
    }
}
