/*
 * Enumerations for transcript rendering and errors: link targets, math runs, page cards, diff
 * preview lines, step glyphs, table alignment, tool call layout and turn failures. Each defaults
 * to its first member, and reordering members changes their numeric values.
 */
namespace Taltedex.Core.Transcripts;

public enum LinkTargetKind { Page, System, File, Loopback, Refused }

public enum MathRunKind { Picture, Readable, Source }

public enum PageCardArrival { Ignore, Show, Failed, KeepOld }

public enum PageCardPictureStep { Wait, ShowCached, Load }

public enum PreviewLineKind { Added, Removed, Context }

public enum SessionProblemPrimary { ChooseModel, TryAgain, NewChat }

public enum StepGlyph { File, Explore, Terminal, Other, Thinking, Worked, Subagent }

public enum TableAlignment { Left, Center, Right }

public enum ToolCallStyle { Rows, Line, Bottom, Bubbles, Header }

public enum ToolCallsAfterReply { Keep, Hide }

public enum TurnErrorKind { UsageLimit, AnotherWindow, ModelStart, GatewayBusy, CutOff, Billing, BadApiKey, ProviderDown, ModelGone }

public enum TurnErrorPrimary { Retry, ChooseModel, NewChat }
