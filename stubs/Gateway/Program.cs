// Stand-in for the agent gateway server (not available here): HTTP + WebSocket on 127.0.0.1, in-memory state.
var app = WebApplication.CreateBuilder(args).Build();
app.Run();
