namespace Taltedex.Core.Gateways;

/// <summary>The rosters of the gateways not in use, per account key.</summary>
public interface IParkedRosters
{
    /// <summary>The parked roster; null when none is kept.</summary>
    IReadOnlyList<ParkedChat>? Read(string accountKey);
    void Write(string accountKey, IReadOnlyList<ParkedChat> chats);
    void Forget(string accountKey);
}
