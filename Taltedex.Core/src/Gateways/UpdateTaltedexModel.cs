namespace Taltedex.Core.Gateways;

/// <summary>
/// The model behind the dialog that tells the user another
/// gateway is running a version of Taltedex that cannot answer
/// IxdaZo's calls.
/// </summary>
/// <remarks>
/// Asking again checks the gateway as it is now, and if it is
/// still outdated the dialog stays and says so. While a check is
/// running, asking again does nothing.
/// </remarks>
public sealed class UpdateTaltedexModel
{
    private readonly Func<CancellationToken, Task<GatewayCompatibility>> _check;
    private readonly Action _onEnter;
    /// <summary>
    /// Set once the dialog has entered. After that every action returns at once, so _onEnter runs
    /// at most once.
    /// </summary>
    private bool _left;

    public UpdateTaltedexModel(
        string name,
        OutdatedGateway info,
        Func<CancellationToken, Task<GatewayCompatibility>> check,
        Action onEnter)
    {
        _check = check;
        _onEnter = onEnter;
        Name = name;
        Info = info;
        Cap = GatewayCompatibility.CheckTime;
    }

    public string Name { get; }

    /// <summary>What the outdated gateway reported the last time it was asked.</summary>
    public OutdatedGateway Info { get; private set; }

    public Phase State { get; private set; }

    /// <summary>The longest the dialog waits for an answer. <see cref="GatewayCompatibility.CheckTime"/> in normal use.</summary>
    public TimeSpan Cap { get; set; }

    public event Action? Changed;

    public string Recovery => OutdatedCopy.Recovery(Info.CanUpdate);
    public string Release => OutdatedCopy.Release(Info);

    public string Status => State switch
    {
        Phase.Checking => "Checking…",
        Phase.StillOutdated => "Still the older version. An update can take a few minutes.",
        _ => "",
    };

    public bool Busy => State == Phase.Checking;

    /// <summary>
    /// Asks the gateway again, waiting no longer than <see cref="Cap"/>.
    /// When it has caught up the dialog enters; when it has not, the
    /// question stays and says so.
    /// </summary>
    public async Task CheckAgainAsync()
    {
        // A second check never starts while one is running, and nothing runs once the dialog has
        // entered.
        if (Busy || _left)
        {
            return;
        }

        State = Phase.Checking;
        Changed?.Invoke();

        var answer = await GatewayCompatibility.CappedAsync(_check, Cap);
        if (_left) // Left while the run was going.
        {
            return;
        }

        // Only an answer that still carries an Outdated report keeps the dialog open. Any other
        // answer enters.
        if (answer.Outdated is { } stillOutdated)
        {
            Info = stillOutdated;
            State = Phase.StillOutdated;
            Changed?.Invoke();
        }
        else
        {
            // _left is set before _onEnter, so a call back into this model from _onEnter is
            // ignored.
            _left = true;
            _onEnter();
        }
    }

    /// <summary>Connects anyway, leaving the gateway as it is.</summary>
    public void ContinueAnyway()
    {
        if (Busy || _left)
        {
            return;
        }

        _left = true;
        _onEnter();
    }

    /// <summary>Where the dialog is. <see cref="Checking"/> only while a check is running.</summary>
    public enum Phase
    {
        Idle,
        Checking,
        StillOutdated,
    }
}
