using System;
using IxdaZo.Shell;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;

namespace IxdaZo.Pages;

/// <summary>
/// Generic shell page for a place not yet built out — or, when a failure is
/// passed as the navigation argument, for a place whose real page couldn't be
/// put together. Showing the page is better than a crash either way.
/// </summary>
public sealed partial class PlaceholderPage : Page
{
    public PlaceholderPage()
    {
        InitializeComponent();
    }

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        // Without PlaceArgs the page keeps its XAML defaults, with a blank title and icon.
        if (e.Parameter is not PlaceArgs args) return;

        var place = args.Place;
        TitleText.Text = place.Title;
        Glyph.Glyph = place.Glyph;

        // Any non-exception argument keeps the XAML default note; DetailText starts collapsed in
        // XAML, so it has to be made visible here.
        if (args.Argument is Exception failure)
        {
            NoteText.Text = "This page couldn't open.";
            DetailText.Text = $"{failure.GetType().Name}: {failure.Message}";
            DetailText.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
        }
    }
}
