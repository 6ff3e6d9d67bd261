/*
 * Adapts the credential store to string keys for the admin pages. Numeric store IDs are turned
 * into strings on the way out, and incoming keys are parsed back to long before the store is
 * called. Reads do not return credentials; instead they pass each credential's fields to a
 * CredentialProcessor callback, one call per credential. A key that does not parse as a long makes
 * the get, update and remove calls do nothing and raise no error.
 */
using System.Threading.Tasks;
using EMCBDataHandler.Util;

namespace EMCBDataHandler.Admin
{
    public class CredentialManager
    {
        public CredentialManager(CredentialStore credentialStore)
        {
            CredentialStore = credentialStore;
        }
        private CredentialStore CredentialStore { get; }

        public async Task<string> AddAsync(string name, string dataSetID, string userID, string secret)
        {
            // The store's new numeric ID comes back as a string, the same form that GetAsync,
            // UpdateAsync and RemoveAsync take as their key.
            long id = await CredentialStore.AddAsync(name, userID, dataSetID, secret);
            return id.ToString();
        }

        public async Task GetAllAsync(CredentialProcessor processor)
        {
            await foreach (CredentialStore.Credential credential in CredentialStore.GetAllAsync())
            {
                string key = credential.ID.ToString();
                string name = credential.Name;
                string dataSetID = credential.DataSetID;
                string userID = credential.UserID;
                string password = credential.Password;
                // The processor runs synchronously inside the asynchronous enumeration, once for
                // each stored credential. With no credentials it is never called.
                processor(key, name, dataSetID, userID, password);
            }
        }

        public async Task GetAsync(string key, CredentialProcessor processor)
        {
            if (long.TryParse(key, out long id))
            {
                CredentialStore.Credential credential = await CredentialStore.GetAsync(id);

                // A parsed key with no matching credential raises an error. An unparsable key
                // instead returns quietly without calling the processor.
                if (credential is null)
                    throw new System.InvalidOperationException("Unable to invoke credential processor for null credential.");

                string name = credential.Name;
                string dataSetID = credential.DataSetID;
                string userID = credential.UserID;
                string password = credential.Password;
                processor(key, name, dataSetID, userID, password);
            }
        }

        /// <summary>
        /// This overload passes null as the password to the store, leaving what happens to the
        /// stored password up to CredentialStore.UpdateAsync.
        /// </summary>
        public async Task UpdateAsync(string key, string name, string dataSetID, string id)
        {
            if (long.TryParse(key, out long credentialID))
            {
                await CredentialStore.UpdateAsync(credentialID, name, dataSetID, id, null);
            }
        }

        public async Task UpdateAsync(string key, string name, string dataSetID, string id, string password)
        {
            if (long.TryParse(key, out long credentialID))
            {
                await CredentialStore.UpdateAsync(credentialID, name, dataSetID, id, password);
            }
        }

        public async Task RemoveAsync(string key)
        {
            if (long.TryParse(key, out long id))
            {
                await CredentialStore.RemoveAsync(id);
            }
        }
    }
}
