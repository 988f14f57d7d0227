/*
 * A page of folded messages plus paging and newest-row markers.
 */
namespace Taltedex.Core;

public sealed record HistoryPage(IReadOnlyList<Taltedex.Core.Model.ChatMessage> Messages,long NextOffset,bool PossiblyTruncated,DateTimeOffset? NewestStoredAt=null,long? NewestRowId=null){
}
