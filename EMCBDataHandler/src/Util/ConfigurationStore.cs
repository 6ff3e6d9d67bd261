using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace EMCBDataHandler.Util
{
    /// <summary>
    /// Represents a utility for storing application configuration.
    /// </summary>
    public class ConfigurationStore
    {
        #region [ Constructors ]

        /// <summary>
        /// Initializes a new instance of the <see cref="ConfigurationStore"/> class.
        /// </summary>
        /// <param name="connectionFactory">The factory to create new connections.</param>
        public ConfigurationStore(Func<SqliteConnection> connectionFactory)
        {
            ConnectionFactory = connectionFactory;
        }

        #endregion
        #region [ Properties ]

        /// <summary>
        /// Gets a <see cref="Func{T1, T2, TResult}"/> that will ensure the Setting
        /// table is present in the database.
        /// </summary>
        private Func<SqliteConnection, CancellationToken, Task> CreateTableAsync { get; } = ((Func<Func<SqliteConnection, CancellationToken, Task>>)(() =>
        {
            // This flag is captured once for this instance, so the CREATE runs until one call
            // succeeds and is skipped afterwards. It assumes every connection from the factory
            // points at the same database.
            bool isTableCreated = false;

            return async (SqliteConnection connection, CancellationToken cancellationToken) =>
            {
                if (isTableCreated)
                    return;

                await using (SqliteCommand command = connection.CreateCommand())
                {
                    // The UNIQUE constraint on Name is the conflict target for the upserts in
                    // AddAsync and SetAsync, and those statements fail without it.
                    command.CommandText =
                        "CREATE TABLE IF NOT EXISTS Setting(" +
                        "ID INTEGER PRIMARY KEY, " +
                        "Name TEXT UNIQUE, " +
                        "Value TEXT" +
                        ")";

                    await command.ExecuteNonQueryAsync(cancellationToken);
                    // The flag is set only after the statement succeeds, so a failed or cancelled
                    // attempt is retried on the next call. Concurrent first calls may each run the
                    // CREATE, which is harmless because of IF NOT EXISTS.
                    isTableCreated = true;
                }
            };
        }))();

        /// <summary>
        /// Gets a <see cref="Func{T}"/> used to create a new <see cref="SqliteConnection"/>.
        /// </summary>
        private Func<SqliteConnection> ConnectionFactory { get; }

        #endregion
        #region [ Methods ]

        /// <summary>
        /// Adds a setting value, asynchronously.
        /// </summary>
        /// <param name="name">The name of the setting to add.</param>
        /// <param name="value">The value to be associated with the setting.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        public async Task AddAsync(string name, string value, CancellationToken cancellationToken = default)
        {
            await using (SqliteConnection connection = ConnectionFactory())
            {
                await connection.OpenAsync(cancellationToken);

                // Each operation opens its own connection and makes sure the table exists before
                // any query, so every method works on a new database file.
                await CreateTableAsync(connection, cancellationToken);

                await using (SqliteCommand command = connection.CreateCommand())
                {
                    // If the name already exists, the existing value is kept and the new one is
                    // discarded silently.
                    command.CommandText = "INSERT INTO Setting(Name, Value) VALUES(@name, @value) ON CONFLICT(Name) DO NOTHING";
                    command.Parameters.AddWithValue("@name", name);
                    command.Parameters.AddWithValue("@value", value);

                    await command.ExecuteNonQueryAsync(cancellationToken);
                }
            }
        }

        /// <summary>
        /// Gets the value associated with the given setting name,
        /// asynchronously.
        /// </summary>
        /// <param name="name">The name of the setting.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns>
        /// The value associated with the given setting name.
        /// </returns>
        public async Task<string> GetAsync(string name, CancellationToken cancellationToken = default)
        {
            await using (SqliteConnection connection = ConnectionFactory())
            {
                await connection.OpenAsync(cancellationToken);

                await CreateTableAsync(connection, cancellationToken);

                await using (SqliteCommand command = connection.CreateCommand())
                {
                    command.CommandText = "SELECT Value FROM Setting WHERE Name = @name";
                    command.Parameters.AddWithValue("@name", name);

                    // This returns null when no row matches. A stored non-text value would make
                    // the cast throw.
                    return (string)await command.ExecuteScalarAsync(cancellationToken);
                }
            }
        }

        /// <summary>
        /// Gets all setting names, asynchronously.
        /// </summary>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns>
        /// An asynchronous enumerable of setting names.
        /// </returns>
        public async IAsyncEnumerable<string> GetAllAsync([EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            // The connection stays open until the caller finishes or disposes the enumeration.
            await using (SqliteConnection connection = ConnectionFactory())
            {
                await connection.OpenAsync(cancellationToken);

                await CreateTableAsync(connection, cancellationToken);

                await using (SqliteCommand command = connection.CreateCommand())
                {
                    command.CommandText = "SELECT Name FROM Setting";

                    await using (SqliteDataReader reader = await command.ExecuteReaderAsync(cancellationToken))
                    {
                        while (await reader.ReadAsync(cancellationToken))
                            yield return reader.GetString(0);
                    }
                }
            }
        }

        /// <summary>
        /// Sets the given setting name to the given value,
        /// asynchronously.
        /// </summary>
        /// <param name="name">The name of the setting.</param>
        /// <param name="value">The value to which the setting should be set.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        public async Task SetAsync(string name, string value, CancellationToken cancellationToken = default)
        {
            await using (SqliteConnection connection = ConnectionFactory())
            {
                await connection.OpenAsync(cancellationToken);

                await CreateTableAsync(connection, cancellationToken);

                await using (SqliteCommand command = connection.CreateCommand())
                {
                    // This inserts the setting, or overwrites the value if the name already
                    // exists.
                    command.CommandText = "INSERT INTO Setting(Name, Value) VALUES(@name, @value) ON CONFLICT(Name) DO UPDATE SET Value = @value";
                    command.Parameters.AddWithValue("@name", name);
                    command.Parameters.AddWithValue("@value", value);

                    await command.ExecuteNonQueryAsync(cancellationToken);
                }
            }
        }

        /// <summary>
        /// Removes the setting with the given name, asynchronously.
        /// </summary>
        /// <param name="name">The name of the setting to remove.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        public async Task RemoveAsync(string name, CancellationToken cancellationToken = default)
        {
            await using (SqliteConnection connection = ConnectionFactory())
            {
                await connection.OpenAsync(cancellationToken);

                await CreateTableAsync(connection, cancellationToken);

                await using (SqliteCommand command = connection.CreateCommand())
                {
                    command.CommandText = "DELETE FROM Setting WHERE Name = @name";
                    command.Parameters.AddWithValue("@name", name);

                    // Removing a name that does not exist is not an error.
                    await command.ExecuteNonQueryAsync(cancellationToken);
                }
            }
        }

        #endregion
    }
}
