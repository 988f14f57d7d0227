/*
 * One app from the gateway's connector catalog, before it is added: what it is, the keys it asks
 * for, and adding it for the model's bot. Once added, the connector's own screen takes its place.
 */
using Taltedex.Core.Capabilities;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;

namespace IxdaZo.Features.Capabilities;

internal sealed class CatalogAppScreen(CapabilitiesModel model, McpCatalogEntry entry) : Screen
{
    /// <summary>The values typed so far, by key name; kept across redraws.</summary>
    private readonly Dictionary<string, string> _values = new(StringComparer.Ordinal);
    private bool _adding;

    public override string Title => entry.Title;

    /// <summary>Every required key has a value.</summary>
    private bool Complete => entry.RequiredEnv.All(k => !k.Required || _values.GetValueOrDefault(k.Name, "").Trim().Length > 0);

    public override void Build(StackPanel page)
    {
        page.Children.Add(Kit.Header(entry.Title, Kit.Logo(null, entry.Name), null, null, entry.ShortDescription));

        if (entry.RequiredEnv.Count > 0)
        {
            var keys = new List<UIElement>();
            foreach (var key in entry.RequiredEnv)
            {
                var box = new PasswordBox { Header = key.Prompt, Password = _values.GetValueOrDefault(key.Name, ""), PlaceholderText = key.Required ? "Required" : "Optional" };
                AutomationProperties.SetName(box, key.Prompt);
                box.PasswordChanged += (_, _) => _values[key.Name] = box.Password;
                keys.Add(Kit.Pad(box, 8));
            }
            page.Children.Add(Kit.Section("Keys", keys, "Kept on the computer running Taltedex."));
        }

        var note = entry.NeedsSignIn ? "You sign in to it once it is added."
            : entry.NeedsBuild ? "Taltedex builds it first, which can take a few minutes." : null;
        var add = Kit.Button(_adding ? "Adding…" : "Add for " + model.BotName, Add, accent: true, enabled: !_adding && !model.ReadOnly);
        page.Children.Add(Kit.Section(null, [Kit.Pad(add, 9)], note));
    }

    private async void Add()
    {
        if (model.Api is not { } api || _adding) return;
        if (!Complete)
        {
            Kit.Fail(Root, "Keys Needed", "Fill in every required key first.");
            return;
        }
        _adding = true;
        Render();
        var profile = model.Profile;
        try
        {
            var env = _values.Where(v => v.Value.Trim().Length > 0).ToDictionary(v => v.Key, v => v.Value.Trim());
            await api.InstallCatalogAsync(entry.Name, env, profile);
            await Task.WhenAll(model.ReloadServers(), model.ReloadCatalog());
            _adding = false;
            if (Host.Top != this) return;
            Pop();
            // The new connector opens where its tools and sign-in are.
            if (model.Profile == profile && model.Servers?.FirstOrDefault(s => s.Name == entry.Name) is { } added)
                Push(new ConnectorScreen(model, added));
        }
        catch (Exception error)
        {
            _adding = false;
            Kit.Fail(Root, "Couldn’t Add " + entry.Title, McpEntryMask.Phone.Text(CapabilitiesWords.Detail(error)));
            Render();
        }
    }
}
