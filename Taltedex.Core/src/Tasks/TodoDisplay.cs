/*
 * Enumerations for to-do close cards, ownership, tone, offer actions and list card menu rows,
 * where Divider is a menu row of its own.
 */
namespace Taltedex.Core.Tasks;

public enum TodoCloseCardState { Waiting, Done, Reopened, Kept, Gone, Settled }

public enum TodoWho { Me, Bot, Together }

public enum TodoTone { Plain, Ready, Working, NeedsYou, Overdue }

public enum TodoOfferAction { Accept, AcceptNoList, Decline, Undo }

/// <summary>One row in a list's card menu.</summary>
public enum TodoListMenuItem { EditList, Rename, MoveLeft, MoveRight, Divider, DeleteList }
