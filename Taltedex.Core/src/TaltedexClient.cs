/*
 * Wraps one gateway session and the RPC connection the constructor builds and starts on it, with
 * the question center attached first. The bot roster is read over RPC under a one-at-a-time gate
 * and cached with its read time. Bot chats are found or created as hidden "Bot Chat" sessions, and
 * history pages come over HTTP and are folded into messages.
 */
using System.Text.Json.Nodes;
using System.Net.WebSockets;
using System.Text.Json;
using Taltedex.Core.Net;
using Taltedex.Core.Model;

namespace Taltedex.Core;

/// The facade Desktop holds: one gateway session plus its RPC connection.
public sealed class TaltedexClient : IAsyncDisposable
{
	/// <summary>
	/// Bumped atomically per history page and handed to the fold.
	/// </summary>
	int _pageSeq;
	bool _firstRead;
	Taltedex.Core.Voice.TaltedexMemoGateway? _memoGateway;
	public GatewaySession Session { get; }
	public Taltedex.Core.Rpc.RpcConnection Rpc { get; }
	public ITranscriptCache? Cache { get; }
	public Taltedex.Core.Questions.QuestionCenter Questions { get; }
	public string AccountId => Session.Account.Key;
	/// <summary>
	/// Serializes roster reads; see BotsAsync for how queued callers reuse a result.
	/// </summary>
	private readonly SemaphoreSlim _rosterGate=new(1,1);
	public Taltedex.Core.Chat.SentTitles SentTitles { get; init; } = new();//## per-client, not static, so a diagnostics client can't write into the GUI's sidebar
public TaltedexClient(GatewaySession session,ITranscriptCache? cache=null){Session=session;Cache=cache;Rpc=new(session);Questions=new(new Taltedex.Core.Questions.RpcQuestionTransport(Rpc,session));Questions.Attach(Rpc);Rpc.Start();}
public IReadOnlyList<Bot>? Bots{get;private set;}
public DateTimeOffset BotsReadAt{get;private set;}//## when Bots was last read off the wire
public event Action? BotsChanged;
public async Task<IReadOnlyList<Bot>> BotsAsync(CancellationToken ct=default)
{
 // Taken before waiting on the gate: if a read that finished after this moment is cached, the
 // queued caller returns it. Example: asked at t1, another read ends at t2>t1, so BotsReadAt>=t1
 // and the wire is skipped.
 var asked=DateTimeOffset.UtcNow;
 await _rosterGate.WaitAsync(ct);
 try
 {
  if(Bots is {} cached&&BotsReadAt>=asked)return cached;
  var bots=Roster.Parse(await Rpc.RequestAsync("profiles.list",new JsonObject(),TimeSpan.FromSeconds(120),ct));//## two-minute ceiling
  Bots=bots;BotsReadAt=DateTimeOffset.UtcNow;BotsChanged?.Invoke();
  return bots;
 }
 finally{_rosterGate.Release();}
}
/// <summary>
/// Warms the roster once in the background; errors are swallowed.
/// </summary>
public void StartFirstRead(){if(_firstRead)return;_firstRead=true;_=Task.Run(async()=>{try{await BotsAsync();}catch{}});}//## the first click never waits for the wire
public async Task<Sidebar> SessionsAsync(CancellationToken ct=default)
	{
		var root=await Session.GetJsonAsync("/api/profiles/sessions/sidebar",Sidebar.Query,ct:ct);
		return Sidebar.Parse(root);
	}
	/// <summary>
	/// Tries the canonical open id, then a listed session titled "Bot Chat" (hidden included, first
	/// 200), else creates a hidden one.
	/// </summary>
	public async Task<string?> BotChatIdAsync(Bot bot,CancellationToken ct=default)
	{
		var canonical=bot.Canonical;
		if(canonical!=null)return canonical.OpenId;

		var listed=J.Arr(await Rpc.RequestAsync("session.list",new JsonObject{["profile"]=bot.Name,["title"]="Bot Chat",["limit"]=200,["include_hidden"]=true},TimeSpan.FromSeconds(30),ct),"sessions");
		var existing=listed?.FirstOrDefault(s=>(J.Text(s,"root_title")??J.Text(s,"title"))=="Bot Chat");
if(existing!=null)return J.Text(existing,"resolved_id")??J.Text(existing,"id");
		var created=await SessionCreate.CallAsync(Rpc.RequestAsync,new JsonObject{["profile"]=bot.Name,["title"]="Bot Chat",["hidden"]=true,["follow_profile_config"]=true},bot.Name,TimeSpan.FromSeconds(60),ct:ct);
		var stored=J.Text(created,"stored_session_id")??J.Text(created,"session_id");
		var live=J.Text(created,"session_id");
		if(live!=null)
			try{await Rpc.RequestAsync("session.title",new JsonObject{["session_id"]=live,["title"]="Bot Chat",["profile"]=bot.Name},TimeSpan.FromSeconds(30),ct);}
			catch(GatewayException ex) when(ex.Message.Contains("already in use"))
			{
				// On a title clash the whole lookup reruns, listing sessions again.
				return await BotChatIdAsync(bot,ct);
			}
		return stored;
	}
	public async Task<HistoryPage> HistoryAsync(string profile,string storedId,int limit,long offset,CancellationToken ct=default)
	{
		var query=new List<KeyValuePair<string,string>>{new("profile",profile),new("limit",limit.ToString())};
		if(offset>0)query.Add(new("offset",offset.ToString()));
		query.Add(new("order","latest"));query.Add(new("include_compacted","true"));
		var root=await Session.GetJsonAsync("/api/sessions/"+Uri.EscapeDataString(storedId)+"/messages",query,ct:ct);
		var messages=J.Arr(root,"messages")??new();
		var pagination=J.Obj(root,"pagination");
		var returned=pagination?.Int("returned")??messages.Count;
		var actualOffset=pagination?.Int("offset")??offset;
		// Root flag, then pagination flag, then offset+returned<total, else returned*2>=limit:
		// with limit 50, 30 returned gives 60>=50, so more is assumed.
		var hasMore=root.Bool("has_more")??pagination?.Bool("has_more")??((root.Int("total")??pagination?.Int("total")) is {} total?actualOffset+returned<total:returned*2>=limit);
		// Otherwise the next page starts after the messages actually received.
		var next=root.Int("next_offset")??pagination?.Int("next_offset")??actualOffset+messages.Count;
		DateTimeOffset? newestStoredAt=null;long? newestRowId=null;
		foreach(var message in messages)
		{
			// Newest time and highest row id are tracked separately, so they can come from
			// different messages.
			if(message.UnixTime("timestamp") is {} stored&&(newestStoredAt is not {} retained||stored>retained))newestStoredAt=stored;
			if((message.Int("row_id")??message.Int("id")) is {} row&&(newestRowId is not {} held||row>held))newestRowId=row;
		}
		return new(Taltedex.Core.Chat.HistoryFold.Fold(messages,Interlocked.Increment(ref _pageSeq)),next,hasMore,newestStoredAt,newestRowId);
	}
	/// <summary>
	/// Built on first use, then shared by every chat opened here.
	/// </summary>
	public Taltedex.Core.Voice.TaltedexMemoGateway MemoGateway=>_memoGateway??=new Taltedex.Core.Voice.TaltedexMemoGateway(this);
	public Taltedex.Core.Sessions.LostSends? LostSends { get; init; }
	public Taltedex.Core.Chat.ChatSession OpenChat(string profile,string storedId,string title)=>new(this,profile,storedId,title){MemoGateway=MemoGateway,LostSends=LostSends};
/// <summary>
/// Questions goes before the RPC connection it is attached to, and the session, which Rpc was built
/// on, last.
/// </summary>
public async ValueTask DisposeAsync(){Questions.Dispose();await Rpc.DisposeAsync();Session.Dispose();}
}
