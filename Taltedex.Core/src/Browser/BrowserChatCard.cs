namespace Taltedex.Core.Browser;

/// <summary>What the chat card shows about browser activity, compared by value so a duplicate needs no repaint.</summary>
public sealed record BrowserChatChip(string Words, bool Asking);

/// <summary>One window's chat-card reader: listens to browser activity only while the card is visible.</summary>
public sealed class BrowserChatCardModel : IDisposable
{
    private readonly BrowserService _service;
    private readonly Func<BrowserScope> _scope;
    private readonly Func<bool> _isTurnRunning;
    private BrowserSubscription? _subscription;
    private BrowserRow? _showing;

    public BrowserChatChip? Chip { get; private set; }
    public event Action<BrowserChatChip?>? Changed;

    /// <param name="scope">The window's own scope, read at update time.</param>
    /// <param name="isTurnRunning">Whether a run is still in flight for the window's turn.</param>
    public BrowserChatCardModel(BrowserService service, Func<BrowserScope> scope, Func<bool> isTurnRunning)
    {
        _service = service;
        _scope = scope;
        _isTurnRunning = isTurnRunning;
    }

    /// <summary>Subscribes to browser activity while the card is on screen, unsubscribes otherwise.</summary>
    public void SetVisible(bool on)
    {
        if (on)
        {
            // A repeated show does not subscribe twice.
            if (_subscription is not null) return;
            _subscription = _service.Activity.Subscribe(Update);
            // Shows the current state now instead of waiting for the next activity event.
            Update();
        }
        else if (_subscription is not null)
        {
            _subscription.Cancel();
            // Cleared so a later show subscribes again.
            _subscription = null;
        }
    }

    /// <summary>Re-read the activity and raise <see cref="Changed"/> when the chip differs.</summary>
    public void Update()
    {
        // Calls arriving while hidden or after Dispose are ignored, and Chip keeps its last value.
        if (_subscription is null) return;
        var scope = _scope();
        var row = BrowserCard.Row(scope.DrivenRow(_service.Activity.Rows), _showing, _isTurnRunning());
        // Row identity is compared by Id only, so a changed row with the same Id does not count as
        // a new card.
        var rowChanged = row?.Id != _showing?.Id;
        _showing = row;
        // the card names the scope; an untitled one falls back to "This bot"
        var chip = row is null ? null : new BrowserChatChip(
            BrowserCard.Words(row, string.IsNullOrEmpty(scope.Title) ? "This bot" : scope.Title),
            row.Ask != null && row.Control == BrowserControl.Bot);
        // Record equality means the same words and asking state raise nothing.
        if (chip != Chip)
        {
            // Noted only when the row itself changes, not when only its words do.
            if (rowChanged) _service.Note?.Invoke(row is null ? "chat card gone" : "chat card shown");
            Chip = chip;
            Changed?.Invoke(chip);
        }
    }

    /// <summary>The scope a card action should apply to right now — the window's own.</summary>
    public BrowserScope CurrentScope() => _scope();

    /// <summary>Window closing: no more callbacks.</summary>
    public void Dispose()
    {
        // Chip is not reset, and a later Update does nothing.
        _subscription?.Cancel();
        _subscription = null;
    }
}
