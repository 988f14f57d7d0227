/*
 * Defines a bindable WinUI page that displays no content of its own.
 */
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Data;

namespace IxdaZo.Pages;

/// <summary>Minimal empty pane.</summary>
[Bindable]
public sealed class EmptyPane : Page
{
    public EmptyPane() { }
}
