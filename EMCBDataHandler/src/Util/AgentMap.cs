/*
 * Keeps a SQLite table mapping each agent ID to the credential it was found under, and resolves an
 * agent ID to its credential through CredentialStore. Entries are pruned by mark and sweep:
 * SetAndMarkAsync and MarkAllAsync set Mark to 1, then RemoveUnmarkedAsync deletes rows still at 0
 * and clears every mark. A row therefore survives a sweep only if it was marked since the previous
 * one. Each method opens its own connection from the factory and makes sure the table exists
 * first.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;

namespace EMCBDataHandler.Util
{
    public class AgentMap
    {
        private Func<SqliteConnection> ConnectionFactory { get; }
        private CredentialStore CredentialStore { get; }

        /// <summary>
        /// Built once per instance by invoking a lambda, so isTableCreated is captured privately
        /// for this AgentMap. The CREATE statement runs on each call until it succeeds once,
        /// because the flag is set only after execution completes; later calls then return
        /// immediately.
        /// </summary>
        private Func<SqliteConnection, CancellationToken, Task> CreateTableAsync { get; } = ((Func<Func<SqliteConnection, CancellationToken, Task>>)(() =>
        {
            bool isTableCreated = false;

            return async (SqliteConnection connection, CancellationToken cancellationToken) =>
            {
                if (isTableCreated)
                    return;
                
                await using SqliteCommand command = connection.CreateCommand();

                const string sqlText = "CREATE TABLE IF NOT EXISTS AgentMap(" +
                                        "ID INTEGER PRIMARY KEY, " +
                                        "CredentialID INTEGER, " +
                                        "AgentID TEXT UNIQUE, " +
                                        "Mark INTEGER" +
                                        ")";

                command.CommandText = sqlText;

                await command.ExecuteNonQueryAsync(cancellationToken);
                isTableCreated = true;
            };
        }))();

        public AgentMap(Func<SqliteConnection> connectionFactory, CredentialStore credentialStore)
        {
            ConnectionFactory = connectionFactory;
            CredentialStore = credentialStore;
        }

        public async Task<CredentialStore.Credential> GetAsync(string agentID, CancellationToken cancellationToken = default)
        {
            await using SqliteConnection connection = ConnectionFactory();

            await connection.OpenAsync(cancellationToken);
            await CreateTableAsync(connection, cancellationToken);

            await using SqliteCommand command = connection.CreateCommand();

            const string sqlText = "SELECT CredentialID " +
                                    "FROM AgentMap " +
                                    "WHERE AgentID = @agentID";

            command.CommandText = sqlText;

            command.Parameters.AddWithValue("@agentID", agentID);

            // SQLite returns INTEGER values as long, so the cast yields the ID; a missing row or a
            // NULL CredentialID both give null, and the method then returns null.
            long? credentialID = await command.ExecuteScalarAsync() as long?;

            if (!credentialID.HasValue)
                return null;

            return await CredentialStore.GetAsync(credentialID.GetValueOrDefault(), cancellationToken);
        }

        public async Task SetAndMarkAsync(string agentID, long credentialID, CancellationToken cancellationToken = default)
        {
            await using SqliteConnection connection = ConnectionFactory();

            await connection.OpenAsync(cancellationToken);
            await CreateTableAsync(connection, cancellationToken);

            await using SqliteCommand command = connection.CreateCommand();

            // Relies on the UNIQUE constraint on AgentID: a new agent is inserted, while a known
            // one is moved to the given credential. Either way the row is marked, so the next
            // sweep keeps it.
            const string sqlText = "INSERT INTO AgentMap(CredentialID, AgentID, Mark) " +
                                    "VALUES(@credentialID, @agentID, 1) " +
                                    "ON CONFLICT(AgentID) DO " +
                                    "UPDATE SET CredentialID = @credentialID, Mark = 1";

            command.CommandText = sqlText;

            command.Parameters.AddWithValue("@credentialID", credentialID);
            command.Parameters.AddWithValue("@agentID", agentID);

            await command.ExecuteNonQueryAsync(cancellationToken);
        }

        public async Task MarkAllAsync(long credentialID, CancellationToken cancellationToken = default)
        {
            await using SqliteConnection connection = ConnectionFactory();

            await connection.OpenAsync(cancellationToken);
            await CreateTableAsync(connection, cancellationToken);

            await using SqliteCommand command = connection.CreateCommand();

            // Marks every row of one credential without changing which agents they hold, so those
            // rows survive the next sweep.
            const string sqlText = "UPDATE AgentMap " +
                                    "SET Mark = 1 " +
                                    "WHERE CredentialID = @credentialID";

            command.CommandText = sqlText;

            command.Parameters.AddWithValue("@credentialID", credentialID);

            await command.ExecuteNonQueryAsync(cancellationToken);
        }

        public async Task RemoveUnmarkedAsync(CancellationToken cancellationToken = default)
        {
            await using SqliteConnection connection = ConnectionFactory();

            await connection.OpenAsync(cancellationToken);
            await CreateTableAsync(connection, cancellationToken);

            await using SqliteCommand command = connection.CreateCommand();

            // Example: with rows A (Mark 1) and B (Mark 0), this delete removes B and the update
            // below resets A to 0. A is then deleted by the following call unless something marks
            // it in between.
            const string sqlText = "DELETE FROM AgentMap WHERE Mark = 0";

            command.CommandText = sqlText;

            await command.ExecuteNonQueryAsync(cancellationToken);

            const string sqlTextUpdate = "UPDATE AgentMap SET Mark = 0";

            command.CommandText = sqlTextUpdate;

            await command.ExecuteNonQueryAsync(cancellationToken);
        }
    }
}
