/*
 * Builds the small right-aligned delivery line shown under an unconfirmed message, runs the
 * delivery check it triggers, and carries out the menu actions for such messages. A shared set of
 * message ids with a check in progress links the parts: CheckLine reads it to show either plain
 * "Checking" text or a clickable link. Check adds the id, redraws the item, asks the session,
 * removes the id and redraws again.
 */
using Taltedex.Core.Chat;
using Taltedex.Core.Transcripts;
using IxdaZo.Pages;
using IxdaZo.ViewModels;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Windows.UI;

namespace IxdaZo.Features.Transcript;

public static class UndeliveredActions
{
	/// <summary>
	/// Every read and write of this set takes a lock on the set itself.
	/// </summary>
	private static readonly HashSet<string> Checking = new HashSet<string>();

	public static bool IsChecking(string messageId)
	{
		lock (Checking)
		{
			return Checking.Contains(messageId);
		}
	}

	public static FrameworkElement CheckLine(MessageItem item, Brush critical)
	{
		bool checking = IsChecking(item.Message.Id);
		TextBlock content = new TextBlock
		{
			Text = (checking ? "Checking Delivery…" : "Delivery Unconfirmed · Check"),
			FontSize = 11.0,
			TextWrapping = TextWrapping.Wrap,
			Foreground = critical
		};
		ChatViewModel owner = item.Owner;
		// With a check running, or no owner to supply a session, only plain text is returned, so
		// there is nothing to click.
		if (checking || owner == null)
		{
			content.HorizontalAlignment = HorizontalAlignment.Right;
			content.Margin = new Thickness(0.0, 3.0, 2.0, 0.0);
			return content;
		}
		HyperlinkButton line = new HyperlinkButton
		{
			Content = content,
			Padding = new Thickness(6.0, 2.0, 6.0, 2.0),
			Margin = new Thickness(0.0, 1.0, -4.0, 0.0),
			HorizontalAlignment = HorizontalAlignment.Right,
			MinHeight = 0.0
		};
		AutomationProperties.SetAutomationId(line, "chat.delivery-check");
		AutomationProperties.SetName(line, "Delivery Unconfirmed · Check");
		AutomationProperties.SetHelpText(line, "Checks whether the computer running Taltedex got this message");
		// The returned task is not awaited. Check catches failures from the session call itself.
		line.Click += delegate
		{
			Check(item, owner.Session);
		};
		return line;
	}

	public static async Task Check(MessageItem item, ChatSession session)
	{
		string id = item.Message.Id;
		lock (Checking)
		{
			// Add returns false when the id is already present, so a second click during a check
			// sends no second request.
			if (!Checking.Add(id))
			{
				return;
			}
		}
		// This redraw happens after the id is added, so CheckLine now renders "Checking
		// Delivery…".
		item.Redraw();
		bool? outcome;
		try
		{
			outcome = await session.CheckDeliveryAsync(id);
		}
		catch (Exception)
		{
			// A thrown call is treated like an unknown result and leads to the "Couldn't check"
			// notice.
			outcome = null;
		}
		finally
		{
			lock (Checking)
			{
				Checking.Remove(id);
			}
		}
		item.Redraw();
		// A true result means delivery was confirmed, so no notice is shown.
		string notice = outcome switch
		{
			true => null, 
			false => "The computer running Taltedex doesn’t have this message yet.", 
			_ => "Couldn’t check right now. Try again in a moment.", 
		};
		if (notice != null)
		{
			ChatPage.Current?.ShowNotice(notice, TimeSpan.FromSeconds(3.0));
		}
	}

	public static void Perform(ChatSession session, MessageMenuItem id, string messageId)
	{
		switch (id)
		{
		case MessageMenuItem.SendAgain:
			// SendAgain may return null, and then no continuation is attached. The continuation
			// runs only on fault, and reading t.Exception marks the fault as observed.
			_ = session.SendAgain(messageId)?.ContinueWith(delegate(Task<SendOutcome> t)
			{
				return t.Exception;
			}, TaskContinuationOptions.OnlyOnFaulted);
			break;
		case MessageMenuItem.Delete:
			session.DeleteUndelivered(messageId);
			break;
		}
	}
}
