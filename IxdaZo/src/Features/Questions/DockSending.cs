namespace IxdaZo.Features.Questions;

/// <summary>What the question dock has in flight: nothing, the answers, or a skip.</summary>
internal enum DockSending { Idle, Send, Skip }
