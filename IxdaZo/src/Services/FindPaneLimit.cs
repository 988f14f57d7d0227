/*
 * Applies a temporary width through caller-supplied delegates around an awaited observation, then
 * requires the unset state to return and runs a final check.
 */
using System;
using System.Threading.Tasks;

namespace IxdaZo.Services;

internal sealed record FindPaneLimit(object Unset, Func<object> ReadLocal, Action<double> Set, Action Clear)
{
    internal async Task UseAsync(double width, Func<Task> observe, Func<Task> checkRestored)
    {
        if (ReadLocal() != Unset)
            throw new InvalidOperationException("Find pane MaxWidth already owned; narrow geometry missing");
        try
        {
            Set(width);
            await observe();
        }
        finally
        {
            // The clear happens only when the local value still equals the width set here; any
            // other value stays in place and triggers the throw below.
            if (ReadLocal() is double current && current == width)
                Clear();
            if (ReadLocal() != Unset)
                throw new InvalidOperationException("Find pane MaxWidth changed ownership or was not restored");
            await checkRestored();
        }
    }
}
