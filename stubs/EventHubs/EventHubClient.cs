// Stand-in for the Microsoft.Azure.EventHubs members that AMQPReader calls. That package is not
// served, so each member hands its work on to the served Azure.Messaging.EventHubs client. As in the
// real package, a client owns one connection that its receivers share, and closing it closes them.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Azure.Messaging.EventHubs;
using Azure.Messaging.EventHubs.Producer;

namespace Microsoft.Azure.EventHubs
{
    public class EventHubClient
    {
        private EventHubClient(string connectionString)
        {
            Connection = new EventHubConnection(connectionString);
        }

        internal EventHubConnection Connection { get; }

        public static EventHubClient CreateFromConnectionString(string connectionString)
        {
            if (string.IsNullOrEmpty(connectionString))
                throw new ArgumentException("The connection string is empty.", nameof(connectionString));

            return new EventHubClient(connectionString);
        }

        public async Task<EventHubRuntimeInformation> GetRuntimeInformationAsync()
        {
            await using EventHubProducerClient client = new(Connection);
            // Only PartitionIds is filled here, unlike the real EventHubRuntimeInformation, which
            // also carries the hub's path, its creation time and the partition count.
            return new EventHubRuntimeInformation { PartitionIds = await client.GetPartitionIdsAsync() };
        }

        public PartitionReceiver CreateReceiver(string consumerGroupName, string partitionId, EventPosition eventPosition) =>
            new(new global::Azure.Messaging.EventHubs.Primitives.PartitionReceiver(consumerGroupName, partitionId, eventPosition.Position, Connection));

        public Task CloseAsync() => Connection.CloseAsync();
    }

    public class EventHubRuntimeInformation
    {
        public string[] PartitionIds { get; set; }
    }

    public class EventPosition
    {
        private EventPosition(global::Azure.Messaging.EventHubs.Consumer.EventPosition position)
        {
            Position = position;
        }

        internal global::Azure.Messaging.EventHubs.Consumer.EventPosition Position { get; }

        public static EventPosition FromStart() => new(global::Azure.Messaging.EventHubs.Consumer.EventPosition.Earliest);

        public static EventPosition FromOffset(string offset, bool inclusive = false) =>
            new(global::Azure.Messaging.EventHubs.Consumer.EventPosition.FromOffset(offset, inclusive));
    }

    public class PartitionReceiver
    {
        private readonly global::Azure.Messaging.EventHubs.Primitives.PartitionReceiver m_receiver;

        internal PartitionReceiver(global::Azure.Messaging.EventHubs.Primitives.PartitionReceiver receiver)
        {
            m_receiver = receiver;
        }

        /// <summary>
        /// Returns null when no event arrived within <paramref name="waitTime"/>.
        /// </summary>
        public async Task<IEnumerable<EventData>> ReceiveAsync(int maxMessageCount, TimeSpan waitTime)
        {
            List<EventData> batch = (await m_receiver.ReceiveBatchAsync(maxMessageCount, waitTime, CancellationToken.None))
                .Select(received => new EventData(received))
                .ToList();

            return batch.Count > 0 ? batch : null;
        }

        public Task CloseAsync() => m_receiver.CloseAsync();
    }

    public class EventData
    {
        internal EventData(global::Azure.Messaging.EventHubs.EventData received)
        {
            Body = new ArraySegment<byte>(received.EventBody.ToArray());
            Properties = received.Properties;
            SystemProperties = received.SystemProperties.ToDictionary(property => property.Key, property => property.Value);
            SystemProperties["x-opt-offset"] = received.OffsetString;
            SystemProperties["x-opt-sequence-number"] = received.SequenceNumber;
            SystemProperties["x-opt-enqueued-time"] = received.EnqueuedTime.UtcDateTime;
        }

        public ArraySegment<byte> Body { get; }

        public IDictionary<string, object> Properties { get; }

        public Dictionary<string, object> SystemProperties { get; }
    }
}
