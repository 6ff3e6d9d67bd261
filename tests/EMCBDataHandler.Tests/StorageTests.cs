/*
 * Checks that CredentialStore round-trips a credential through the test's SQLite file, and that
 * the raw Password column does not hold the plain text.
 */
using System.Threading.Tasks;
using EMCBDataHandler.Util;
using Microsoft.Data.Sqlite;
using Xunit;

namespace EMCBDataHandler.Tests
{
    public class StorageTests
    {
        [Fact]
        public async Task CredentialStoreKeepsThePasswordEncryptedAndReadsItBack()
        {
            using TestDatabase database = new();
            CredentialStore store = new(database.CreateConnection);

            // The password contains a space and an '@', so both must survive the round trip.
            long id = await store.AddAsync("Site A", "user@example.com", "42", "p@ss word");
            CredentialStore.Credential credential = await store.GetAsync(id);

            Assert.Equal("p@ss word", credential.Password);
            Assert.Equal("user@example.com", credential.UserID);
            Assert.Equal("42", credential.DataSetID);

            await using SqliteConnection connection = database.CreateConnection();
            await connection.OpenAsync();
            await using SqliteCommand command = connection.CreateCommand();
            command.CommandText = "SELECT Password FROM Credential";
            // Reads the column through a separate connection, bypassing the store. Because the
            // assertion looks for a substring, it fails even if the stored value only contains
            // part of the password.
            Assert.DoesNotContain("p@ss", (string)await command.ExecuteScalarAsync());
        }
    }
}
