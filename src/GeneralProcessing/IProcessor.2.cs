namespace Platform.Campaigns.Processing.GeneralProcessing;

public interface IProcessor
{
    /// <summary>
    /// Runs one processing step against the shared context.
    /// </summary>
    Task ProcessAsync(Context.Context @in, CancellationToken ct = default);
}
