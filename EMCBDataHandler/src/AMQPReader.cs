/*
 * Reads JSON messages from every partition of an Azure Event Hub, passes each recognized section
 * to EMCBDataProcessor, and stores the last handled offset per partition in a SQLite Checkpoint
 * table so a later run resumes after it. RunAsync gets the connection string, lists the partitions
 * and runs one ReceiveAsync loop per partition until StopAsync cancels their shared token. Each
 * received event is first queued to EventDataLogger, which writes it to a text file on one
 * background drain, then parsed by ParseAsync and checkpointed. StopAsync waits for the run to end
 * and for queued logs to be written. Only one run may be active at a time; m_cancel guards this.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using EMCBDataHandler.Model.Telemetry;
using EMCBDataHandler.Model.Waveform;
using EMCBDataHandler.Util;
using Microsoft.Azure.EventHubs;
using Microsoft.Data.Sqlite;

namespace EMCBDataHandler
{
    public class AMQPReader
    {
        #region [ Members ]

        // Fields
        private Func<Task> m_cancel;

        #endregion

        #region [ Constructors ]

        /// <summary>
        /// The connection factory is called once per checkpoint read, write or reset, and each
        /// connection is disposed after that one use.
        /// </summary>
        public AMQPReader(Func<SqliteConnection> connectionFactory, Configurator configurator, EMCBDataProcessor dataProcessor)
        {
            ConnectionFactory = connectionFactory;
            Configurator = configurator;
            DataProcessor = dataProcessor;
            DebugLogger = new EventDataLogger();
        }

        #endregion

        #region [ Properties ]

        /// <summary>
        /// Comparing m_cancel with null and writing back null is an atomic read. m_cancel is
        /// non-null only between a successful start in RunAsync and the end of its finally block.
        /// </summary>
        public bool IsRunning => Interlocked.CompareExchange(ref m_cancel, null, null) != null;

        private Func<SqliteConnection> ConnectionFactory { get; }
        private Configurator Configurator { get; }
        private EMCBDataProcessor DataProcessor { get; }
        private EventDataLogger DebugLogger { get; }

        #endregion

        #region [ Methods ]

        public async Task RunAsync()
        {
            // Completes only in the finally block, so a StopAsync caller waits until every
            // receiver and the client are closed.
            TaskCompletionSource<object> taskCompletionSource = new TaskCompletionSource<object>();

            using (CancellationTokenSource cancellationTokenSource = new CancellationTokenSource())
            {
                CancellationToken cancellationToken = cancellationTokenSource.Token;
                // Makes the stop delegate cancel the token at most once, even when StopAsync is
                // called several times or from several threads.
                int cancelled = 0;

                // Installs the stop delegate only if no run holds m_cancel. A second concurrent
                // RunAsync finds it non-null and throws before it opens any client.
                if (Interlocked.CompareExchange(ref m_cancel, () =>
                {
                    if (Interlocked.Exchange(ref cancelled, 1) == 0)
                        cancellationTokenSource.Cancel();

                    // Every call, including repeats, returns the same task, so all callers wait
                    // for the same shutdown.
                    return taskCompletionSource.Task;
                }, null) != null)
                {
                    throw new InvalidOperationException("Unable to start AMQP reader because it is already running.");
                }

                EventHubClient eventHubClient = null;

                try
                {
                    // Cancellation here or in any receive loop ends as an
                    // OperationCanceledException, which the empty catch below absorbs, so RunAsync
                    // completes normally after a stop.
                    string connectionString = await Configurator.GetServiceBusEndpointConnectionStringAsync(cancellationToken);
                    eventHubClient = EventHubClient.CreateFromConnectionString(connectionString);

                    // Get list of partition IDs for the EventHub.
                    EventHubRuntimeInformation eventHubInfo = await eventHubClient.GetRuntimeInformationAsync();
                    string[] partitions = eventHubInfo.PartitionIds;

                    // Create a task for receiving each partition.
                    IEnumerable<Task> receive = partitions.Select(partitionID => ReceiveAsync(eventHubClient, partitionID, cancellationToken));

                    // Finishes only when all partition loops have ended. Each loop ends on
                    // cancellation, or when an exception other than OperationCanceledException
                    // escapes its retry loop, for example one raised from ReadCheckpointAsync or
                    // CreateReceiver.
                    await Task.WhenAll(receive);
                }
                catch (OperationCanceledException)
                {
                }
                finally
                {
                    // The client's connection is closed with the run, so each run opens its own.
                    await (eventHubClient?.CloseAsync() ?? Task.CompletedTask);

                    // Clears the guard before completing the task, so when StopAsync returns,
                    // IsRunning is false and RunAsync can be started again.
                    Interlocked.Exchange(ref m_cancel, null);
                    taskCompletionSource.SetResult(null);
                }
            }
        }

        public async Task StopAsync()
        {
            // When nothing is running, m_cancel is null and only the logger wait below applies.
            await (m_cancel?.Invoke() ?? Task.CompletedTask);
            // Waits for the drain task that is current at this moment, so events already queued by
            // the finished run are written before StopAsync returns.
            await DebugLogger.WhenComplete();
        }

        /// <summary>
        /// Removes every stored offset. Each partition then starts from its first retained event
        /// the next time ReceiveAsync opens it, because ReadCheckpointAsync returns null.
        /// </summary>
        public async Task ResetAllCheckpointsAsync(CancellationToken cancellationToken = default)
        {
            await using SqliteConnection connection = ConnectionFactory();
            await connection.OpenAsync(cancellationToken);
            // Ensures the table exists, so the DELETE does not fail on a fresh database.
            await CreateTableAsync(connection, cancellationToken);

            await using SqliteCommand command = connection.CreateCommand();
            command.CommandText = "DELETE FROM Checkpoint";
            await command.ExecuteNonQueryAsync(cancellationToken);
        }

        private async Task ReceiveAsync(EventHubClient eventHubClient, string partitionID, CancellationToken cancellationToken)
        {
            string consumerGroup = await Configurator.GetEventHubConsumerGroupAsync(cancellationToken);
            string offset = await ReadCheckpointAsync(partitionID, cancellationToken);

            // With inclusive false the receiver starts after the stored offset, so the last
            // checkpointed event is not processed again. Without a checkpoint the partition is
            // read from the start.
            EventPosition eventPosition = (offset != null)
                ? EventPosition.FromOffset(offset, false)
                : EventPosition.FromStart();

            PartitionReceiver receiver = eventHubClient.CreateReceiver(consumerGroup, partitionID, eventPosition);
            int maxMessageCount = await Configurator.GetReceiverMaxMessageCountAsync(cancellationToken);

            // The receiver is closed however the loop ends, so no link stays open after the run.
            try
            {
                while (!cancellationToken.IsCancellationRequested)
                {
                    try
                    {
                        // Waits at most one second. A null result means no events arrived in that
                        // time, and the loop checks the token again.
                        IEnumerable<EventData> eventDataBatch = await receiver.ReceiveAsync(maxMessageCount, TimeSpan.FromSeconds(1d));

                        if (eventDataBatch is null)
                            continue;

                        foreach (EventData eventData in eventDataBatch)
                        {
                            // Stops mid-batch on cancellation. Events not yet reached are not
                            // checkpointed, so the next run starts from them.
                            if (cancellationToken.IsCancellationRequested)
                                break;

                            try
                            {
                                // Logging only enqueues; file writing happens on the logger's
                                // background task and does not delay parsing.
                                DebugLogger.Log(eventData);
                                byte[] rawData = eventData.Body.Array;

                                if (rawData != null)
                                {
                                    string data = Encoding.UTF8.GetString(rawData);
                                    // ParseAsync absorbs its own parse and processing failures and
                                    // reports them to ProcessErrorAsync, so a malformed message
                                    // still reaches the checkpoint below and is not read again.
                                    await ParseAsync(data, cancellationToken);

                                    // The checkpoint is written after each event is processed, one
                                    // database round trip per event. A restart therefore repeats
                                    // at most the event that was being processed when the run
                                    // stopped.
                                    if (eventData.SystemProperties["x-opt-offset"].ToString() is string newOffset)
                                        await CheckpointAsync(partitionID, newOffset, cancellationToken);
                                }
                            }
                            catch (OperationCanceledException)
                            {
                                // Only cancellation leaves the per-event loop. Any other exception
                                // for a single event is dropped, and that event's offset is not
                                // checkpointed.
                                throw;
                            }
                            catch
                            {
                            }
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        // Same rule for the whole batch: only cancellation leaves the loop, and any
                        // other error is reported and the receive retried a second later.
                        throw;
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"AMQPReader: receiving from partition {partitionID} failed: {ex.Message}");
                        // The delay observes the token, so a stop during the pause ends the loop
                        // through OperationCanceledException.
                        await Task.Delay(TimeSpan.FromSeconds(1d), cancellationToken);
                    }
                }
            }
            finally
            {
                // Runs on every exit path; a receiver creation failure above happens before this
                // try, so there is nothing to close then.
                await receiver.CloseAsync();
            }
        }

        /// <summary>
        /// Sections are handled in this order: device, accelerometer, thermometer, evse, evse-mb1,
        /// then meter telemetry and meter waveform. A message may carry several of them, and each
        /// one present is processed. Any exception sends the whole raw message to ProcessErrorAsync
        /// under the agent name "Unknown". Sections processed before the failure stay processed.
        /// For example, a message with device telemetry and a meter events node lacking
        /// waveformCaptured has its device data processed, then GetProperty throws and the full
        /// message is reported as an error.
        /// </summary>
        private async Task ParseAsync(string message, CancellationToken cancellationToken)
        {
            try
            {
                using JsonDocument messageDoc = JsonDocument.Parse(message);
                JsonElement root = messageDoc.RootElement;

                // Parse agent ID.
                JsonElement idAgentNode = root.GetProperty("idAgent");
                string agentID = idAgentNode.GetString();

                if (root.TryGetProperty("device", out JsonElement deviceNode) && deviceNode.TryGetProperty("telemetry", out JsonElement deviceTelemetryNode))
                    await ProcessDeviceTelemetryAsync(agentID, deviceTelemetryNode.ToString(), cancellationToken);

                if (root.TryGetProperty("accelerometer", out JsonElement axlNode) && axlNode.TryGetProperty("telemetry", out JsonElement axlTelemetryNode))
                    await ProcessAccelerometerTelemetryAsync(agentID, axlTelemetryNode.ToString(), cancellationToken);

                if (root.TryGetProperty("thermometer", out JsonElement thermNode) && thermNode.TryGetProperty("telemetry", out JsonElement thermTelemetryNode))
                    await ProcessThermometerTelemetryAsync(agentID, thermTelemetryNode.ToString(), cancellationToken);

                if (root.TryGetProperty("evse", out JsonElement evseNode) && evseNode.TryGetProperty("telemetry", out JsonElement evseTelemetryNode))
                    await ProcessEVSETelemetryAsync(agentID, evseTelemetryNode.ToString(), cancellationToken);

                if (root.TryGetProperty("evse-mb1", out JsonElement evseMB1Node) && evseMB1Node.TryGetProperty("telemetry", out JsonElement evseMB1TelemetryNode))
                    await ProcessEVSEMB1TelemetryAsync(agentID, evseMB1TelemetryNode.ToString(), cancellationToken);

                if (root.TryGetProperty("meter", out JsonElement meterNode))
                {
                    if (meterNode.TryGetProperty("telemetry", out JsonElement meterTelemetryNode))
                        await ProcessMeterTelemetryAsync(agentID, meterTelemetryNode.ToString(), cancellationToken);

                    if (meterNode.TryGetProperty("events", out JsonElement meterEventsNode))
                        await ProcessMeterWaveformAsync(agentID, meterEventsNode.GetProperty("waveformCaptured").ToString(), cancellationToken);
                }
            }
            catch
            {
                await DataProcessor.ProcessErrorAsync("Unknown", message, cancellationToken);
            }
        }

        private async Task ProcessDeviceTelemetryAsync(string agentID, string data, CancellationToken cancellationToken)
        {
            // Deserialized with default options, so JSON property names must match the model's
            // property names exactly in case. The other section handlers map camel-case names
            // instead.
            DeviceTelemetry deviceTelemetry = JsonSerializer.Deserialize<DeviceTelemetry>(data);
            await DataProcessor.ProcessAsync(agentID, deviceTelemetry, cancellationToken);
        }

        private async Task ProcessAccelerometerTelemetryAsync(string agentID, string data, CancellationToken cancellationToken)
        {
            // The camel-case policy maps JSON names such as "value" to .NET properties such as
            // Value.
            JsonSerializerOptions options = new JsonSerializerOptions() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
            AccelerometerTelemetry axlTelemetry = JsonSerializer.Deserialize<AccelerometerTelemetry>(data, options);
            await DataProcessor.ProcessAsync(agentID, axlTelemetry, cancellationToken);
        }

        private async Task ProcessThermometerTelemetryAsync(string agentID, string data, CancellationToken cancellationToken)
        {
            JsonSerializerOptions options = new JsonSerializerOptions() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
            ThermometerTelemetry thermTelemetry = JsonSerializer.Deserialize<ThermometerTelemetry>(data, options);
            await DataProcessor.ProcessAsync(agentID, thermTelemetry, cancellationToken);
        }

        private async Task ProcessMeterTelemetryAsync(string agentID, string data, CancellationToken cancellationToken)
        {
            JsonSerializerOptions options = new JsonSerializerOptions() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
            MeterTelemetry meterTelemetry = JsonSerializer.Deserialize<MeterTelemetry>(data, options);
            await DataProcessor.ProcessAsync(agentID, meterTelemetry, cancellationToken);
        }

        private async Task ProcessEVSETelemetryAsync(string agentID, string data, CancellationToken cancellationToken)
        {
            JsonSerializerOptions options = new JsonSerializerOptions() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
            EVSETelemetry evseTelemetry = JsonSerializer.Deserialize<EVSETelemetry>(data, options);
            await DataProcessor.ProcessAsync(agentID, evseTelemetry, cancellationToken);
        }

        private async Task ProcessEVSEMB1TelemetryAsync(string agentID, string data, CancellationToken cancellationToken)
        {
            JsonSerializerOptions options = new JsonSerializerOptions() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
            EVSEMB1Telemetry evseTelemetry = JsonSerializer.Deserialize<EVSEMB1Telemetry>(data, options);
            await DataProcessor.ProcessAsync(agentID, evseTelemetry, cancellationToken);
        }

        private async Task ProcessMeterWaveformAsync(string agentID, string data, CancellationToken cancellationToken)
        {
            JsonSerializerOptions options = new JsonSerializerOptions() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
            MeterWaveform meterWaveform = JsonSerializer.Deserialize<MeterWaveform>(data, options);
            await DataProcessor.ProcessAsync(agentID, meterWaveform, cancellationToken);
        }

        #region [ Event hub checkpointer ]

        // Create checkpoint table if not exists.
        private Func<SqliteConnection, CancellationToken, Task> CreateTableAsync { get; } = new Func<Func<SqliteConnection, CancellationToken, Task>>(() =>
        {
            // Lives in the closure of this immediately invoked factory, so each AMQPReader
            // instance has its own flag. After the first successful CREATE the later calls skip
            // the database.
            bool isTableCreated = false;

            return async (SqliteConnection connection, CancellationToken cancellationToken) =>
            {
                // The flag is not synchronized, so partition loops starting together may each
                // issue the CREATE. IF NOT EXISTS makes those repeats harmless.
                if (isTableCreated)
                    return;

                await using SqliteCommand command = connection.CreateCommand();
                // The UNIQUE constraint on PartitionID is what the ON CONFLICT clause in
                // CheckpointAsync targets, keeping one row per partition.
                command.CommandText = "CREATE TABLE IF NOT EXISTS Checkpoint(ID INTEGER PRIMARY KEY, PartitionID TEXT UNIQUE, Offset TEXT)";
                await command.ExecuteNonQueryAsync(cancellationToken);
                isTableCreated = true;
            };
        })();

        private async Task<string> ReadCheckpointAsync(string partitionID, CancellationToken cancellationToken)
        {
            await using SqliteConnection connection = ConnectionFactory();
            await connection.OpenAsync(cancellationToken);
            await CreateTableAsync(connection, cancellationToken);

            await using SqliteCommand command = connection.CreateCommand();
            command.CommandText = "SELECT Offset FROM Checkpoint WHERE PartitionID = @partitionID";
            command.Parameters.AddWithValue("@partitionID", partitionID);
            // ExecuteScalarAsync returns null when the partition has no row, and the cast keeps
            // that null, which selects the start position in ReceiveAsync.
            return (string)await command.ExecuteScalarAsync(cancellationToken);
        }

        private async Task CheckpointAsync(string partitionID, string offset, CancellationToken cancellationToken)
        {
            await using SqliteConnection connection = ConnectionFactory();
            await connection.OpenAsync(cancellationToken);
            await CreateTableAsync(connection, cancellationToken);

            await using SqliteCommand command = connection.CreateCommand();
            // Upsert: inserts the first offset for a partition and overwrites it afterwards.
            command.CommandText = "INSERT INTO Checkpoint(PartitionID, Offset) VALUES(@partitionID, @offset) ON CONFLICT(PartitionID) DO UPDATE SET Offset = @offset";
            command.Parameters.AddWithValue("@partitionID", partitionID);
            command.Parameters.AddWithValue("@offset", offset);
            await command.ExecuteNonQueryAsync(cancellationToken);
        }

        #endregion

        #endregion

        #region [ Types ]

        /// <summary>
        /// Writes each received event to its own file without blocking the receive loops. Callers
        /// enqueue, and at most one background drain runs at a time, tracked by m_loggingTask.
        /// </summary>
        private class EventDataLogger
        {
            public void Log(EventData eventData)
            {
                Queue.Enqueue(eventData);
                TryStartLogging();
            }

            /// <summary>
            /// Returns a snapshot of the current drain. Events logged after this call may be
            /// written by a later drain that the returned task does not cover.
            /// </summary>
            public Task WhenComplete() => m_loggingTask;

            private void TryStartLogging()
            {
                // Comparing with the completed task and writing back the same value is an atomic
                // read. An incomplete task means a drain is running and will dequeue the new item
                // itself.
                Task localTask = Interlocked.CompareExchange(ref m_loggingTask, Task.CompletedTask, Task.CompletedTask);

                if (!localTask.IsCompleted)
                    return;

                TaskCompletionSource<object> newTask = new TaskCompletionSource<object>();
                // Only the caller whose swap succeeds starts a drain. A concurrent caller that
                // lost the race returns, since the winner's drain will empty the queue.
                Task previousTask = Interlocked.CompareExchange(ref m_loggingTask, newTask.Task, localTask);

                if (!ReferenceEquals(previousTask, localTask))
                    return;

                Task.Run(async () =>
                {
                    while (Queue.TryDequeue(out EventData eventData))
                        await LogToFile(eventData);

                    newTask.SetResult(null);

                    // Catches items enqueued after the last TryDequeue but before SetResult; their
                    // Log call may have seen an incomplete task and returned without starting a
                    // drain.
                    if (!Queue.IsEmpty)
                        TryStartLogging();
                });
            }

            private async Task LogToFile(EventData eventData)
            {
                // A null body is logged as an empty body section.
                byte[] bodyArray = eventData.Body.Array;
                string body = string.Empty;

                if (bodyArray != null)
                {
                    try
                    {
                        body = Encoding.UTF8.GetString(bodyArray);
                    }
                    catch
                    {
                        body = $"Body: {bodyArray.Length} bytes";
                    }
                }

                string message = string.Join(Environment.NewLine, new[]
                {
                    "Properties",
                    "----------",
                    ToLogString(eventData.Properties) ?? string.Empty,
                    string.Empty,
                    "System Properties",
                    "-----------------",
                    ToLogString(eventData.SystemProperties) ?? string.Empty,
                    string.Empty,
                    "Body",
                    "----",
                    body ?? string.Empty
                });

                // Uses the hub's enqueue time when present and a DateTime, otherwise the current
                // UTC time. Files are grouped by that timestamp, not by write time.
                DateTime timestamp = eventData.SystemProperties.TryGetValue("x-opt-enqueued-time", out object value)
                    ? value as DateTime? ?? DateTime.UtcNow
                    : DateTime.UtcNow;

                string dayFolderName = $"{timestamp:yyyy-MM-dd}";
                string fileName = $"{timestamp:HHmmss}.txt";

                // A relative path, so it resolves against the process's current directory.
                string directory = Path.Combine("log", "amqp", dayFolderName);
                string path = Path.Combine(directory, fileName);
                // Starts at 1 for every event, so each later file in the same second probes the
                // numbered names again from (2) upward.
                int attempt = 1;

                Directory.CreateDirectory(directory);

                for (; ; )
                {
                    try
                    {
                        // Use 'CreateNew' to avoid overwriting.
                        await using FileStream file = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.Read);
                        // UTF8Encoding(false) writes no byte order mark.
                        await using TextWriter writer = new StreamWriter(file, new UTF8Encoding(false));
                        await writer.WriteAsync(message);
                        break;
                    }
                    catch (IOException)
                    {
                        // With CreateNew, an existing name raises IOException, and the next
                        // numbered name is tried. For example, three events enqueued at 12:34:56
                        // are written to 123456.txt, 123456 (2).txt and 123456 (3).txt.
                        fileName = $"{timestamp:HHmmss} ({++attempt}).txt";
                        path = Path.Combine(directory, fileName);
                    }
                    catch
                    {
                        // Any other failure abandons this event's file, and the drain continues
                        // with the next event.
                        break;
                    }
                }
            }

            /// <summary>
            /// One "key: value" line per entry; an empty dictionary yields an empty string.
            /// </summary>
            private static string ToLogString(IDictionary<string, object> lookup) =>
                string.Join(Environment.NewLine, lookup.Select(kvp => $"{kvp.Key}: {kvp.Value}"));

            private ConcurrentQueue<EventData> Queue { get; } = new ConcurrentQueue<EventData>();
            private Task m_loggingTask = Task.CompletedTask;
        }

        #endregion
    }
}
