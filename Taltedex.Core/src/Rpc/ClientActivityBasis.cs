namespace Taltedex.Core.Rpc;

/// <summary>Which kind of visual change the desktop reports to the backend, so the backend's
/// "is anything happening here right now?" answer stays honest: a real UI change
/// (System — a session selected, a pane opened, an action completed) counts as activity,
/// a passive page load (Page — a refresh, a periodic reconcile) does not, because otherwise
/// activity would bounce itself forever by just polling.</summary>
public enum ClientActivityBasis { System, Page }
