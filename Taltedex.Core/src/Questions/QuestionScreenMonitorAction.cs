using System.Text.Json;
using System.Text.Json.Nodes;
using Taltedex.Core.Rpc;

namespace Taltedex.Core.Questions;
