namespace IxdaZo.Features.Capabilities;

using Taltedex.Core.Capabilities;

// An installation the desktop kicked off itself, as a profile-scoped inbox item. Id matches
// whatever install log line mentions the same connector the same way (Profile|Identifier), so a
// card appears on the first progress line and is overwritten, not stacked, when the backend
// event arrives.
internal sealed record InstallNotice(string Profile, string Identifier, string Name, string Bot, bool Done)
{
    public string Id => Profile + '|' + Identifier;

    /// <summary>
    /// Title and Message both follow Done, so a second notice with the same Id turns the progress
    /// card into the finished one.
    /// </summary>
    public string Title => CapabilitiesWords.InstallTitle(Name, Done);

    public string Message => CapabilitiesWords.InstallMessage(Bot, Done);
}
