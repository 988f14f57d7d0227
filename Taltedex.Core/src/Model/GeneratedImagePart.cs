/*
 * Holds generated image info and its tool id as one chat part.
 */
using Taltedex.Core.Attachments;

namespace Taltedex.Core.Model;

public sealed record GeneratedImagePart(string ToolId, GeneratedImageInfo Image) : ChatPart;
