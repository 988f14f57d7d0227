using System;
using System.IO;
using IxdaZo.Services;
using IxdaZo.Shell;

namespace IxdaZo.Features.Jobs
{
    /// The Jobs feature: one slice. Everything the feature owns is wired here, so removing
    /// the feature from a build means deleting this directory and this one call.
    public static class JobsFeature
    {
        public static void Register()
        {
            Places.Register("jobs", typeof(JobsPage));
            // Also fires with null on sign-out, and Use then drops the store.
            AppState.ClientChanged += JobsServices.Use;
            JobsSidebarBadge.Register();
        }

        /// Sign-out: the data went with the session. Delete this account's on-disk cache too,
        /// not only its cached credential — a signed-out flight deck must not still show cron
        /// jobs (prompts, schedules, last results) from the account that just signed out.
        public static void SignedOut(string accountKey)
        {
            // Drop first so no live store still points at the directory. A missing directory
            // raises DirectoryNotFoundException, which is an IOException, so it is ignored.
            JobsServices.Drop();
            try { Directory.Delete(JobsServices.CacheDirectory(accountKey), recursive: true); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }
}
