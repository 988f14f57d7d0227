namespace IxdaZo.Shell;

/// <summary>A page that refreshes itself when the refresh keys are pressed while it is open.</summary>
public interface IKeyRefreshing
{
    void KeyRefresh();
}
