/*
 * Stores named credentials as rows of a SQLite table called Credential, encrypting each password
 * with the Windows data protection API at machine scope before it is written. Each public method
 * opens a new connection from the injected factory, runs the lazy table-creation step, then issues
 * one parameterized command and disposes everything on return. Reads return Credential objects
 * that hold the encrypted base64 text, and decryption happens only when their Password property is
 * read.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;

namespace EMCBDataHandler.Util
{
    #nullable enable

    public class CredentialStore
    {
        /// <summary>
        /// The outer lambda runs once per instance, so every CredentialStore gets its own flag and
        /// skips the CREATE TABLE round trip after it has once succeeded. Concurrent first calls
        /// may each run the statement, which IF NOT EXISTS makes harmless.
        /// </summary>
        private Func<SqliteConnection, CancellationToken, Task> CreateTableAsync { get; } = new Func<Func<SqliteConnection, CancellationToken, Task>>(() =>
        {
            var isTableCreated = false;
            return async (SqliteConnection connection, CancellationToken cancellationToken) =>
            {
                if (isTableCreated)
                {
                    return;
                }
                await using (SqliteCommand command = connection.CreateCommand())
                {
                    command.CommandText = "CREATE TABLE IF NOT EXISTS Credential(ID INTEGER PRIMARY KEY, Name TEXT, DataSetID TEXT, UserID TEXT, Password TEXT)";
                    await command.ExecuteNonQueryAsync(cancellationToken);
                    // Set only after the command completes, so a failed or cancelled creation is
                    // retried on the next call.
                    isTableCreated = true;
                }
            };
        }).Invoke();

        /// <summary>
        /// Each method opens the connection it gets from this factory and disposes it before
        /// returning, so the factory should hand out a fresh connection per call.
        /// </summary>
        public CredentialStore(Func<SqliteConnection> connectionFactory)
        {
            ConnectionFactory = connectionFactory;
        }

        private Func<SqliteConnection> ConnectionFactory { get; }

        /// <summary>
        /// The parameter order (name, userID, dataSetID) differs from the column order in the
        /// INSERT, so callers must pass arguments by this signature. Returns the new row's ID, for
        /// example 1 for the first row in an empty table.
        /// </summary>
        public async Task<long> AddAsync(string name, string userID, string dataSetID, string password, CancellationToken cancellationToken = default)
        {
            await using var connection = ConnectionFactory();
            await connection.OpenAsync(cancellationToken);
            await CreateTableAsync(connection, cancellationToken);

            await using var command = connection.CreateCommand();
            command.CommandText = "INSERT INTO Credential(Name, DataSetID, UserID, Password) VALUES(@name, @dataSetID, @userID, @password)";
            command.Parameters.AddWithValue("@name", name);
            command.Parameters.AddWithValue("@dataSetID", dataSetID);
            command.Parameters.AddWithValue("@userID", userID);
            command.Parameters.AddWithValue("@password", Encrypt(password));
            await command.ExecuteNonQueryAsync(cancellationToken);

            // last_insert_rowid is tracked per connection, so it is read on the same connection
            // straight after the insert. The parameters are cleared because this query takes none.
            command.CommandText = "SELECT last_insert_rowid()";
            command.Parameters.Clear();
            var id = await command.ExecuteScalarAsync(cancellationToken);
            // SQLite returns the row id as a boxed integer, which Convert turns into a long.
            return Convert.ToInt64(id);
        }

        /// <summary>
        /// Returns null when no row has the given ID.
        /// </summary>
        public async Task<Credential?> GetAsync(long id, CancellationToken cancellationToken = default)
        {
            await using var connection = ConnectionFactory();
            await connection.OpenAsync(cancellationToken);
            await CreateTableAsync(connection, cancellationToken);

            await using var command = connection.CreateCommand();
            command.CommandText = "SELECT Name, DataSetID, UserID, Password FROM Credential WHERE ID = @id";
            command.Parameters.AddWithValue("@id", id);
            using var reader = await command.ExecuteReaderAsync(cancellationToken);
            Credential? credential = null;
            if (await reader.ReadAsync(cancellationToken))
            {
                var name = reader.GetString(reader.GetOrdinal("Name"));
                var dataSetId = reader.GetString(reader.GetOrdinal("DataSetID"));
                var userId = reader.GetString(reader.GetOrdinal("UserID"));
                // The value stays encrypted here and is decrypted later by Credential.Password.
                var passwordData = reader.GetString(reader.GetOrdinal("Password"));
                credential = new Credential(id, name, dataSetId, userId, passwordData);
            }
            return credential;
        }

        /// <summary>
        /// Rows are streamed as they are read, so the connection and reader stay open until
        /// enumeration finishes or the enumerator is disposed. EnumeratorCancellation also lets a
        /// token passed through WithCancellation reach these calls.
        /// </summary>
        public async IAsyncEnumerable<Credential> GetAllAsync([EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            await using var connection = ConnectionFactory();
            await connection.OpenAsync(cancellationToken);
            await CreateTableAsync(connection, cancellationToken);

            await using var command = connection.CreateCommand();
            command.CommandText = "SELECT * FROM Credential";
            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            while (await reader.ReadAsync(cancellationToken))
            {
                var id = reader.GetInt64(reader.GetOrdinal("ID"));
                var name = reader.GetString(reader.GetOrdinal("Name"));
                var dataSetId = reader.GetString(reader.GetOrdinal("DataSetID"));
                var userId = reader.GetString(reader.GetOrdinal("UserID"));
                var passwordData = reader.GetString(reader.GetOrdinal("Password"));
                yield return new Credential(id, name, dataSetId, userId, passwordData);
            }
        }

        /// <summary>
        /// A null argument leaves that column unchanged. If all four are null, the method returns
        /// before opening a connection. An ID that matches no row changes nothing and raises no
        /// error.
        /// </summary>
        public async Task UpdateAsync(long id, string? name = null, string? dataSetID = null, string? userID = null, string? password = null, CancellationToken cancellationToken = default)
        {
            if (name is null && dataSetID is null && userID is null && password is null)
            {
                return;
            }

            await using var connection = ConnectionFactory();
            await connection.OpenAsync(cancellationToken);
            await CreateTableAsync(connection, cancellationToken);

            await using var command = connection.CreateCommand();
            var updates = new List<string>();

            // Encrypting here keeps updated passwords in the same base64 format that AddAsync
            // writes.
            string? encryptedPassword = (password is null) ? null : Encrypt(password);

            // Adds the SET fragment and its parameter together so the two always match. Column
            // names are fixed literals, and only values are bound. For example, UpdateAsync(5,
            // userID: "bob") builds "UPDATE Credential SET UserID = @userID WHERE ID = @id".
            void AddUpdate(string fieldName, string parameterName, string? value)
            {
                if (value is null)
                {
                    return;
                }
                updates.Add(fieldName + " = " + parameterName);
                command.Parameters.AddWithValue(parameterName, value);
            }

            AddUpdate("Name", "@name", name);
            AddUpdate("DataSetID", "@dataSetID", dataSetID);
            AddUpdate("UserID", "@userID", userID);
            AddUpdate("Password", "@password", encryptedPassword);

            string updatesQuery = string.Join(",", updates);
            command.CommandText = "UPDATE Credential SET " + updatesQuery + " WHERE ID = @id";
            command.Parameters.AddWithValue("@id", id);

            await command.ExecuteNonQueryAsync(cancellationToken);
        }

        public async Task RemoveAsync(long id, CancellationToken cancellationToken = default)
        {
            await using var connection = ConnectionFactory();
            await connection.OpenAsync(cancellationToken);
            await CreateTableAsync(connection, cancellationToken);

            await using var command = connection.CreateCommand();
            command.CommandText = "DELETE FROM Credential WHERE ID = @id";
            command.Parameters.AddWithValue("@id", id);

            await command.ExecuteNonQueryAsync(cancellationToken);
        }

        /// <summary>
        /// No extra entropy is supplied, and LocalMachine scope lets the data be unprotected by any
        /// account on the same computer but not on another one. The result is base64 encoded so it
        /// fits the TEXT column. ProtectedData works only on Windows.
        /// </summary>
        private static string Encrypt(string password)
        {
            byte[] data = new UTF8Encoding(false).GetBytes(password);
            byte[] encryptedData = ProtectedData.Protect(data, null, DataProtectionScope.LocalMachine);
            return Convert.ToBase64String(encryptedData);
        }

        /// <summary>
        /// Reverses Encrypt. It throws FormatException for text that is not base64 and
        /// CryptographicException for data protected on another machine.
        /// </summary>
        private static string Decrypt(string passwordData)
        {
            byte[] encryptedData = Convert.FromBase64String(passwordData);
            byte[] data = ProtectedData.Unprotect(encryptedData, null, DataProtectionScope.LocalMachine);
            return new UTF8Encoding(false).GetString(data);
        }

        public class Credential
        {
            /// <summary>
            /// The constructor is internal, so instances come only from the store's read methods.
            /// </summary>
            internal Credential(long id, string name, string dataSetID, string userID, string passwordData)
            {
                ID = id;
                Name = name;
                DataSetID = dataSetID;
                UserID = userID;
                PasswordData = passwordData;
            }

            public long ID { get; }
            public string Name { get; }
            public string DataSetID { get; }
            public string UserID { get; }
            /// <summary>
            /// Decrypts again on every read, and nothing is cached.
            /// </summary>
            public string Password => Decrypt(PasswordData);
            private string PasswordData { get; }
        }
    }
}
