using Taltedex.Core.Insights;
using Taltedex.Core.Model;
using IxdaZo.Controls;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace IxdaZo.Features.Insights;

/// <summary>
/// A request to build one tile: the bot that makes it, the prompt, and the chosen size, update schedule and page.
/// </summary>
internal sealed record NewTileRequest(Bot Bot, string Prompt, TileSize Size, TileScheduleChoice Schedule,
    string TargetPageId = "main");
