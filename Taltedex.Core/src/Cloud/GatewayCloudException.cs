/*
 * Builds exceptions from gateway error answers, keeping the HTTP status and any error code
 * alongside the message.
 */
namespace Taltedex.Core.Cloud;

using Taltedex.Core.Net;
using System.Text.Json.Nodes;

public sealed class GatewayCloudException(int status, string? code, string message) : Exception(message)
{
	public int Status { get; } = status;

	public string? Code { get; } = code;

	public static GatewayCloudException From(HttpAnswer answer)
	{
		if (answer.Json is JsonObject body)
		{
			// A detail object supplies both code and message; when its message is missing, the
			// generic status text is used but the code is kept.
			if (J.Obj(body, "detail") is { } detail)
				return new GatewayCloudException(answer.Status, J.Text(detail, "code"), J.Text(detail, "message") ?? $"The gateway answered {answer.Status}.");

			// A plain detail string becomes the message, with no code.
			if (J.Text(body, "detail") is { } text)
				return new GatewayCloudException(answer.Status, null, text);
		}

		return new GatewayCloudException(answer.Status, null, $"The gateway answered {answer.Status}.");
	}
}
