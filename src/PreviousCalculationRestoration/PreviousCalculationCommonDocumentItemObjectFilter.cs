/*
 * Removes groups from the current calculation when their units of one object kind are matched by
 * units from previous calculations. Current and previous units become entries keyed by position
 * and branch. For each key, the code removes as many current groups as there are matched pairs.
 * Subclasses supply how a position is read from the constructed def, and which previous defs count
 * for this document.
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
	public abstract class PreviousCalculationCommonDocumentItemObjectFilter<TDef, TDefFactory>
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
				// With no previous calculation there is nothing to match against, so the
				// calculation is left unchanged.
				return Task.CompletedTask;
			}

			//берем только те что есть в документе
			var documentEntries = @in.Calculation.Groups
				.Where(g => g.Units.Any(u => Singleton<TDefFactory>.Instance.Verify(u.SourceObject)))
				.SelectMany(g => g.Units, (g, u) => (g, u))
				.Select(gu => (Position: GetPosition(Singleton<TDefFactory>.Instance.Construct(gu.u.SourceObject)), gu.u, gu.g, IsCurrent: true, gu.g.Branch))
				.ToImmutableArray();

			// Only previous units of this filter's object kind are constructed.
			var decrementalEntries = @in.PreviousCalculations
				.SelectMany(t => t.Blocks)
				.EnumerateAllUnitGroups()
				.SelectMany(g => g.Units, (g, u) => (g, u))
				.Where(gu => Singleton<TDefFactory>.Instance.Verify(gu.u.SourceObject))
				.Select(gu => (gu, def: Singleton<TDefFactory>.Instance.Construct(gu.u.SourceObject)))
				.Where(gu => SelectRelevant(gu.def, @in))
				.Select(gu => (Position: GetPosition(gu.def), gu.gu.u, gu.gu.g, IsCurrent: false, gu.gu.g.Branch))
				.ToImmutableArray();

			//это подлежит удалению (а также проверке, что положительных и неположительных записей одинаковое количество)
			var remainingEntries = Enumerable
				.Concat(documentEntries, decrementalEntries)
				.GroupBy(g => (g.Position, g.Branch));

			// Both source arrays are materialized before this loop, so removing groups from
			// Calculation.Groups below does not disturb the grouping being enumerated.
			foreach (var entryGroup in remainingEntries)
			{
				var positiveCount = entryGroup.Count(g => g.IsCurrent);
				var negativeCount = entryGroup.Count(g => !g.IsCurrent);
				// For example, a key with three current entries and one previous entry gives
				// removeCount 1, so only the group of the first current entry is removed.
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

		protected abstract uint GetPosition(TDef def);

		protected abstract bool SelectRelevant(TDef def, Context.Context @in);

		#endregion
	}
}
