// Stand-in for the Azure Event Hubs service, for runs and tests on this machine. It speaks plain AMQP
// on 127.0.0.1 (no TLS), as the Azure.Messaging.EventHubs client expects of a connection string with
// UseDevelopmentEmulator=true. It keeps one event hub whose partitions hold events in order, each with
// an offset, a sequence number and an enqueued time; it takes the events from a folder (each file one
// event body, dealt to the partitions round robin, new files picked up while it runs) and pushes new
// events to receivers that still have credit. Its one consumer group is "$Default", as on a new event
// hub; a receiver of any other is refused. It counts the receivers that asked to attach and the
// connections that carry receivers and are still open. Nothing is kept when it stops.
//
// Usage: EventHubServer <port> <folder> [partition count, default 2]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Amqp;
using Amqp.Framing;
using Amqp.Listener;
using Amqp.Sasl;
using Amqp.Types;

namespace EventHubStandIn
{
    public sealed class EventHubServer : IDisposable
    {
        private readonly ContainerHost m_host;
        private readonly Partition[] m_partitions;
        private readonly HashSet<string> m_seenFiles = new();
        private readonly HashSet<Connection> m_connections = new();
        private readonly Timer m_folderTimer;
        private int m_nextPartition;
        private int m_receiverAttaches;

        public EventHubServer(int port, string folder, int partitionCount = 2)
        {
            Folder = folder;
            m_partitions = Enumerable.Range(0, partitionCount).Select(id => new Partition(id.ToString())).ToArray();

            m_host = new ContainerHost(new Uri($"amqp://127.0.0.1:{port}"));
            m_host.Listeners[0].SASL.EnableMechanism(new Symbol("MSSBCBS"), new AcceptingSaslProfile());
            // Every CBS put-token request is answered 202 without its token being read, so any key
            // or token passes, unlike Event Hubs, which checks the token against the hub's access
            // rules.
            m_host.RegisterRequestProcessor("$cbs", new RequestProcessor(_ => (202, null)));
            m_host.RegisterRequestProcessor("$management", new RequestProcessor(Read));
            m_host.RegisterLinkProcessor(new ReceiverLinkProcessor(this));
            m_host.Open();

            m_folderTimer = new Timer(_ => ScanFolder(), null, TimeSpan.Zero, TimeSpan.FromMilliseconds(250));
        }

        public string Folder { get; }

        /// <summary>Receivers that asked to attach, refused ones included.</summary>
        public int ReceiverAttaches => Volatile.Read(ref m_receiverAttaches);

        /// <summary>Connections that carried a receiver and are not closed yet.</summary>
        public int OpenConnections
        {
            get
            {
                lock (m_connections)
                    return m_connections.Count;
            }
        }

        public static void Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("Usage: EventHubServer <port> <folder> [partition count]");
                return;
            }

            Directory.CreateDirectory(args[1]);
            using EventHubServer server = new(int.Parse(args[0]), args[1], args.Length > 2 ? int.Parse(args[2]) : 2);
            Console.WriteLine($"Event hub stand-in on amqp://127.0.0.1:{args[0]}, reading {Path.GetFullPath(args[1])}; Ctrl+C stops it.");

            using ManualResetEventSlim stop = new();
            Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
            stop.Wait();
        }

        public void Dispose()
        {
            m_folderTimer.Dispose();
            m_host.Close();
        }

        private void ScanFolder()
        {
            lock (m_seenFiles)
            {
                if (!Directory.Exists(Folder))
                    return;

                foreach (string file in Directory.GetFiles(Folder).OrderBy(file => file, StringComparer.Ordinal))
                {
                    if (m_seenFiles.Contains(file))
                        continue;

                    byte[] body;

                    try
                    {
                        body = File.ReadAllBytes(file);
                    }
                    catch (IOException)
                    {
                        continue; // Still being written; read it on the next scan.
                    }

                    m_seenFiles.Add(file);
                    m_partitions[m_nextPartition++ % m_partitions.Length].Append(body);
                }
            }
        }

        private Partition FindPartition(string id) => m_partitions.FirstOrDefault(partition => partition.ID == id);

        private void Track(Connection connection)
        {
            lock (m_connections)
            {
                if (m_connections.Add(connection))
                    connection.AddClosedCallback((_, _) => { lock (m_connections) m_connections.Remove(connection); });
            }
        }

        // Answers the management READ requests for the event hub and for one partition.
        private (int, object) Read(Message request)
        {
            string type = request.ApplicationProperties?["type"] as string;
            string name = request.ApplicationProperties?["name"] as string;

            if (type == "com.microsoft:eventhub")
            {
                // created_at is the time of this request, unlike Event Hubs, which reports when
                // the hub was created.
                return (200, new Map
                {
                    ["name"] = name,
                    ["created_at"] = DateTime.UtcNow,
                    ["partition_ids"] = m_partitions.Select(partition => partition.ID).ToArray()
                });
            }

            if (type == "com.microsoft:partition" && FindPartition(request.ApplicationProperties["partition"] as string) is Partition found)
                return (200, found.Describe(name));

            return (404, null);
        }

        private sealed class Partition
        {
            private readonly List<Event> m_events = new();
            private TaskCompletionSource m_appended = new(TaskCreationOptions.RunContinuationsAsynchronously);
            private long m_nextOffset;

            public Partition(string id)
            {
                ID = id;
            }

            public string ID { get; }

            public void Append(byte[] body)
            {
                TaskCompletionSource appended;

                lock (m_events)
                {
                    m_events.Add(new Event(body, m_nextOffset.ToString(), m_events.Count, DateTime.UtcNow));
                    m_nextOffset += body.Length;

                    appended = m_appended;
                    m_appended = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                }

                appended.SetResult();
            }

            public Map Describe(string hubName)
            {
                lock (m_events)
                {
                    Event last = m_events.LastOrDefault();

                    return new Map
                    {
                        ["name"] = hubName,
                        ["partition"] = ID,
                        ["begin_sequence_number"] = 0L,
                        ["last_enqueued_sequence_number"] = (long)m_events.Count - 1,
                        ["last_enqueued_offset"] = last?.Offset ?? "-1",
                        ["last_enqueued_time_utc"] = last?.EnqueuedTime ?? DateTime.MinValue,
                        ["is_partition_empty"] = m_events.Count == 0
                    };
                }
            }

            /// <summary>
            /// Which events a receiver's selector filter asks for, e.g. "amqp.annotation.x-opt-offset > 120",
            /// "amqp.annotation.x-opt-sequence-number >= 4" or "amqp.annotation.x-opt-offset > @latest".
            /// </summary>
            public Func<Event, bool> Select(string filter)
            {
                Match match = Regex.Match(filter ?? "", @"amqp\.annotation\.(?<field>x-opt-offset|x-opt-sequence-number|x-opt-enqueued-time)\s*(?<op>>=|>)\s*'?(?<value>[^']*)'?");

                if (!match.Success)
                    return _ => true;

                string value = match.Groups["value"].Value.Trim();

                if (value == "@latest")
                {
                    lock (m_events)
                    {
                        long next = m_events.Count;
                        return queued => queued.SequenceNumber >= next;
                    }
                }

                long bound = long.Parse(value);
                bool inclusive = match.Groups["op"].Value == ">=";
                string field = match.Groups["field"].Value;

                return queued =>
                {
                    long position = field switch
                    {
                        "x-opt-offset" => long.Parse(queued.Offset),
                        "x-opt-sequence-number" => queued.SequenceNumber,
                        _ => new DateTimeOffset(queued.EnqueuedTime).ToUnixTimeMilliseconds()
                    };

                    return inclusive ? position >= bound : position > bound;
                };
            }

            /// <summary>
            /// The event at the index, waiting up to a second for it to arrive; null when none came.
            /// </summary>
            public async Task<Event> GetAsync(int index)
            {
                Task appended;

                lock (m_events)
                {
                    if (index < m_events.Count)
                        return m_events[index];

                    appended = m_appended.Task;
                }

                await Task.WhenAny(appended, Task.Delay(1000));

                lock (m_events)
                    return index < m_events.Count ? m_events[index] : null;
            }
        }

        private sealed record Event(byte[] Body, string Offset, long SequenceNumber, DateTime EnqueuedTime)
        {
            public Message ToMessage()
            {
                Message message = new() { BodySection = new Data { Binary = Body }, MessageAnnotations = new MessageAnnotations() };
                message.MessageAnnotations[new Symbol("x-opt-offset")] = Offset;
                message.MessageAnnotations[new Symbol("x-opt-sequence-number")] = SequenceNumber;
                message.MessageAnnotations[new Symbol("x-opt-enqueued-time")] = EnqueuedTime;
                return message;
            }
        }

        // Accepts the client's MSSBCBS mechanism without a check, the way ANONYMOUS would.
        private sealed class AcceptingSaslProfile : SaslProfile
        {
            public AcceptingSaslProfile() : base(new Symbol("MSSBCBS"))
            {
            }

            protected override ITransport UpgradeTransport(ITransport transport) => transport;

            protected override DescribedList GetStartCommand(string hostname) => null;

            protected override DescribedList OnCommand(DescribedList command) =>
                command is SaslInit ? new SaslOutcome { Code = SaslCode.Ok } : null;
        }

        // Answers each request with a status code and an optional AmqpValue body.
        private sealed class RequestProcessor : IRequestProcessor
        {
            private readonly Func<Message, (int StatusCode, object Body)> m_answer;

            public RequestProcessor(Func<Message, (int, object)> answer)
            {
                m_answer = answer;
            }

            public int Credit => 100;

            public void Process(RequestContext requestContext)
            {
                (int statusCode, object body) = m_answer(requestContext.Message);

                Message response = new()
                {
                    ApplicationProperties = new ApplicationProperties
                    {
                        ["status-code"] = statusCode,
                        ["status-description"] = statusCode < 300 ? "OK" : "Not found"
                    }
                };

                if (body is not null)
                    response.BodySection = new AmqpValue { Value = body };

                requestContext.Complete(response);
            }
        }

        // Attaches each receiver to its partition at "/<hub>/ConsumerGroups/<group>/Partitions/<id>".
        private sealed class ReceiverLinkProcessor : ILinkProcessor
        {
            private static readonly Symbol SelectorFilter = new("apache.org:selector-filter:string");
            private readonly EventHubServer m_server;

            public ReceiverLinkProcessor(EventHubServer server)
            {
                m_server = server;
            }

            public void Process(AttachContext attachContext)
            {
                // Link properties are not read, so an owner level has no effect and any number of
                // receivers share a partition, unlike Event Hubs, where a receiver with a higher
                // owner level shuts out the others.
                Source source = attachContext.Attach.Source as Source;
                Match address = Regex.Match(source?.Address ?? "", "^/?[^/]+/ConsumerGroups/(?<group>[^/]+)/Partitions/(?<id>[^/]+)$", RegexOptions.IgnoreCase);
                Partition partition = address.Success && address.Groups["group"].Value.Equals("$Default", StringComparison.OrdinalIgnoreCase)
                    ? m_server.FindPartition(address.Groups["id"].Value)
                    : null;

                Interlocked.Increment(ref m_server.m_receiverAttaches);
                m_server.Track(attachContext.Link.Session.Connection);

                // The listener side holds the opposite role to the client, so a true role means
                // the client attached as a sender; such links are refused as not found, unlike
                // Event Hubs, which accepts senders to a partition.
                if (attachContext.Link.Role || partition is null)
                {
                    attachContext.Complete(new Error(ErrorCode.NotFound) { Description = $"The messaging entity '{source?.Address}' could not be found." });
                    return;
                }

                object filter = source.FilterSet?[SelectorFilter];
                string expression = filter is DescribedValue described ? described.Value as string : filter as string;
                PartitionSource messageSource = new(partition, partition.Select(expression));
                attachContext.Complete(new SourceLinkEndpoint(messageSource, attachContext.Link), 0);
            }
        }

        // Sends one receiver the events of its partition in order, those its filter selects.
        private sealed class PartitionSource : IMessageSource
        {
            private readonly Partition m_partition;
            private readonly Func<Event, bool> m_selects;
            private int m_next;

            public PartitionSource(Partition partition, Func<Event, bool> selects)
            {
                m_partition = partition;
                m_selects = selects;
            }

            public async Task<ReceiveContext> GetMessageAsync(ListenerLink link)
            {
                Event next = await m_partition.GetAsync(m_next);

                while (next is not null && !m_selects(next))
                    next = await m_partition.GetAsync(++m_next);

                if (next is null)
                    return null;

                m_next++;
                return new ReceiveContext(link, next.ToMessage());
            }

            public void DisposeMessage(ReceiveContext receiveContext, DispositionContext dispositionContext) => dispositionContext.Complete();
        }
    }
}
