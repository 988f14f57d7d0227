using System.Text.Json.Nodes;
using Taltedex.Core.Questions;
using Taltedex.Core.Rpc;

namespace Taltedex.Core.Kanban;
