/*
 * Adds the sidebar's "briefs" place (BriefsPage, seated in Productivity by SidebarToolGroups) and
 * keeps the briefs of the signed-in account: the store follows AppState's client, each chat that
 * opens hands the cron deliveries it holds to the store (TranscriptFilter routes a brief whose job
 * is not whitelisted out of the transcript), and signing out removes that account's file.
 */
using System.IO;
using Taltedex.Core.Briefs;
using IxdaZo.Services;
using IxdaZo.Shell;

namespace IxdaZo.Features.Briefs;

public static class BriefsFeature
{
    public static void Register()
    {
        Places.All.Add(new Place("briefs", "Briefs", "\uE8A5", Places.Tools, typeof(BriefsPage),
            ["digest", "reports", "cron"]));
        BriefsHub.Use(AppState.Client?.AccountId);
        AppState.ClientChanged += client => BriefsHub.Use(client?.AccountId);
        ChatExtensions.OnOpen.Add(ctx =>
        {
            var session = ctx.Session;
            void Ingest()
            {
                if (BriefsHub.Current is not { } store) return;
                var routed = TranscriptFilter.Project(session.Messages, session.StoredId, false, false).RoutedBriefs;
                if (routed.Count > 0) store.Ingest(session.Profile, session.StoredId, routed);
            }
            session.Changed += Ingest;
            ctx.Closed += () => session.Changed -= Ingest;
        });
    }

    /// <summary>The account signed out: its briefs go with it.</summary>
    public static void SignedOut(string accountKey)
    {
        if (AppState.Client?.AccountId == accountKey) BriefsHub.Use(null);
        try { File.Delete(BriefsHub.CachePath(accountKey)); }
        catch (IOException) { }
        catch (System.UnauthorizedAccessException) { }
    }
}
