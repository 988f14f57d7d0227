using Windows.Security.Credentials.UI;

namespace IxdaZo.Features.Workspace;

/// <summary>The Terminal's Windows Hello gate. Without the setting on there is nothing to check;
/// with it, Windows asks for Hello or the device PIN over the main window.</summary>
internal static class TerminalUnlock
{
    public enum Answer { Unlocked, Refused, Unavailable }

    public static async Task<Answer> UnlockAsync(bool required, string? reason = null)
    {
        if (!required) return Answer.Unlocked;
        try
        {
            if (await UserConsentVerifier.CheckAvailabilityAsync() != UserConsentVerifierAvailability.Available)
                return Answer.Unavailable;
            var hwnd = WinRT.Interop.WindowNative.GetWindowHandle(App.Window);
            var result = await UserConsentVerifierInterop.RequestVerificationForWindowAsync(hwnd,
                reason ?? "Open the Terminal");
            return result switch
            {
                UserConsentVerificationResult.Verified => Answer.Unlocked,
                UserConsentVerificationResult.DeviceNotPresent or UserConsentVerificationResult.NotConfiguredForUser
                    or UserConsentVerificationResult.DisabledByPolicy or UserConsentVerificationResult.DeviceBusy => Answer.Unavailable,
                _ => Answer.Refused,
            };
        }
        catch (Exception ex)
        {
            Services.AppLog.Note("terminal", "unlock check failed: " + ex.GetType().Name);
            return Answer.Unavailable;
        }
    }
}
