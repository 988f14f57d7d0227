/*
 * Reports an update check as current, updatable, or failed.
 */
namespace Taltedex.Core.Updates;

public enum UpdateStatus { UpToDate, UpdateAvailable, Failed }
