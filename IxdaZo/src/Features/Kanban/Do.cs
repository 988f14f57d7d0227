using System;
using System.Windows.Input;

namespace IxdaZo.Features.Kanban;

/// <summary>
/// Simple ICommand that runs a lambda.
/// </summary>
internal sealed class Do(Action run) : ICommand
{
    /// <summary>
    /// Never raised, since CanExecute never changes.
    /// </summary>
    public event EventHandler CanExecuteChanged;

    public bool CanExecute(object parameter) => true;
    /// <summary>
    /// The command parameter is ignored.
    /// </summary>
    public void Execute(object parameter) => run();
}
