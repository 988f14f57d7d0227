/*
 * A three-member action enum; Doctor is zero and the default.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Taltedex.Core.Insights;

public enum MaintenanceAction
{
    Doctor,
    SecurityAudit,
    Backup
}
