/*
 * Downloads a plugin's README and shows it as rendered markdown. Shown starts a load when none is
 * held or running. Load updates the loading, error and markdown fields and calls Render before and
 * after the request. Build then shows the markdown if present, else the error with a retry button,
 * else a busy indicator.
 */
using System;
using System.Net.Http;
using System.Text;
using IxdaZo.Controls;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml;

namespace IxdaZo.Features.Capabilities;

/// <summary>
/// The README for a plugin, fetched as raw markdown and rendered by the app's own
/// markdown renderer.
/// </summary>
internal sealed class PluginReadmeScreen : Screen
{
    private static readonly HttpClient ReadmeHttp = new() { Timeout = TimeSpan.FromSeconds(20) };
    /// <summary>
    /// Bytes decoded at most: 2 × 1024 × 1024 = 2,097,152.
    /// </summary>
    private const int MaxBytes = 2 * 1024 * 1024;

    private readonly string pluginTitle;
    private readonly Uri readmeUrl;
    private string? _markdown;
    private string? _error;
    private bool _loading;

    public PluginReadmeScreen(string pluginTitle, Uri readmeUrl)
    {
        this.pluginTitle = pluginTitle;
        this.readmeUrl = readmeUrl;
    }

    public override string Title => pluginTitle + " README";

    public override void Shown()
    {
        // Once markdown is held, showing the screen again makes no new request.
        if (_markdown == null && !_loading) Load();
    }

    private async void Load()
    {
        _loading = true;
        // With the error cleared and no markdown yet, the first Render shows the busy view.
        _error = null;
        Render();
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, readmeUrl);
            req.Headers.UserAgent.ParseAdd("IxdaZo");
            using var res = await ReadmeHttp.SendAsync(req, HttpCompletionOption.ResponseContentRead);
            // Turns a non-success status, such as 404, into an exception so it reaches the error
            // view.
            if (!res.IsSuccessStatusCode) throw new InvalidOperationException("HTTP " + (int)res.StatusCode);
            var bytes = await res.Content.ReadAsByteArrayAsync();
            // A 3 MB body keeps its first 2,097,152 bytes, and a character split at the cut
            // decodes as a replacement character.
            var len = Math.Min(bytes.Length, MaxBytes);
            _markdown = Encoding.UTF8.GetString(bytes, 0, len);
        }
        catch (Exception)
        {
            // Every failure, including the 20-second timeout, shows this one message.
            _error = "Couldn’t load the README. Check your internet connection and try again.";
        }
        finally
        {
            _loading = false;
            Render();
        }
    }

    public override void Build(StackPanel page)
    {
        if (_markdown != null)
        {
            var host = new StackPanel { Spacing = 6 };
            MarkdownRenderer.Render(_markdown, host);
            page.Children.Add(Kit.Section(null, new[] { Kit.Pad(host) }));
        }
        else if (_error != null)
        {
            var content = new StackPanel { Spacing = 8 };
            content.Children.Add(Kit.Text("Couldn’t load README", 15, bold: true, wrap: true));
            content.Children.Add(Kit.Text(_error, 13, secondary: true, wrap: true));
            content.Children.Add(Kit.Also(Kit.Button("Try Again", Load), b => b.HorizontalAlignment = HorizontalAlignment.Left));
            page.Children.Add(Kit.Section(null, new[] { Kit.Pad(content) }));
        }
        else
        {
            page.Children.Add(Kit.Section(null, new[] { Kit.Busy("Loading README…") }));
        }
    }
}
