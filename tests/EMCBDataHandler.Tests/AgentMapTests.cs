using System;
using System.IO;
using System.Threading.Tasks;
using EMCBDataHandler.Model.Telemetry;
using EMCBDataHandler.Query;
using EMCBDataHandler.Timers;
using EMCBDataHandler.Util;
using Xunit;

namespace EMCBDataHandler.Tests
{
    public class AgentMapTests
    {
        [Fact]
        public async Task PassMapsEachAgentToItsCredentialAndDataFilesAreNamedByIt()
        {
            using TestDatabase database = new();
            AgentMapping program = new(database);
            await using PlatformStandIn platform = await PlatformStandIn.StartAsync(database, program.Settings);
            long siteA = await program.Credentials.AddAsync("SiteA", "a@example.com", "DS-A", "pw-a");
            long siteB = await program.Credentials.AddAsync("SiteB", "b@example.com", "DS-B", "pw-b");

            // agent-3 belongs to the second credential, and the pass is stopped once agent-3 is
            // mapped.
            await program.PassAsync("agent-3");

            Assert.Equal(siteA, (await program.AgentMap.GetAsync("agent-1")).ID);
            Assert.Equal(siteB, (await program.AgentMap.GetAsync("agent-3")).ID);

            // The braces are filled per agent from its credential. The expected path below shows
            // {networkID} taken from the data set "DS-B" and {name} taken from "SiteB".
            await program.Settings.AddAsync(Configurator.DataFolderPath, Path.Combine(database.Folder, "{networkID}-EMCB-{name}", "{dataCategory}"));
            await program.Settings.AddAsync(Configurator.DataFileName, "{agentID}-{dataType}.{extension}");
            await new EMCBDataProcessor(program.Configurator, program.AgentMap).ProcessAsync("agent-3", new ThermometerTelemetry());

            Assert.True(File.Exists(Path.Combine(database.Folder, "DS-B-EMCB-SiteB", "Telemetry", "agent-3-ThermometerTelemetry.csv")));
        }

        [Fact]
        public async Task NextPassDropsUnlistedAgentsAndKeepsThoseOfACredentialThatFailsToSignIn()
        {
            using TestDatabase database = new();
            AgentMapping program = new(database);
            await using PlatformStandIn platform = await PlatformStandIn.StartAsync(database, program.Settings);
            await program.Credentials.AddAsync("SiteA", "a@example.com", "DS-A", "pw-a");
            long siteB = await program.Credentials.AddAsync("SiteB", "b@example.com", "DS-B", "pw-b");
            await program.PassAsync("agent-3");

            // After this write the platform no longer lists agent-2 or agent-3.
            platform.Write(60, ("a@example.com", "pw-a", new[] { "agent-1" }), ("b@example.com", "pw-b", Array.Empty<string>()));
            // SiteB now fails to sign in, so agent-3 must keep its mapping even though it is no
            // longer listed.
            await program.Credentials.UpdateAsync(siteB, password: "wrong");
            // This pass waits until agent-2 is dropped.
            await program.PassAsync(null, "agent-2");

            Assert.NotNull(await program.AgentMap.GetAsync("agent-1"));
            Assert.Null(await program.AgentMap.GetAsync("agent-2"));
            Assert.Equal(siteB, (await program.AgentMap.GetAsync("agent-3")).ID);
        }

        [Fact]
        public async Task TokenIsReusedUntilFiveMinutesBeforeItExpires()
        {
            using TestDatabase database = new();
            AgentMapping program = new(database);
            await using PlatformStandIn platform = await PlatformStandIn.StartAsync(database, program.Settings);
            TokenProvider tokens = new(program.Configurator);

            AccessToken first = await tokens.GetTokenAsync("client-1", "secret-1", "a@example.com", "pw-a");
            AccessToken second = await tokens.GetTokenAsync("client-1", "secret-1", "a@example.com", "pw-a");
            // A 4-minute lifetime falls inside the 5-minute margin, so the next call must fetch a
            // new token.
            platform.Write(4, ("b@example.com", "pw-b", Array.Empty<string>()));
            AccessToken shortLived = await tokens.GetTokenAsync("client-1", "secret-1", "b@example.com", "pw-b");
            AccessToken renewed = await tokens.GetTokenAsync("client-1", "secret-1", "b@example.com", "pw-b");

            // The check is Same, not Equal, so the cached instance itself must come back.
            Assert.Same(first, second);
            // The lifetime is the 60 minutes written by StartAsync, checked within a window of
            // plus or minus one minute.
            Assert.InRange(first.Expiration, DateTime.UtcNow.AddMinutes(59), DateTime.UtcNow.AddMinutes(61));
            Assert.NotEqual(shortLived.ID, renewed.ID);
        }

        /// <summary>
        /// The agent map, its timer and their settings, joined as Program.Main joins them.
        /// </summary>
        private sealed class AgentMapping
        {
            public AgentMapping(TestDatabase database)
            {
                Settings = new ConfigurationStore(database.CreateConnection);
                Configurator = new Configurator(Settings);
                Credentials = new CredentialStore(database.CreateConnection);
                AgentMap = new AgentMap(database.CreateConnection, Credentials);
                Timer = new AgentMapTimer(Credentials, Configurator, new TokenProvider(Configurator), new EMPlatform(Configurator), AgentMap);
            }

            public ConfigurationStore Settings { get; }
            public Configurator Configurator { get; }
            public CredentialStore Credentials { get; }
            public AgentMap AgentMap { get; }
            public AgentMapTimer Timer { get; }

            /// <summary>
            /// Runs the timer's first pass, until the agent is mapped or the other one dropped.
            /// </summary>
            public async Task PassAsync(string mappedAgent, string droppedAgent = null)
            {
                Task run = Timer.RunAsync();

                // 150 polls at 100 ms give a pass about 15 seconds. After that the timer is
                // stopped anyway and the assertions decide.
                for (int i = 0; i < 150; i++)
                {
                    if (mappedAgent is not null && await AgentMap.GetAsync(mappedAgent) is not null)
                        break;

                    if (droppedAgent is not null && await AgentMap.GetAsync(droppedAgent) is null)
                        break;

                    await Task.Delay(100);
                }

                // run is awaited only after StopAsync, so an exception from the pass reaches the
                // test.
                await Timer.StopAsync();
                await run;
            }
        }
    }
}
