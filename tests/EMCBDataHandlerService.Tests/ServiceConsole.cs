/*
 * Runs the service executable as a child process in a temporary folder holding copies of the test
 * output's DLLs and the exe. A settings XML file in that folder sets the API URL and a remoting
 * port. Standard output and error are collected line by line into one list under a lock; Output
 * joins that list, and WaitForAsync polls it for text. StartAsync must run before TypeAsync or
 * ExitAsync, because both use m_process. Dispose kills a process that is still running, then
 * deletes the folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace EMCBDataHandler.Service.Tests
{
    /// <summary>
    /// The service's console start, run as its own process (under Mono where there is Mono) from a
    /// copy of the program in a temporary folder, with a settings file for free loopback ports.
    /// </summary>
    public sealed class ServiceConsole : IDisposable
    {
        /// <summary>
        /// Also serves as the lock object, because the output and error handlers add lines from
        /// other threads while tests read Output.
        /// </summary>
        private readonly List<string> m_output = new List<string>();
        private Process m_process;

        public ServiceConsole(string apiURL)
        {
            Folder = Path.Combine(Path.GetTempPath(), "emcb-service-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Folder);

            // Matching the exe name with Contains rather than EndsWith also copies files whose
            // names extend it, such as EMCBDataHandlerService.exe.config.
            foreach (string file in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory).Where(file => file.EndsWith(".dll") || file.Contains("EMCBDataHandlerService.exe")))
                File.Copy(file, Path.Combine(Folder, Path.GetFileName(file)));

            // Written into the RemotingServer section as "Port=N", so a test can connect to the
            // same number.
            RemotingPort = EMCBDataHandler.Web.API.Tests.SignedClient.FreePort();

            // The file sits in the working folder under the exe's name plus ".settings.xml".
            File.WriteAllText(SettingsFile,
                "<configuration><categorizedSettings>" +
                $"<systemSettings><add name=\"URL\" value=\"{apiURL}\" /></systemSettings>" +
                $"<RemotingServer><add name=\"ConfigurationString\" value=\"Port={RemotingPort}\" /></RemotingServer>" +
                "</categorizedSettings></configuration>");
        }

        public string Folder { get; }
        public int RemotingPort { get; }
        public string SettingsFile => Path.Combine(Folder, "EMCBDataHandlerService.settings.xml");

        /// <summary>
        /// Each read builds a fresh string. The null Data that Process reports at end of stream
        /// becomes an empty entry in the join.
        /// </summary>
        public string Output
        {
            get
            {
                lock (m_output)
                    return string.Join("\n", m_output);
            }
        }

        public async Task StartAsync()
        {
            // Type.GetType("Mono.Runtime") is non-null only under Mono; in that case mono is
            // launched with the quoted exe path as its argument.
            bool mono = Type.GetType("Mono.Runtime") != null;
            string program = Path.Combine(Folder, "EMCBDataHandlerService.exe");

            ProcessStartInfo startInfo = new ProcessStartInfo(mono ? "mono" : program, mono ? $"\"{program}\"" : "")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                WorkingDirectory = Folder
            };

            // Set on every platform, whether or not Mono is the runtime.
            startInfo.EnvironmentVariables["MONO_IOMAP"] = "all";
            m_process = Process.Start(startInfo);
            // Attaching the handlers before BeginOutputReadLine and BeginErrorReadLine loses no
            // lines, because asynchronous reading starts only with those calls.
            m_process.OutputDataReceived += (_, e) => { lock (m_output) m_output.Add(e.Data); };
            m_process.ErrorDataReceived += (_, e) => { lock (m_output) m_output.Add(e.Data); };
            m_process.BeginOutputReadLine();
            m_process.BeginErrorReadLine();
            // Returns once the startup line appears, or throws TimeoutException after about 30
            // seconds.
            await WaitForAsync("EMCBDataHandler started.");
        }

        /// <summary>
        /// Types a command, then waits for the text to appear in the output after it.
        /// </summary>
        public async Task<string> TypeAsync(string command, string answer)
        {
            // Taken before the command is written, so the search and the returned text cover only
            // output that came after it; with 120 characters so far, the search begins at index
            // 120.
            int start = Output.Length;
            m_process.StandardInput.WriteLine(command);
            await WaitForAsync(answer, start);
            return Output.Substring(start);
        }

        public async Task WaitForAsync(string text, int start = 0)
        {
            // Polls up to 300 times at 100 ms each, about 30 seconds, rebuilding Output on every
            // poll.
            for (int i = 0; i < 300 && Output.IndexOf(text, start, StringComparison.Ordinal) < 0; i++)
                await Task.Delay(100);

            // Checks again after the loop, so a match found on the last poll is not reported as a
            // timeout. The exception carries the whole output for diagnosis.
            if (Output.IndexOf(text, start, StringComparison.Ordinal) < 0)
                throw new TimeoutException($"\"{text}\" did not appear in:\n{Output}");
        }

        public async Task ExitAsync()
        {
            m_process.StandardInput.WriteLine("exit");

            // Waits up to about 30 seconds for the exit and returns without throwing if the
            // process is still running.
            for (int i = 0; i < 300 && !m_process.HasExited; i++)
                await Task.Delay(100);
        }

        public void Dispose()
        {
            // The null check covers a Dispose that was never preceded by StartAsync.
            if (m_process != null && !m_process.HasExited)
                m_process.Kill();

            // An IOException, for example from a file still in use, is swallowed and leaves the
            // folder in place.
            try { Directory.Delete(Folder, true); } catch (IOException) { }
        }
    }
}
