/*
 * Does the same matching as the item-level filter, but compares whole groups and keys them by
 * branch only. Each current group that holds a unit of the kind is one current entry. Each
 * previous group that holds a relevant unit of the kind is one previous entry. Per branch, the
 * first min(current, previous) current groups are removed from the calculation.
 */
using Platform.Campaigns.Primitives;
using Platform.Campaigns.Primitives.Calculation;
using Platform.Campaigns.Primitives.Defs.Campaign.Tracks;
using Platform.Campaigns.Processing.Context;
using Platform.Campaigns.Processing.GeneralProcessing;
using System.Collections.Immutable;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Platform.Campaigns.Processing.PreviousCalculationRestoration
{
	public abstract class PreviousCalculationCommonDocumentObjectFilter<TDef, TDefFactory>
		: IPreviousCalculationObjectFilter, IProcessor
		where TDefFactory : DefFactory<TDef>, new()
	{
		#region public

		public Task ProcessAsync(Context.Context @in, CancellationToken ct = default)
		{
			//ограничиваем фильтр только в том случае, когда есть пересчет
			if (!@in.PreviousCalculations
				.Any())
			{
				return Task.CompletedTask;
			}

			//берем только те что есть в документе
			var documentEntries = @in.Calculation.Groups
				.Where(g => g.Units.Any(u => Singleton<TDefFactory>.Instance.Verify(u.SourceObject)))
				.Select(g => (g, g.Branch, IsCurrent: true))
				.ToImmutableArray();

			// A previous group counts once even if several of its units verify and are relevant,
			// because Any stops at the first match.
			var decrementalEntries = @in.PreviousCalculations
				.SelectMany(t => t.Blocks)
				.EnumerateAllUnitGroups()
				.Where(g => g.Units.Any(u => Singleton<TDefFactory>.Instance.Verify(u.SourceObject)
					&& SelectRelevant(Singleton<TDefFactory>.Instance.Construct(u.SourceObject), @in)))
				.Select(g => (g, g.Branch, IsCurrent: false))
				.ToImmutableArray();

			//это подлежит удалению (а также проверке, что положительных и неположительных записей одинаковое количество)
			var remainingEntries = Enumerable
				.Concat(documentEntries, decrementalEntries)
				.GroupBy(g => g.Branch);

			foreach (var entryGroup in remainingEntries)
			{
				var positiveCount = entryGroup.Count(g => g.IsCurrent);
				var negativeCount = entryGroup.Count(g => !g.IsCurrent);
				// For example, a branch with two current groups and two previous groups removes
				// both current groups, while two current groups and no previous ones give
				// removeCount 0 and both stay.
				var removeCount = int.Min(negativeCount, positiveCount);

				foreach (var entry in entryGroup.Where(g => g.IsCurrent))
				{
					if (removeCount == 0)
					{
						break;
					}

					@in.Calculation.Groups.Remove(entry.g);
					removeCount--;
				}
			}
			return Task.CompletedTask;
		}
		#endregion

		#region abstract

		protected abstract bool SelectRelevant(TDef def, Context.Context @in);

		#endregion
	}
}
