/*
 * Declares three private enums for the ProofWalks partial class; they hold no explicit values, so
 * each member's value counts up from zero in declaration order.
 */
namespace IxdaZo.Services;

internal static partial class ProofWalks
{
    private enum AboutGuard
    {
        DesktopWalk,
        FixtureClient,
        FixtureAddress,
        CurrentClient,
        DesktopStamp,
        CurrentWindow,
        PageThread,
        CurrentPage,
        PageLoaded,
        PageOwner,
        XamlRoot,
        Sheet,
        MarkedCategory,
        Search,
        OpenPopup,
        RouteMarker,
        OtherRouteMarker,
        DuplicateMarker,
        RouteTitle,
        DetailedLogRow,
        ExportRow,
        ImportRow,
        BackStack,
        BackControl,
        BackOwner,
        BackEnabled,
        BackUri,
        BackLabel
    }

    private enum AboutPane
    {
        Notice,
        Licenses,
        Detail,
        Category
    }

    /// <summary>
    /// Order sets the numbers, e.g. ObserveNotice is 0 and ObserveLoggingCategory is 9; inserting a
    /// member shifts every later value.
    /// </summary>
    private enum AboutPhase
    {
        ObserveNotice,
        NoticeToLicenses,
        ObserveLicenses,
        LicensesToDetail,
        ObserveLicensesDetail,
        ObserveLoggingDetail,
        LicensesDetailToCategory,
        LoggingDetailToCategory,
        ObserveLicensesCategory,
        ObserveLoggingCategory
    }
}
