namespace Taltedex.Core.Jobs;

using Taltedex.Core.Composer;

public sealed class JobModelPickerSession
{
    private readonly JobEditorModel model;

    internal JobModelPickerSession(JobEditorModel model) => this.model = model;

    public string Query { get; set; } = "";
    public bool Closed { get; private set; }

    public bool ShowsSearch => JobModelPicker.ShowsSearch(model.Providers);

    public JobModelPickerList List
        => JobModelPicker.List(model.Providers, model.ModelsState, model.Form.Model,
            model.UnlistedModel, Query);

    // A row choice sets the form's model and closes the picker; choosing the model
    // already set just closes it.
    public bool Choose(JobModelChoice choice)
    {
        // A session takes only one choice; later calls return false and change nothing.
        if (Closed) return false;
        Closed = true;
        // Re-picking the model already on the form skips SetModel, so the form isn't touched.
        if (model.Form.Model != choice) model.SetModel(choice);
        return true;
    }

    // The error page's Try Again button: refetch the catalog while staying open.
    public Task RetryAsync() => Closed ? Task.CompletedTask : model.ReloadModelsAsync();

    /// <summary>
    /// Closes without touching the form's model.
    /// </summary>
    public void Back() => Closed = true;
}
