/*
 * The Voice page: Read Replies Aloud and Send Memo on Release, both kept on this PC. Build paints
 * the page into the host from the stored values, and every switch saves, then paints again, so the
 * memo note follows Send on Release.
 */
using Taltedex.Core.Settings;
using Microsoft.UI.Xaml.Controls;

namespace IxdaZo.Features.Settings;

/// <summary>The Voice settings page, painted into <see cref="host"/>.</summary>
internal sealed class SettingsVoicePane
{
    /// <summary>The stable element the page is painted into; set before Build.</summary>
    public ContentControl host = null!;

    private static Taltedex.Core.Transcripts.IPreferences Prefs => IxdaZo.Features.Transcript.FilePreferences.Shared;

    public void Build()
    {
        var sendOnRelease = VoicePrefs.SendOnRelease(Prefs);
        host.Content = Kit.Page(
            Kit.Section("Replies", SettingsWords.ReadRepliesHint,
                Kit.Toggle("\uE767", "Read Replies Aloud", null, VoicePrefs.ReadsRepliesAloud(Prefs),
                    on => { VoicePrefs.SetReadsRepliesAloud(Prefs, on); Build(); }, "row:read-replies")),
            Kit.Section("Memos", SettingsWords.MemoNote(sendOnRelease),
                Kit.Toggle("\uE720", "Send Memo on Release", null, sendOnRelease,
                    on => { VoicePrefs.SetSendOnRelease(Prefs, on); Build(); }, "row:send-on-release")));
    }
}
