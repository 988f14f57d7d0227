/*
 * Parses a gateway JSON node into the account's cloud machines, accepting snake_case or camelCase
 * keys and alternate field names for each value.
 */
namespace Taltedex.Core.Cloud;

using System.Text.Json.Nodes;

/// <summary>
/// The signed-in account's cloud machines.
/// </summary>
public sealed record CloudMachinesSnapshot(string? AccountId, bool LoggedIn, IReadOnlyList<CloudMachineAgent> Machines, bool Stale)
{
	public static CloudMachinesSnapshot Read(JsonNode node)
	{
		// Takes machines, else agents, else an empty list; entries that are not objects or have no
		// id are dropped.
		var machines = (J.Arr(node, "machines") ?? J.Arr(node, "agents") ?? new JsonArray()).Select(CloudMachineAgent.Read).OfType<CloudMachineAgent>().ToList();
		var account = J.Text(node, "account_id") ?? J.Text(node, "accountId");
		// With no logged-in flag, any parsed machine counts as logged in, so an empty list reads
		// as logged out.
		var loggedIn = J.Bool(node, "logged_in") ?? J.Bool(node, "loggedIn") ?? machines.Count > 0;

		return new CloudMachinesSnapshot(account, loggedIn, machines, J.Bool(node, "stale") ?? false);
	}
}

/// <summary>One cloud machine agent.</summary>
public sealed record CloudMachineAgent(string Id, string Name, string Status, string? Url, string? AccountId, string? OrgId)
{
	public static CloudMachineAgent? Read(JsonNode node)
	{
		if (node is not JsonObject body)
			return null;

		var id = J.Text(body, "agent_id") ?? J.Text(body, "id");
		if (string.IsNullOrEmpty(id))
			return null;

		// The name falls back to the id, and the status to unknown when neither key is present.
		return new CloudMachineAgent(
			id,
			J.Text(body, "name") ?? J.Text(body, "label") ?? id,
			J.Text(body, "status") ?? J.Text(body, "state") ?? "unknown",
			J.Text(body, "url") ?? J.Text(body, "gateway_url"),
			J.Text(body, "account_id") ?? J.Text(body, "accountId"),
			J.Text(body, "org_id") ?? J.Text(body, "orgId"));
	}
}
