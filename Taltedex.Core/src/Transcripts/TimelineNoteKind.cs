/*
 * Declares the three kinds a timeline note can take, defaulting to Words.
 */
using System.Text.Json;

namespace Taltedex.Core.Transcripts;

public enum TimelineNoteKind { Words, Hidden, Raw }
