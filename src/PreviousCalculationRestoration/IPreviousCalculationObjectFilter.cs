using Platform.Campaigns.Processing.GeneralProcessing;

namespace Platform.Campaigns.Processing.PreviousCalculationRestoration;

/// <summary>
/// Drops from the calculation the objects that earlier calculations of the document already counted.
/// </summary>
public interface IPreviousCalculationObjectFilter : IProcessor;
