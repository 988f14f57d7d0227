using Taltedex.Core.Chat;

namespace Taltedex.Core.Composer;

/// <summary>What the queue needs from the chat it drains into (<see cref="ChatComposer"/>).</summary>
public interface IQueueHost
{
    /// <summary>True while a reply runs.</summary>
    bool Busy { get; }
    /// <summary>True while a running reply can still take a steer.</summary>
    bool CanSteerNow { get; }
    /// <summary>Sends one message; <paramref name="queued"/> when it drains from the lane.</summary>
    Task<SendOutcome> SendAsync(QueuedMessage message, bool queued);
    /// <summary>Stops the running reply, without waiting.</summary>
    void Stop();
    /// <summary>Shows the steer at once; returns the bubble's id.</summary>
    string BeginSteer(string shown);
    /// <summary>Steers the running reply; also whether steering is unsupported altogether.</summary>
    Task<(SteerOutcome, bool)> FinishSteerAsync(string localId, string text);
}
