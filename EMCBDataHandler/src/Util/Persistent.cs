using System;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;

namespace EMCBDataHandler.Util
{
    // Helps to store a small amount of persistent data, like server configuration options.
    public class Persistent<T> where T : struct, Enum
    {
        /// <summary>
        /// A factory rather than a shared connection, so every Get and Set opens and disposes its
        /// own connection.
        /// </summary>
        private Func<SqliteConnection> ConnectionFactory { get; }

        // Simple string key, but could be made a GUID, sequence number, or just about anything else.
        private string Key { get; }

        // The initial value of the entity when the database is freshly created.
        private T InitialValue { get; }

        // This is just a helper method to only create the table when we use this connection for the first time.
        private Func<SqliteConnection, Task> CreateTableAsync { get; } = new Func<Func<SqliteConnection, Task>>(() =>
        {
            // Captured by the lambda below, so the flag is shared by every call on this instance
            // and survives between calls.
            var isTableCreated = false;

            return async (SqliteConnection connection) =>
            {
                // The flag is not synchronized; two concurrent first calls may both run the
                // CREATE, which IF NOT EXISTS makes harmless.
                if (isTableCreated)
                    return;

                await using var command = connection.CreateCommand();
                command.CommandText = "CREATE TABLE IF NOT EXISTS Persistent(ID INTEGER PRIMARY KEY, Key TEXT UNIQUE, Value TEXT)";
                await command.ExecuteNonQueryAsync();
                // Set only after the statement succeeds, so a failed create is retried on the next
                // access.
                isTableCreated = true;
            };
        })();

        // Creates a persistent data store that always returns values that are stored in the database. A new connection
        // is opened for each access.
        //
        // "connectionFactory" creates the connections to the database that holds the data.
        // "key" is any value the uniquely identifies the persistent data of this store.
        // "initialValue" is the value that will be returned when nothing is stored yet.
        public Persistent(Func<SqliteConnection> connectionFactory, string key, T initialValue)
        {
            ConnectionFactory = connectionFactory;
            Key = key;
            InitialValue = initialValue;
        }

        // Returns whatever is stored in the database.
        public async Task<T> GetAsync()
        {
            await using var connection = ConnectionFactory();
            await connection.OpenAsync();

            // The table must exist before the SELECT, or a fresh database would fail the query
            // instead of returning the initial value.
            await CreateTableAsync(connection);

            await using var command = connection.CreateCommand();
            command.CommandText = "SELECT Value FROM Persistent WHERE Key = @key";
            command.Parameters.AddWithValue("@key", Key);

            // A missing row yields null, and null or any text that doesn't parse as a T name falls
            // back to InitialValue.
            return Enum.TryParse((await command.ExecuteScalarAsync())?.ToString(), out T value) ? value : InitialValue;
        }

        // Does an insert or update of whatever is in the database.
        public async Task SetAsync(T value)
        {
            await using var connection = ConnectionFactory();
            await connection.OpenAsync();

            await CreateTableAsync(connection);

            await using var command = connection.CreateCommand();
            // The UNIQUE constraint on Key is what makes ON CONFLICT(Key) turn a second write into
            // an update, so one key holds one row.
            command.CommandText = "INSERT INTO Persistent(Key, Value) VALUES(@key, @value) ON CONFLICT(Key) DO UPDATE SET Value = @value";
            command.Parameters.AddWithValue("@key", Key);
            // Stored as the enum name text, which is the form Enum.TryParse reads back in
            // GetAsync.
            command.Parameters.AddWithValue("@value", value.ToString());
            await command.ExecuteNonQueryAsync();
        }
    }
}
