using IxdaZo.Shell;

namespace IxdaZo.Features.Tasks;

public sealed partial class TasksPage : Microsoft.UI.Xaml.Controls.Page, IKeyRefreshing
{
}
