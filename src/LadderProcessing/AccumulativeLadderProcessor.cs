/*
 * Adds nothing of its own; the staged ladder base does all processing for accumulative ladder
 * definitions.
 */
using Platform.Campaigns.Primitives.Defs.Ladders.Accumulative;

namespace Platform.Campaigns.Processing.LadderProcessing
{
    public class AccumulativeLadderProcessor
        : StagedLadderProcessor<AccumulativeLadderDef, AccumulativeLadderDefFactory>
    {
    }
}
