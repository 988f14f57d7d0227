namespace Taltedex.Core.Browser;

/// <summary>A box the page shows that only a person can answer.</summary>
public enum BrowserPageDialogKind { Alert, Confirm, Prompt, Leave, Accounts, Signin, SigninError }
