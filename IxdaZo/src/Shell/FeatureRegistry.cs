/*
 * Registers each feature module by calling its static Register method in turn. The registry keeps
 * no state of its own: each Register call does its own wiring, and nothing here guards against a
 * second RegisterAll, which would run every registration again.
 */
using System.Runtime.CompilerServices;
using IxdaZo.Features.Gateways;
using IxdaZo.Features.Heads;
using IxdaZo.Features.Questions;
using IxdaZo.Features.Attachments;
using IxdaZo.Features.Composer;
using IxdaZo.Features.Bots;
using IxdaZo.Features.Sessions;
using IxdaZo.Features.Jobs;
using IxdaZo.Features.Settings;
using IxdaZo.Features.Workspace;
using IxdaZo.Features.Artifacts;
using IxdaZo.Features.BotPages;
using IxdaZo.Features.Insights;
using IxdaZo.Features.Kanban;
using IxdaZo.Features.Tasks;
using IxdaZo.Features.Capabilities;
using IxdaZo.Features.ConnectApps;
using IxdaZo.Features.Notifications;
using IxdaZo.Features.Transcript;
using IxdaZo.Features.TypeToChat;
using IxdaZo.Features.ChatFind;
using IxdaZo.Features.QuickActions;
using IxdaZo.Features.Briefs;
using IxdaZo.Features.ChatIntro;
using IxdaZo.Features.Groups;
using IxdaZo.Features.PhoneCalls;
using IxdaZo.Features.Threads;
using IxdaZo.Features.Voice;
using IxdaZo.Features.Browser;
using IxdaZo.Features.Coding;
using IxdaZo.Services;

namespace IxdaZo.Shell;

/// <summary>Bundle + extension registration for the whole window. Called once, before any view reads the seams.</summary>
public static class FeatureRegistry
{
    /// <summary>
    /// Calls run top to bottom, so anything an earlier module appends to a shared list lands ahead
    /// of what later modules append; moving a line can change that order.
    /// </summary>
    public static void RegisterAll()
    {
        GatewaysFeature.Register();
        HeadsFeature.Register();
        QuestionsFeature.Register();
        TranscriptFeature.Register();
        AttachmentsFeature.Register();
        ComposerFeature.Register();
        BotsFeature.Register();
        SessionsFeature.Register();
        JobsFeature.Register();
        SettingsFeature.Register();
        WorkspaceFeature.Register();
        KanbanFeature.Register();
        TasksFeature.Register();
        BriefsFeature.Register();
        ArtifactsFeature.Register();
        BotPagesFeature.Register();
        InsightsFeature.Register();
        CapabilitiesFeature.Register();
        // This comes from the services namespace rather than a feature namespace, yet it registers
        // at this point among the features.
        PluginPagesService.Register();
        ConnectAppsFeature.Register();
        NotificationsFeature.Register();
        TypeToChatFeature.Register();
        ChatFindFeature.Register();
        QuickActionsFeature.Register();
        GroupManageFeature.Register();
        ReadAloudFeature.Register();
        VoiceMemosFeature.Register();
        DictationFeature.Register();
        TalkFeature.Register();
        BrowserFeature.Register();
        CodingFeature.Register();
        PhoneCallsFeature.Register();
        ThreadsFeature.Register();
        ChatIntroFeature.Register();
        ProofWalks.Register();
    }
}
