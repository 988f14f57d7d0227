/*
 * Registers the sessions page under the place key sessions so navigation can open it.
 */
using IxdaZo.Pages;
using IxdaZo.Shell;

namespace IxdaZo.Features.Sessions;

/// <summary>Registers the sessions place.</summary>
public static class SessionsFeature
{
    public static void Register() => Places.Register("sessions", typeof(SessionsPage));
}
