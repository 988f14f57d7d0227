using System.Runtime.InteropServices;
using static Taltedex.Core.Auth.SignIn;
using Taltedex.Core.Net;

namespace Taltedex.Core.Onboarding;

/// Which ways to sign in the form shows, from probing whatever has been typed.
public enum SignInWays { Both, Quavavan, Password }
