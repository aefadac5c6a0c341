// Stand-ins for the events service's command and for the Cassandra serial-number storage, which
// are not published.
using MediatR;

namespace Platform.Events.Contracts.Event.Create
{
    /// <summary>
    /// Asks the events service to create an event for the customer.
    /// </summary>
    public class Command : IRequest
    {
        public string Id { get; set; } = string.Empty;

        public string CustomerId { get; set; } = string.Empty;

        public Guid PublisherId { get; set; }

        public string Type { get; set; } = string.Empty;

        public object? Definition { get; set; }
    }
}

namespace Platform.Campaigns.Storage.Cassandra.SerialNumber
{
    /// <summary>
    /// The serial numbers seen on receipts, kept in memory instead of Cassandra.
    /// </summary>
    public class Storage
    {
        private readonly List<(string SerialNumber, string Gtin, Guid DocumentId)> _records = [];

        public Task<(string, string, Guid)?> GetBySerialNumber(string serialNumber, string gtin, DateTime createdAt)
        {
            lock (_records)
            {
                var index = _records.FindIndex(r => r.SerialNumber == serialNumber && r.Gtin == gtin);
                return Task.FromResult(index < 0 ? null : ((string, string, Guid)?)_records[index]);
            }
        }

        public Task Insert(string serialNumber, string gtin, Guid documentId)
        {
            lock (_records)
                _records.Add((serialNumber, gtin, documentId));
            return Task.CompletedTask;
        }
    }
}
