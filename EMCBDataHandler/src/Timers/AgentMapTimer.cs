using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using EMCBDataHandler.Model.EMPlatform;
using EMCBDataHandler.Query;
using EMCBDataHandler.Util;

namespace EMCBDataHandler.Timers
{
    /// <summary>
    /// This updates the AgentMap by querying the EM Platform for devices.
    /// </summary>
    public class AgentMapTimer
    {
        /// <summary>
        /// Cancels the currently executing RunAsync.
        /// </summary>
        private Func<Task>? m_cancel;

        /// <summary>
        /// Gets the CredentialStore this object is using.
        /// </summary>
        private CredentialStore CredentialStore { get; }

        /// <summary>
        /// Gets the Configurator this object is using.
        /// </summary>
        private Configurator Configurator { get; }

        /// <summary>
        /// Gets the TokenProvider this object is using.
        /// </summary>
        private TokenProvider TokenProvider { get; }

        /// <summary>
        /// Gets the EMPlatform this object is using.
        /// </summary>
        private EMPlatform EMPlatform { get; }

        /// <summary>
        /// Gets the AgentMap this object is using.
        /// </summary>
        private AgentMap AgentMap { get; }

        /// <summary>
        /// Creates a new AgentMapTimer with the specified CredentialStore.
        /// </summary>
        /// <param name="credentialStore">Stores the credentials used to authenticate with the EM Platform API.</param>
        /// <param name="configurator">Retrieves configuration settings.</param>
        /// <param name="tokenProvider">Obtains AccessTokens.</param>
        /// <param name="emPlatform">Obtains information from the EM Platform API.</param>
        /// <param name="agentMap">Maps agent IDs to credential IDs.</param>
        public AgentMapTimer(
            CredentialStore credentialStore,
            Configurator configurator,
            TokenProvider tokenProvider,
            EMPlatform emPlatform,
            AgentMap agentMap)
        {
            CredentialStore = credentialStore;
            Configurator = configurator;
            TokenProvider = tokenProvider;
            EMPlatform = emPlatform;
            AgentMap = agentMap;
        }

        /// <summary>
        /// True if we're running. False otherwise.
        /// </summary>
        public bool IsRunning => Interlocked.CompareExchange(ref m_cancel, default, default) != default;

        /// <summary>
        /// Executes this operation until cancellation is requested.
        /// </summary>
        public async Task RunAsync()
        {
            // Completed in the finally block, so StopAsync waits until the loop has really exited,
            // not just until cancellation was requested.
            var taskCompletionSource = new TaskCompletionSource<object?>();

            using var cancellationTokenSource = new CancellationTokenSource();

            // Guards the Cancel call so repeated StopAsync calls cancel the source only once;
            // later calls just await the same task.
            var cancelled = 0;

            // Installs the cancel delegate only if none is set; a second concurrent RunAsync sees
            // a non-null value and throws, leaving the first run untouched.
            if (Interlocked.CompareExchange(ref m_cancel, () =>
            {
                if (Interlocked.Exchange(ref cancelled, 1) == 0)
                    cancellationTokenSource.Cancel();

                return taskCompletionSource.Task;
            }, default) != null)
                throw new InvalidOperationException("Unable to start AMQP reader because it is already running.");

            var cancellationToken = cancellationTokenSource.Token;

            try
            {
                // One update pass runs immediately, then every minute; the delay throws on
                // cancellation, which ends the loop through the catch below.
                while (!cancellationToken.IsCancellationRequested)
                {
                    await UpdateAgentMap(cancellationToken);
                    await Task.Delay(TimeSpan.FromMinutes(1), cancellationToken);
                }
            }
            catch (OperationCanceledException)
            {
            }
            finally
            {
                // Cleared before the task completes, so IsRunning is false by the time a StopAsync
                // caller resumes and a new RunAsync can start.
                Interlocked.Exchange(ref m_cancel, default);
                taskCompletionSource.SetResult(default);
            }
        }

        /// <summary>
        /// Stops the operation of this app.
        /// </summary>
        public async Task StopAsync() =>
            await (Interlocked.CompareExchange(ref m_cancel, default, default)?.Invoke() ?? Task.CompletedTask);

        // Updates the agent map with agents from all of the credentials in the credential store.
        private async Task UpdateAgentMap(CancellationToken cancellationToken)
        {
            // The credential list is read again on every pass, so added or removed credentials
            // take effect within a minute.
            var credentials = await CredentialStore.GetAllAsync().ToListAsync();

            foreach (var credential in credentials)
            {
                // Failures are per credential, so one bad login or API error doesn't stop the
                // remaining credentials from being processed.
                try
                {
                    // Obtain an access token for the Eaton platform.
                    var clientID = await Configurator.GetAzureClientIDAsync(cancellationToken);
                    var clientSecret = await Configurator.GetAzureClientSecretAsync(cancellationToken);
                    var username = credential.UserID;
                    var password = credential.Password;
                    var token = await TokenProvider.GetTokenAsync(clientID, clientSecret, username, password, cancellationToken);

                    // Obtain a list of devices from the Eaton platform.
                    var devices = await EMPlatform.GetDevicesAsync(token, cancellationToken);

                    // Update the agent map for each device that was obtained.
                    foreach (var device in devices)
                    {
                        var agentID = device.AgentID;
                        var credentialID = credential.ID;
                        // Marking each refreshed agent is what keeps it from being dropped by
                        // RemoveUnmarkedAsync at the end of the pass.
                        await AgentMap.SetAndMarkAsync(agentID, credentialID, cancellationToken);
                    }
                }
                catch
                {
                    // Mark all the agents that were associated with this credential so they won't be deleted when removing unmarked agents.
                    await AgentMap.MarkAllAsync(credential.ID, cancellationToken);
                }
            }

            // Remove all the agents in the agent map that are not marked.
            await AgentMap.RemoveUnmarkedAsync(cancellationToken);
        }
    }
}
