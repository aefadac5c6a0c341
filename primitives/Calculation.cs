/*
 * Models the values that move through a campaign calculation. Objects taken from a document become
 * CalculationUnits, and these are bundled into CalculationUnitGroups, each tied to a pipeline
 * branch and a group type. ListWithDeclined lets a step reject elements without losing them: each
 * rejected element is kept beside its reasons, while every IList member works on the accepted
 * elements only. ProcessorResultElement records one campaign's outcome and copies each incoming
 * sequence into a list at construction, so later changes to those sources do not reach it.
 */
using Newtonsoft.Json;
using Platform.Campaigns.Primitives.Defs.Campaign;
using Platform.Campaigns.Primitives.Defs.Campaign.Tracks;
using Platform.Campaigns.Primitives.Defs.ExternalProcessing;

namespace Platform.Campaigns.Primitives.Calculation
{
    /// <summary>
    /// One object taken from a document: its quantity, its amount and the def it came from.
    /// </summary>
    public class CalculationUnit(decimal quantity, long amount, bool isAccountable, UntypedDef sourceObject)
    {
        public decimal Quantity { get; } = quantity;

        /// <summary>
        /// Amount is the only member that can change after construction; quantity, accountability
        /// and source def are fixed.
        /// </summary>
        public long Amount { get; set; } = amount;

        public bool IsAccountable { get; } = isAccountable;

        public UntypedDef SourceObject { get; } = sourceObject;
    }

    public class CalculationUnitGroup
    {
        /// <summary>
        /// Newtonsoft.Json deserializes through this constructor and binds units, branch and type
        /// by name. When type is missing it stays at its default, QuantitativeHomogeneous, the
        /// enum's first member.
        /// </summary>
        [JsonConstructor]
        public CalculationUnitGroup(IEnumerable<CalculationUnit> units, PipelineBranchType branch,
            CalculationUnitGroupType type = default)
        {
            // ToList enumerates the sequence once and gives the group its own list, so later
            // changes to the caller's collection do not show in Units.
            Units = units.ToList();
            Branch = branch;
            Type = type;
        }

        /// <summary>
        /// Wraps the one unit in a one-element collection and leaves Type at its default,
        /// QuantitativeHomogeneous.
        /// </summary>
        public CalculationUnitGroup(CalculationUnit unit, PipelineBranchType branch) : this([unit], branch)
        {
        }

        public IReadOnlyList<CalculationUnit> Units { get; }

        public PipelineBranchType Branch { get; }

        public CalculationUnitGroupType Type { get; }
    }

    public enum CalculationUnitGroupType
    {
        QuantitativeHomogeneous,
        QuantitativeHeterogeneous,
        GroupMaxWithEqualSignExceptComplimentaries,
        Skip
    }
}

namespace Platform.Campaigns.Primitives.Processing
{
    /// <summary>
    /// Record equality compares DeclineReasons by reference. Two declined entries with the same
    /// element and equal reason texts are therefore unequal unless they share one reason
    /// collection.
    /// </summary>
    public record DeclinedElement<T>(T Element, IEnumerable<string> DeclineReasons);

    /// <summary>
    /// A list of accepted elements that also keeps the declined ones, with their reasons, in the
    /// order they were declined. Everything but Declined sees the accepted elements only.
    /// </summary>
    public class ListWithDeclined<T> : IList<T>
    {
        private readonly List<T> _accepted = [];
        private readonly List<DeclinedElement<T>> _declined = [];

        public ListWithDeclined()
        {
        }

        /// <summary>
        /// Copies both lists into this instance's own lists. The elements are not cloned, so for
        /// reference types both instances point at the same objects.
        /// </summary>
        public ListWithDeclined(ListWithDeclined<T> source)
        {
            _accepted.AddRange(source._accepted);
            _declined.AddRange(source._declined);
        }

        public IEnumerable<DeclinedElement<T>> Declined => _declined;

        /// <summary>
        /// Moves an accepted element to Declined; an element that is not accepted is left as it is.
        /// </summary>
        public void Decline(T element, params IEnumerable<string> reasonCode)
        {
            // Remove uses default equality and takes out the first match only, so if an element
            // was accepted twice, one copy stays accepted. The reasons are copied to an array
            // here.
            if (_accepted.Remove(element))
                _declined.Add(new DeclinedElement<T>(element, reasonCode.ToArray()));
        }

        public void DeclineAll(IEnumerable<string> reasonCode)
        {
            // The accepted list is copied first because Decline removes from it; enumerating it
            // directly while it shrinks would throw. Every element gets the same reasons, and a
            // lazy reasonCode is enumerated once per element.
            foreach (var element in _accepted.ToArray())
                Decline(element, reasonCode);
        }

        public void AddRange(IEnumerable<T> elements) => _accepted.AddRange(elements);

        /// <summary>
        /// Elements are dropped without being recorded as declined. The ToArray snapshot lets this
        /// list itself be passed in without being changed while it is enumerated.
        /// </summary>
        public void RemoveRange(IEnumerable<T> elements)
        {
            foreach (var element in elements.ToArray())
                _accepted.Remove(element);
        }

        /// <summary>
        /// Unlike Remove and RemoveAt, Clear also empties the declined entries.
        /// </summary>
        public void Clear()
        {
            _accepted.Clear();
            _declined.Clear();
        }

        /// <summary>
        /// Declined entries are not counted, so an instance holding only declined elements reports
        /// 0.
        /// </summary>
        public int Count => _accepted.Count;

        public bool IsReadOnly => false;

        public T this[int index]
        {
            get => _accepted[index];
            set => _accepted[index] = value;
        }

        public void Add(T item) => _accepted.Add(item);

        public bool Contains(T item) => _accepted.Contains(item);

        public void CopyTo(T[] array, int arrayIndex) => _accepted.CopyTo(array, arrayIndex);

        public bool Remove(T item) => _accepted.Remove(item);

        public int IndexOf(T item) => _accepted.IndexOf(item);

        public void Insert(int index, T item) => _accepted.Insert(index, item);

        public void RemoveAt(int index) => _accepted.RemoveAt(index);

        public IEnumerator<T> GetEnumerator() => _accepted.GetEnumerator();

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>
    /// What one campaign gave for one document.
    /// </summary>
    public class ProcessorResultElement
    {
        public ProcessorResultElement(CampaignDef campaign, IEnumerable<TrackDef> previousCalculations,
            IEnumerable<string> declineReasons, IEnumerable<DeclinedElement<UntypedDef>> declinedObjects)
        {
            Campaign = campaign;
            PreviouslyCalculatedTracks = previousCalculations.ToList();
            DeclineReasons = declineReasons.ToList();
            DeclinedObjects = declinedObjects.ToList();
        }

        public ProcessorResultElement(CampaignDef campaign, IEnumerable<TrackDef> previousCalculations,
            IEnumerable<DeclinedElement<UntypedDef>> declinedObjects)
            : this(campaign, previousCalculations, [], declinedObjects)
        {
        }

        /// <summary>
        /// A result that carries only external processing requests; tracks, decline reasons and
        /// declined objects are all empty.
        /// </summary>
        public ProcessorResultElement(CampaignDef campaign,
            IEnumerable<ExternalProcessingUntypedDef> externalProcessingRequests)
            : this(campaign, [], [], [])
        {
            ExternalProcessingRequests = externalProcessingRequests.ToList();
        }

        /// <summary>
        /// ChangedTracks receives the accepted tracks and DeclinedTracks the declined ones with
        /// their reasons. Both are copied now, so later Decline calls on the passed list do not
        /// change this result.
        /// </summary>
        public ProcessorResultElement(CampaignDef campaign, IEnumerable<TrackDef> previousCalculations,
            ListWithDeclined<TrackDef> tracks, IEnumerable<string> declineReasons,
            IEnumerable<DeclinedElement<UntypedDef>> declinedObjects)
            : this(campaign, previousCalculations, declineReasons, declinedObjects)
        {
            ChangedTracks = tracks.ToList();
            DeclinedTracks = tracks.Declined.ToList();
        }

        public CampaignDef Campaign { get; }

        public IReadOnlyList<TrackDef> PreviouslyCalculatedTracks { get; }

        public IReadOnlyList<TrackDef> ChangedTracks { get; } = [];

        public IReadOnlyList<DeclinedElement<TrackDef>> DeclinedTracks { get; } = [];

        public IReadOnlyList<string> DeclineReasons { get; }

        public IReadOnlyList<DeclinedElement<UntypedDef>> DeclinedObjects { get; }

        public IReadOnlyList<ExternalProcessingUntypedDef> ExternalProcessingRequests { get; } = [];
    }
}
