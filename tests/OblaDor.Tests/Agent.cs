/*
 * Runs the agent as a child process on a free loopback port with its own data folder. The
 * constructor blocks until the agent answers /health, so a constructed Agent is already serving.
 * Send talks to it over HTTP. DataDirectory outlives Dispose, so a second Agent can be started on
 * the same folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;

namespace OblaDor.Tests
{
    // The agent as its users start it: stubs/start --port <free port>, with its own data folder.
    public sealed class Agent : IDisposable
    {
        static readonly HttpClient Http = new HttpClient();
        public readonly string DataDirectory;
        readonly Process process;
        readonly int port;

        public Agent() : this(null, null) { }

        internal Agent(string dataDirectory, string standInError)
        {
            DataDirectory = dataDirectory ?? Directory.CreateTempSubdirectory("kovan-agent-").FullName;
            // Binding port 0 lets the OS pick a free loopback port; the listener is stopped at
            // once so the agent can bind that port itself.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            string root = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "stubs", "start"))) root = Path.GetDirectoryName(root);
            ProcessStartInfo start = new ProcessStartInfo(Path.Combine(root, "stubs", "start"), "--port " + port);
            start.Environment["TS_KOVAN_AGENT_DATA_DIR"] = DataDirectory;
            // The variable is cleared first so a value inherited from the test runner's
            // environment never reaches the agent; only standInError sets it.
            start.Environment.Remove("KOVAN_STANDIN_ERROR");
            if (standInError != null) start.Environment["KOVAN_STANDIN_ERROR"] = standInError;
            process = Process.Start(start);

            // The loop retries every 200 ms. The filter swallows the failure only while fewer than
            // 150 retries have passed and the process is alive. After about 30 seconds, or an
            // early exit, the HttpRequestException escapes the constructor.
            for (int tries = 0; ; tries++)
            {
                try { Send("/health"); return; }
                catch (HttpRequestException) when (tries < 150 && !process.HasExited) { Thread.Sleep(200); }
            }
        }

        // Sends a GET (no body) or a POST of the JSON body, as the TS ERP does, and parses the answer.
        public (int Code, JsonNode Json) Send(string path, string json = null, string token = null, bool protocol = true)
        {
            using HttpRequestMessage request = new HttpRequestMessage(json == null ? HttpMethod.Get : HttpMethod.Post,
                "http://127.0.0.1:" + port + path);
            if (json != null) request.Content = new StringContent(json, Encoding.UTF8, "application/json");
            if (protocol) request.Headers.Add("X-TS-Payment-Protocol", "1.0");
            if (token != null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            using HttpResponseMessage response = Http.Send(request);
            return ((int)response.StatusCode, JsonNode.Parse(response.Content.ReadAsStream()));
        }

        public void Dispose()
        {
            // Kill(true) ends the whole process tree, and the wait makes sure it is gone before
            // another Agent reuses the folder.
            process.Kill(true);
            process.WaitForExit();
        }
    }
}
