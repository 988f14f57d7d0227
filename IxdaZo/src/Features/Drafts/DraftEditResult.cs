/*
 * Carries the recipients, subject and body confirmed in the draft edit dialog.
 */
using Taltedex.Core.Drafts;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace IxdaZo.Features.Drafts;

public sealed record DraftEditResult(string To, string Cc, string Bcc, string Subject, string Body);
