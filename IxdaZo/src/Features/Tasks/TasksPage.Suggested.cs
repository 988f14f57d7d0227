/*
 * Builds three pieces of the tasks page: the Suggested view, date-group headings and the compact
 * view menu. RenderSuggestedView appends a status banner to _list and then, while suggestions are
 * on, one card per visible idea. The Details button toggles an id in _expandedIdeas, and the
 * heading's fold link flips _doneOpen. Both then call Render so the whole page is rebuilt from
 * that state. Actions are passed to the task store or the ideas store without awaiting them, and
 * every mutating control is disabled on a read-only gateway. FillCompactViewMenu rebuilds the menu
 * from scratch and checks the item that matches _viewState.View.
 */
using Taltedex.Core.Model;
using Taltedex.Core.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using IxdaZo.Shell;
using System;
using System.Collections.Generic;
using System.Linq;
using static Taltedex.Core.Tasks.TodoDates;
using static Taltedex.Core.Tasks.TodoViews;
using static IxdaZo.Features.Kanban.PageKit;
namespace IxdaZo.Features.Tasks;
public sealed partial class TasksPage:Page,IKeyRefreshing{
private void RenderSuggestedView(Taltedex.Core.Tasks.TasksStore store,System.DateTimeOffset now){
// With no ideas store there is nothing to show, not even the banner.
if(_ideasStore is not {} ideas)return;
var page=ideas.Page;
var pending=ideas.VisibleIdeas;
var botPairs=Kanban.PageKit.Bots.Select(b=>(b.Name,Kanban.PageKit.BotName(b.Name))).ToList();
var availability=Taltedex.Core.Tasks.TaskIdeasSummary.ActiveBotsLabel(store.Settings.ActiveIdeasBots,botPairs);
// The sources setting wins, then what the page reports, then a fixed default set.
var sources=store.Settings.IdeasSources??page.Sources??new Taltedex.Core.Tasks.TodoIdeasSources(true,null,true,false,false,null);
var connectors=page.AvailableSources?.Connectors??[];
var sourceSummary=Taltedex.Core.Tasks.TaskIdeasSummary.ActiveSourcesLabel(sources,connectors);
// Either side can switch suggestions on, so a null or false setting never hides a page that
// reports On.
var on=page.On||store.Settings.Ideas==true;
// A local Look Now in flight and a server-side run both count as looking.
var looking=ideas.Looking||page.Running;
var top=new Microsoft.UI.Xaml.Controls.Grid{ColumnSpacing=12};
top.ColumnDefinitions.Add(new Microsoft.UI.Xaml.Controls.ColumnDefinition{Width=new Microsoft.UI.Xaml.GridLength(1,Microsoft.UI.Xaml.GridUnitType.Star)});
top.ColumnDefinitions.Add(new Microsoft.UI.Xaml.Controls.ColumnDefinition{Width=Microsoft.UI.Xaml.GridLength.Auto});
var copy=new Microsoft.UI.Xaml.Controls.StackPanel{Spacing=2,VerticalAlignment=Microsoft.UI.Xaml.VerticalAlignment.Center};
copy.Children.Add(Text(on?$"Checking {sourceSummary}":"Task suggestions are off",13.5,true,null,true));
if(on){
// Looking wins. Otherwise "Last checked" appears only when RanAt is non-empty and Moment parses
// it. A missing or unparseable time falls back to the bot names alone.
var line=looking?"Looking through your recent activity…"
:page.LastRunAt is { Length:>0} at&&Moment(at) is not null?$"Suggested by {availability} · Last checked {TodoWords.Ago(at,now,Zone)}"
:$"Suggested by {availability}";
copy.Children.Add(Text(line,12,false,Secondary,true));
}else copy.Children.Add(Text(Taltedex.Core.Tasks.TodoSettingsCopy.IdeasFooter(availability),12,false,Secondary,true));
top.Children.Add(copy);
var actions=new Microsoft.UI.Xaml.Controls.StackPanel{Orientation=Microsoft.UI.Xaml.Controls.Orientation.Horizontal,Spacing=6,VerticalAlignment=Microsoft.UI.Xaml.VerticalAlignment.Center};
if(on){
var sourcesBtn=Quiet("Sources ›",()=>IdeasSourcesDialog.PresentAsync(XamlRoot,store,ideas));
Microsoft.UI.Xaml.Automation.AutomationProperties.SetAutomationId(sourcesBtn,"tasks.suggested.sources");
actions.Children.Add(sourcesBtn);
// The returned task is discarded. The button stays disabled while looking, so a second run can't
// be started from here during one.
var look=Push(looking?"Looking…":"Look Now",()=>_=ideas.LookNowAsync(),false);
look.IsEnabled=!looking&&!store.ReadOnlyGateway;
Microsoft.UI.Xaml.Automation.AutomationProperties.SetAutomationId(look,"tasks.suggested.look-now");
actions.Children.Add(look);
var settings=Quiet("Settings…",()=>TasksSettingsDialog.PresentAsync(XamlRoot,store,ideas));
actions.Children.Add(settings);
}else{
var turnOn=Push("Turn On Ideas",()=>_=ideas.SetOnAsync(true,store),accent:true);
turnOn.IsEnabled=!store.ReadOnlyGateway;
actions.Children.Add(turnOn);
}
Microsoft.UI.Xaml.Controls.Grid.SetColumn(actions,1);
top.Children.Add(actions);
var banner=Card(top);
banner.Margin=new Microsoft.UI.Xaml.Thickness(0,4,0,10);
Microsoft.UI.Xaml.Automation.AutomationProperties.SetAutomationId(banner,"tasks.suggested.banner");
_list.Children.Add(banner);
// When suggestions are off, only the banner is drawn, even if ideas are still pending.
if(!on)return;
if(pending.Count==0){
// The empty text switches to a looking message while a run is in flight, so an empty list isn't
// read as "nothing found".
var empty=Text(looking?"Looking through recent activity…":TodoViews.EmptyText(TodoView.Suggested, null),14,false,Secondary,true);
empty.Margin=new Microsoft.UI.Xaml.Thickness(4,16,4,0);
_list.Children.Add(empty);
return;
}
foreach(var item in pending){
var expanded=_expandedIdeas.Contains(item.Id);
var card=new Microsoft.UI.Xaml.Controls.StackPanel{Spacing=6};
var head=new Microsoft.UI.Xaml.Controls.Grid{ColumnSpacing=8};
head.ColumnDefinitions.Add(new Microsoft.UI.Xaml.Controls.ColumnDefinition{Width=new Microsoft.UI.Xaml.GridLength(1,Microsoft.UI.Xaml.GridUnitType.Star)});
head.ColumnDefinitions.Add(new Microsoft.UI.Xaml.Controls.ColumnDefinition{Width=Microsoft.UI.Xaml.GridLength.Auto});
head.Children.Add(Text(item.Title,14,true,null,true));
// HashSet.Add returns false when the id is already present, so one handler toggles both ways. For
// an expanded id, Add fails and Remove runs. Render then redraws the label as "Details".
var more=Quiet(expanded?"Less":"Details",()=>{if(!_expandedIdeas.Add(item.Id))_expandedIdeas.Remove(item.Id);Render();});
Microsoft.UI.Xaml.Controls.Grid.SetColumn(more,1);head.Children.Add(more);
card.Children.Add(head);
if(!string.IsNullOrWhiteSpace(item.Why))card.Children.Add(Text(item.Why,12.5,false,Secondary,true));
// Help text is shown only when expanded; the idea's own bot wins, otherwise the page's bot is
// named.
if(expanded&&!string.IsNullOrWhiteSpace(item.Help))card.Children.Add(Text($"{Kanban.PageKit.BotName(item.Bot??page.Bot)} can help: {item.Help}",12,false,Accent,true));
// An explicit Source string wins over the line built from From.
if(expanded){var from=!string.IsNullOrWhiteSpace(item.Source)?item.Source:item.From?.Line(now,Zone);if(!string.IsNullOrWhiteSpace(from))card.Children.Add(Text($"From {from}",11.5,false,Tertiary,true));}
var row=new Microsoft.UI.Xaml.Controls.StackPanel{Orientation=Microsoft.UI.Xaml.Controls.Orientation.Horizontal,Spacing=8};
// Add is always offered; an idea the bot can't help with gets no "Let ... Start" button.
var add=Push("Add",()=>_=ideas.AddAsync(item,letBotStart:false,store),accent:!item.BotHelps);add.IsEnabled=!store.ReadOnlyGateway;
row.Children.Add(add);
// The approve button appears only when the bot can help, and then it takes the prominent style
// from Add.
if(item.BotHelps){var approve=Push("Add & Let "+Kanban.PageKit.BotName(item.Bot??page.Bot)+" Start",()=>_=ideas.AddAsync(item,letBotStart:true,store),accent:true);approve.IsEnabled=!store.ReadOnlyGateway;row.Children.Add(approve);}
// Dismiss goes through the undo helper rather than straight to the store.
var dismiss=Quiet("Dismiss",()=>_=DismissIdeaWithUndoAsync(ideas,item));dismiss.IsEnabled=!store.ReadOnlyGateway;row.Children.Add(dismiss);
card.Children.Add(row);
var block=Card(card);
block.Margin=new Microsoft.UI.Xaml.Thickness(0,3,0,3);
// Each idea card gets an automation id built from its idea id, so ids must stay unique within the
// list.
Microsoft.UI.Xaml.Automation.AutomationProperties.SetAutomationId(block,"tasks.idea."+item.Id);
_list.Children.Add(block);
}
}
// A date group's heading: the title, its detail, the count; Overdue also carries the bulk
// reschedule.
private FrameworkElement GroupHeading(Taltedex.Core.Tasks.TodoGroup group,string title,string detail,string fold){
var line=new Microsoft.UI.Xaml.Controls.TextBlock{FontSize=11.5,CharacterSpacing=45,VerticalAlignment=Microsoft.UI.Xaml.VerticalAlignment.Center};
// Only kinds that HeadingIsRed marks get the red title; all others use the secondary brush.
line.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run{Text=title.ToUpperInvariant(),FontWeight=Microsoft.UI.Text.FontWeights.SemiBold,Foreground=Taltedex.Core.Tasks.TodoViews.HeadingIsRed(group.Kind)?Kanban.PageKit.Brush("HQRedBrush"):Secondary});
if(detail is not null)line.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run{Text="  ·  "+detail.ToUpperInvariant(),Foreground=Secondary,FontSize=11.5});
// Day groups carry no count. Others add hidden tasks to the shown ones, so 5 shown plus More of 3
// reads "8".
if(!group.Kind.IsDay)line.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run{Text="  ·  "+(group.Tasks.Count+group.More).ToString(),Foreground=Secondary});
Microsoft.UI.Xaml.Automation.AutomationProperties.SetHeadingLevel(line,Microsoft.UI.Xaml.Automation.Peers.AutomationHeadingLevel.Level2);
var row=new Microsoft.UI.Xaml.Controls.Grid{Margin=new Microsoft.UI.Xaml.Thickness(6,18,8,6)};
row.ColumnDefinitions.Add(new Microsoft.UI.Xaml.Controls.ColumnDefinition{Width=new Microsoft.UI.Xaml.GridLength(1,Microsoft.UI.Xaml.GridUnitType.Star)});
row.ColumnDefinitions.Add(new Microsoft.UI.Xaml.Controls.ColumnDefinition{Width=Microsoft.UI.Xaml.GridLength.Auto});
row.Children.Add(line);
Microsoft.UI.Xaml.Automation.AutomationProperties.SetAutomationId(row,TodoViews.SectionAutomationId(title));
// The reschedule button needs an Overdue group, a writable store and at least one shown task. Only
// the shown tasks' ids are captured, not the More ones.
if(group.Kind==Taltedex.Core.Tasks.TodoGroupKind.Overdue&&_store is {} store&&!store.ReadOnlyGateway&&group.Tasks.Count>0){
var ids=group.Tasks.Select(t=>t.Id).ToList();
var pick=new Microsoft.UI.Xaml.Controls.DropDownButton{Content="Reschedule",Padding=new Microsoft.UI.Xaml.Thickness(8,2,8,2),FontSize=12};
Microsoft.UI.Xaml.Automation.AutomationProperties.SetAutomationId(pick,"tasks.overdue.reschedule");
// The time is captured when the heading is built, so Tomorrow and Next Week count from the last
// render, not from the click.
var flyout=new MenuFlyout();var now=DateTimeOffset.Now;
flyout.Items.Add(Item("Today","\uE787",()=>_=store.RescheduleAsync(ids,now,false,true,Zone)));
flyout.Items.Add(Item("Tomorrow","\uE787",()=>_=store.RescheduleAsync(ids,now.AddDays(1),false,true,Zone)));
flyout.Items.Add(Item("Next Week","\uE787",()=>_=store.RescheduleAsync(ids,now.AddDays(7),false,true,Zone)));
flyout.Items.Add(new MenuFlyoutSeparator());
flyout.Items.Add(Item("Choose Date…","\uE787",()=>_=ChooseDateBatchAsync(store,ids)));
pick.Flyout=flyout;Microsoft.UI.Xaml.Controls.Grid.SetColumn(pick,1);row.Children.Add(pick);
}else if(fold is not null){
var link=new Microsoft.UI.Xaml.Controls.HyperlinkButton{Content=fold,Padding=new Microsoft.UI.Xaml.Thickness(12,0,0,0),VerticalAlignment=Microsoft.UI.Xaml.VerticalAlignment.Center};
Microsoft.UI.Xaml.Automation.AutomationProperties.SetAutomationId(link,"tasks.show-done");
// The link only flips _doneOpen; Render rebuilds the page with the done group opened or closed.
link.Click+=(_,_)=>{_doneOpen=!_doneOpen;Render();};Microsoft.UI.Xaml.Controls.Grid.SetColumn(link,1);
row.Children.Add(link);
}
return row;
}
// A task's section name by id, for its chip; null for "no list" (or an unknown id).
private string ListName(string id){
// The field is read once into a local so the null check and the lookup use the same store.
var store=_store;if(store is null)return null;
// If two sections share an id, the first one's name is used.
return store.Sections.FirstOrDefault(s=>s.Id==id)?.Name;
}
// The whole list menu, rebuilt on every open.
private void FillCompactViewMenu(Microsoft.UI.Xaml.Controls.MenuFlyout menu){
// The menu is cleared first, so repeated opens don't stack items. With no store it stays empty.
menu.Items.Clear();
var store=_store;if(store is null)return;
var goals=Taltedex.Core.Tasks.GoalsAddOn.Pill(store.GoalsSupported,store.GoalsNeedAddOn,store.Goals);
// Suggested shows only while there is something to say -- on, or suggestions left over.
var ideasLeft=_ideasStore!=null&&(store.Settings.Ideas.HasValue||_ideasStore.Page.On||_ideasStore.VisibleIdeas.Count>0);
var hasBots=Taltedex.Core.Tasks.TodoViews.ShowsBots(store.Tasks);
// The local Item adds a toggle item tagged with its view. It is checked when the view equals the
// current one, so at most the matching entries are ticked.
void Item(TodoView view,string title){var item=new Microsoft.UI.Xaml.Controls.ToggleMenuFlyoutItem();item.Text=title;item.Tag=view;item.IsChecked=view.Equals(_view);menu.Items.Add(item);}
Item(TodoView.Today,"Today");Item(TodoView.Upcoming,"Upcoming");Item(TodoView.Inbox,"Inbox");
// The first element of the goals pill decides whether the Goals view is offered.
if(goals.Item1)Item(TodoView.Goals,"Goals");
if(store.Sections.Count>0){
menu.Items.Add(new Microsoft.UI.Xaml.Controls.MenuFlyoutSeparator());
// Each section becomes its own list view, keyed by section id and titled by its name.
foreach(var section in store.Sections)Item(TodoView.List(section.Id),section.Name);
}
// The separator is added only when at least one of the two trailing items follows it.
if(ideasLeft||hasBots){
menu.Items.Add(new Microsoft.UI.Xaml.Controls.MenuFlyoutSeparator());
if(ideasLeft)Item(TodoView.Suggested,"Suggested");
if(hasBots)Item(TodoView.Bots,"Bots’ Tasks");
}
}
}
