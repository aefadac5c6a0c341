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
    public record SerialNumberRecord(string SerialNumber, string Gtin, Guid DocumentId);

    /// <summary>
    /// The serial numbers seen on receipts, kept in the given list instead of Cassandra.
    /// </summary>
    public class Storage(List<SerialNumberRecord> records)
    {
        public Task<(string, string, Guid)?> GetBySerialNumber(string serialNumber, string gtin, DateTime createdAt)
        {
            lock (records)
            {
                var found = records.Find(r => r.SerialNumber == serialNumber && r.Gtin == gtin);
                return Task.FromResult(found is null ? null : ((string, string, Guid)?)(found.SerialNumber, found.Gtin, found.DocumentId));
            }
        }

        public Task Insert(string serialNumber, string gtin, Guid documentId)
        {
            lock (records)
                records.Add(new SerialNumberRecord(serialNumber, gtin, documentId));
            return Task.CompletedTask;
        }
    }
}
