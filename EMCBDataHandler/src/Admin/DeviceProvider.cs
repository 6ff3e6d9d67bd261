/*
 * Streams devices from the EM platform for every customer credential in the store. Azure token
 * settings are read once, then one task per credential gets that account's access token and
 * queries its devices, with all tasks running at once. Devices are yielded as each task finishes,
 * so their order follows completion, not store order. The credential and task lists stay
 * index-aligned throughout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using EMCBDataHandler.Model.EMPlatform;
using EMCBDataHandler.Query;
using EMCBDataHandler.Util;

namespace EMCBDataHandler.Admin
{
    public delegate void CredentialProcessor(string key, string name, string dataSetID, string id, string secret);

    public class DeviceProvider
    {
        public DeviceProvider(CredentialStore credentialStore, Configurator configurator)
        {
            CredentialStore = credentialStore;
            Configurator = configurator;
        }
        /// <summary>
        /// Each new enumeration calls GetDevices again, so configuration and credentials are
        /// re-read and every account is queried anew.
        /// </summary>
        public IAsyncEnumerable<Device> Devices => GetDevices();
        private CredentialStore CredentialStore { get; set; }
        private Configurator Configurator { get; set; }

        private async IAsyncEnumerable<Device> GetDevices()
        {
            string tokenURL = await Configurator.GetAzureTokenURLAsync();
            string clientID = await Configurator.GetAzureClientIDAsync();
            string clientSecret = await Configurator.GetAzureClientSecretAsync();

            // Materialized so that the task list built from it shares its indexes.
            List<CredentialStore.Credential> credentials = await CredentialStore.GetAllAsync().ToListAsync();
            List<Task<IEnumerable<Device>>> tasks = credentials.Select(delegate (CredentialStore.Credential customerCredential)
            {
                async Task<IEnumerable<Device>> GetDevices()
                {
                    // Any failure for one account is reported and yields no devices for it, so one
                    // bad credential never ends the whole stream.
                    try
                    {
                        string subscriptionKey = await Configurator.GetEatonDeveloperSubscriptionKeyAsync();
                        EMPlatform query = new EMPlatform(Configurator);
                        string userID = customerCredential.UserID;
                        string password = customerCredential.Password;
                        AccessToken accessToken = await AccessToken.CreateAsync(tokenURL, clientID, clientSecret, userID, password);
                        return await query.GetDevicesAsync(accessToken);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"DeviceProvider: devices of credential \"{customerCredential.Name}\" could not be read: {ex.Message}");
                        return Enumerable.Empty<Device>();
                    }
                }

                return GetDevices();
            }).ToList();

            // With three accounts, the fastest finishing task is handled first whatever its
            // position, and the loop ends once both lists are empty.
            while (tasks.Any())
            {
                Task<IEnumerable<Device>> task = await Task.WhenAny(tasks);
                int index = tasks.IndexOf(task);
                CredentialStore.Credential customerCredential = credentials[index];
                // The task has already completed, so this does not wait, and failures have already
                // become empty results.
                IEnumerable<Device> devices = await task;
                // Removing the same index from both lists keeps them aligned for the next lookup.
                credentials.RemoveAt(index);
                tasks.RemoveAt(index);

                foreach (Device device in devices)
                    yield return device;
            }
        }
    }
}
