using IxdaZo.Shell;

namespace IxdaZo.Features.Sessions;

/// <summary>
/// The sessions list: the conversations the shell lets the user open.
/// </summary>
public static class SessionsFeature
{
    public static void Register()
    {
        // Maps the place key "sessions" to the page the shell opens.
        Places.Register("sessions", typeof(Pages.SessionsPage));
    }
}
