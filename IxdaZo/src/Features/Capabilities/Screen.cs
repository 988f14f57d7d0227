namespace IxdaZo.Features.Capabilities;

using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

/// A place in a navigation sheet. Screens own their own content and are
/// built fresh on each visit — nothing is reused across navigations.
abstract class Screen
{
	/// <summary>
	/// Must be assigned before Root, Render, Push or Pop are used. Until then it is null despite
	/// the type.
	/// </summary>
	public StackHost Host { get; set; } = null!;

	/// Lowercase words the search page likes for finding this screen.
	public virtual string? SearchPrompt => null;
	public string Query { get; set; } = "";
	public XamlRoot Root => Host.XamlRoot;

	public abstract string Title { get; }
	public virtual IEnumerable<MenuFlyoutItemBase> Menu() => Array.Empty<MenuFlyoutItemBase>();
	public abstract void Build(StackPanel page);

	/// Optional fixed chrome under the screen's content — an input bar that
	/// stays put while the transcript above it scrolls.
	public virtual UIElement? Bottom => null;

	/// The widest the page is drawn; null lets it use the whole view.
	public virtual double? MaxContentWidth => StackHost.ContentWidth;

	/// <summary>
	/// Paired hooks for subscriptions that should live only while the screen is visible.
	/// </summary>
	public virtual void Shown() { }
	public virtual void Hidden() { }

	/// True permits back. False means the screen handled it itself.
	public virtual Task<bool> LeaveAsync() => Task.FromResult(true);

	public virtual Task RefreshAsync() => Task.CompletedTask;

	/// <summary>
	/// The host rebuilds the page by calling Build again, so state lives in fields, not in
	/// controls.
	/// </summary>
	public void Render() => Host.Render(this);
	public void Push(Screen s) => Host.Push(s);
	public void Pop() => Host.Pop();
}
