/*
 * Calls each feature's static Register method, then one service's, in one fixed sequence, so
 * startup needs only this single call to bring them all in.
 */
namespace IxdaZo.Shell;

/// <summary>The one place that registers every core feature.</summary>
public static class FeatureRegistry
{
    /// <summary>
    /// The calls run one after another, in the listed order, on the caller's thread. If one
    /// Register throws, every call below it is skipped, so anything a Register expects from another
    /// one must come from a line above it.
    /// </summary>
    public static void RegisterAll()
    {
        Features.Gateways.GatewaysFeature.Register();
        Features.Heads.HeadsFeature.Register();
        Features.Questions.QuestionsFeature.Register();
        Features.Transcript.TranscriptFeature.Register();
        Features.Attachments.AttachmentsFeature.Register();
        Features.Composer.ComposerFeature.Register();
        Features.Bots.BotsFeature.Register();
        Features.Sessions.SessionsFeature.Register();
        Features.Jobs.JobsFeature.Register();
        Features.Settings.SettingsFeature.Register();
        Features.Workspace.WorkspaceFeature.Register();
        Features.Kanban.KanbanFeature.Register();
        Features.Tasks.TasksFeature.Register();
        Features.Artifacts.ArtifactsFeature.Register();
        Features.BotPages.BotPagesFeature.Register();
        Features.Insights.InsightsFeature.Register();
        Features.Capabilities.CapabilitiesFeature.Register();
        Features.Notifications.NotificationsFeature.Register();
        Features.TypeToChat.TypeToChatFeature.Register();
        Features.ChatFind.ChatFindFeature.Register();
        Features.QuickActions.QuickActionsFeature.Register();
        Features.Groups.GroupManageFeature.Register();
        Features.Voice.ReadAloudFeature.Register();
        Features.Voice.VoiceMemosFeature.Register();
        Features.Voice.DictationFeature.Register();
        Features.Voice.TalkFeature.Register();
        Features.Browser.BrowserFeature.Register();
        Features.Coding.CodingFeature.Register();
        Features.PhoneCalls.PhoneCallsFeature.Register();
        Features.ChatIntro.ChatIntroFeature.Register();
        // ProofWalks lives under Services rather than Features but is registered the same way,
        // after all of the features above.
        Services.ProofWalks.Register();
    }
}
