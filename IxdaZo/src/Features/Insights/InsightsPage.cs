/*
 * Base page for insights screens: a top bar with back button, title and actions above a body.
 * Navigating in stores Args, sets the title and calls Shown; navigating away calls Hidden; a
 * client change re-runs Hidden then Shown on the UI thread. Push saves the current title, body and
 * bar actions on a stack and shows a sub-view; Pop restores the saved state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IxdaZo.Services;
using IxdaZo.Shell;
using Taltedex.Core;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;

namespace IxdaZo.Features.Insights;

public abstract class InsightsPage : Page
{
    protected readonly TextBlock TitleText;
    protected readonly StackPanel BarActions;
    protected readonly Border Body;
    private readonly Button _back;

    protected abstract void Shown();

    protected PlaceArgs? Args { get; private set; }

    protected readonly DispatcherQueue Ui = DispatcherQueue.GetForCurrentThread();

    /// <summary>
    /// Each entry holds the state to restore on Pop plus the popped callback of the view pushed
    /// over it.
    /// </summary>
    private readonly Stack<(string Title, UIElement? Content, UIElement[] Actions, Action? Popped)> _stack = new();

    protected InsightsPage()
    {
        TitleText = new TextBlock { VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
        // Called with no id here; OnNavigatedTo calls it again with the place id.
        PageBar.Title(TitleText, null);
        AutomationProperties.SetHeadingLevel(TitleText, AutomationHeadingLevel.Level1);
        BarActions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, VerticalAlignment = VerticalAlignment.Center };
        var bar = new Grid { Padding = PageBar.Padding(10, 8), MinHeight = 50, ColumnSpacing = 8 };
        bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        bar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        _back = Kit.BarButton("\uE72B", "Back", () => Pop());
        _back.Visibility = Visibility.Collapsed;
        var lead = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
            VerticalAlignment = VerticalAlignment.Center,
            Children = { _back, TitleText }
        };
        bar.Children.Add(lead);
        Grid.SetColumn(BarActions, 1);
        bar.Children.Add(BarActions);
        Body = new Border();
        var root = new Grid { Background = Kit.Brush("SolidBackgroundFillColorBaseBrush") };
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        root.Children.Add(bar);
        Grid.SetRow(Body, 1);
        root.Children.Add(Body);
        Content = root;
    }

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // If the parameter is not PlaceArgs, Args is null and the title is left unchanged.
        Args = e.Parameter as PlaceArgs;
        if (Args != null)
        {
            TitleText.Text = Args.Place.Title;
            PageBar.Title(TitleText, Args.Place.Id);
        }
        // Paired with the removal in OnNavigatedFrom so each visit adds exactly one handler.
        AppState.ClientChanged += OnClientChanged;
        Shown();
    }

    protected override void OnNavigatedFrom(NavigationEventArgs e)
    {
        base.OnNavigatedFrom(e);
        AppState.ClientChanged -= OnClientChanged;
        Hidden();
    }

    void OnClientChanged(TaltedexClient? client)
    {
        // The event may arrive off the UI thread; with a null client only Hidden runs, so the page
        // stays hidden until a client appears.
        Ui.TryEnqueue(() =>
        {
            Hidden();
            if (client != null) Shown();
        });
    }

    protected TaltedexClient? Client => AppState.Client;

    public void Push(string title, UIElement content, UIElement[]? actions = null, Action? popped = null)
    {
        // ToArray copies the children before Clear empties the panel, so the saved array keeps
        // them.
        _stack.Push((TitleText.Text, Body.Child, BarActions.Children.ToArray(), popped));
        BarActions.Children.Clear();
        foreach (var action in actions ?? Array.Empty<UIElement>())
        {
            BarActions.Children.Add(action);
        }
        TitleText.Text = title;
        Body.Child = content;
        _back.Visibility = Visibility.Visible;
    }

    public bool Pop()
    {
        if (_stack.Count == 0) return false;
        var (title, content, actions, popped) = _stack.Pop();
        TitleText.Text = title;
        Body.Child = content;
        BarActions.Children.Clear();
        foreach (var action in actions)
        {
            BarActions.Children.Add(action);
        }
        _back.Visibility = _stack.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        // The callback runs after the earlier view is back in place.
        popped?.Invoke();
        return true;
    }

    /// <summary>
    /// With nothing pushed the visible body is the root one. Otherwise the new content goes into
    /// the bottom entry, which the last Pop restores. Stack.ToArray lists top first, so entries[^1]
    /// is the bottom, and the loop pushes from the end back to index 0 to keep the order: entries
    /// [C, B, A] become A' pushed first, then B, then C.
    /// </summary>
    protected void SetBody(UIElement content)
    {
        if (_stack.Count == 0)
        {
            Body.Child = content;
            return;
        }
        var entries = _stack.ToArray();
        var bottom = entries[^1];
        _stack.Clear();
        for (var i = entries.Length - 1; i >= 0; i--)
        {
            _stack.Push(i == entries.Length - 1 ? (bottom.Title, content, bottom.Actions, bottom.Popped) : entries[i]);
        }
    }

    /// <summary>
    /// True while a sub-view covers the root body.
    /// </summary>
    protected bool IsPushed => _stack.Count > 0;

    protected virtual void Hidden()
    {
    }

    /// <summary>
    /// Runs the action inline on the UI thread, otherwise queues it there.
    /// </summary>
    protected void OnUi(Action action)
    {
        if (Ui.HasThreadAccess)
        {
            action();
            return;
        }
        Ui.TryEnqueue(() => action());
    }
}
