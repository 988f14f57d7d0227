using System.Collections.Concurrent;
using System.Text.Json.Nodes;
using Taltedex.Core.Offline;
using Taltedex.Core.Rpc;

namespace Taltedex.Core.PhoneCalls;
