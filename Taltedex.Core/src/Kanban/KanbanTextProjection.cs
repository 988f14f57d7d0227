using System.Text.Json.Nodes;

namespace Taltedex.Core.Kanban;
