namespace Taltedex.Core.Composer;

/// <summary>The composer's surface for a model, effort or Fast change (the app's composer controller).</summary>
public interface IModelSwitchUi
{
    /// <summary>Asks whether to go ahead; true when the user agreed.</summary>
    Task<bool> ConfirmModelChange(string message);
    /// <summary>Says why the change failed.</summary>
    void ModelChangeFailed(string reason);
    /// <summary>Shows a notice; a duration hides it after that long, none holds it until the next call.
    /// <paramref name="persistent"/> marks a notice that stays while work runs.</summary>
    void SwitchNotice(string text, TimeSpan? duration = null, bool persistent = false);
    void HideSwitchNotice();
}
