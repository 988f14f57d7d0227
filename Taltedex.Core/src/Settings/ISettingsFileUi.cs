/*
 * The file dialogs that settings backup relies on: confirm, save bytes under a name, pick a file,
 * and report failure or completion.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Taltedex.Core.Settings;

public interface ISettingsFileUi
{
    System.Threading.Tasks.Task<bool> ConfirmAsync(string title, string message, string action);
    System.Threading.Tasks.Task<bool> SaveAsync(string fileName, byte[] data);
    System.Threading.Tasks.Task<PickedSettingsFile> PickAsync();
    void Fail(string title, string reason);
    void Done(string title, string detail);
}
