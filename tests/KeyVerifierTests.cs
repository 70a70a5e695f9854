using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Xunit;

namespace KeyVerificationProgram.Tests
{
    /// <summary>
    /// Runs KeyVerifier as Program.Main does, with typed keys, against the stand-in of stubs/DiscordServer.
    /// </summary>
    public class KeyVerifierTests
    {
        private static readonly string Root = FindRoot(AppContext.BaseDirectory);

        /// <summary>
        /// The trailing separator of BaseDirectory is trimmed because GetDirectoryName would
        /// otherwise return the same folder; if no ancestor holds stubs, the walk ends in a null
        /// that Path.Combine throws on.
        /// </summary>
        private static string FindRoot(string dir) =>
            Directory.Exists(Path.Combine(dir, "stubs")) ? dir : FindRoot(Path.GetDirectoryName(dir.TrimEnd('/'))!);

        private static JsonNode SampleState() =>
            JsonNode.Parse(File.ReadAllText(Path.Combine(Root, "stubs/DiscordServer/state.json")))!;

        /// <summary>
        /// Starts the stand-in on the state and a free port, runs the program on the input, and
        /// returns what each of them printed.
        /// </summary>
        private static async Task<(string Program, string Server)> RunAsync(JsonNode state, string input)
        {
            string stateFile = Path.GetTempFileName();
            File.WriteAllText(stateFile, state.ToJsonString());
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            string url = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}";
            listener.Stop();

            var server = Process.Start(new ProcessStartInfo("dotnet",
                $"run --no-build --project {Root}/stubs/DiscordServer -- {stateFile} --urls {url}") { RedirectStandardOutput = true })!;
            var serverOutput = new StringBuilder();
            var listening = new TaskCompletionSource();
            server.OutputDataReceived += (_, e) =>
            {
                lock (serverOutput)
                    serverOutput.AppendLine(e.Data);
                if (e.Data?.Contains("Now listening on") == true)
                    listening.TrySetResult();
            };
            server.BeginOutputReadLine();
            var programOutput = new StringWriter();
            try
            {
                await listening.Task.WaitAsync(TimeSpan.FromSeconds(60));
                // The environment variable and the console reader and writer are process-wide and
                // are not restored after the run.
                Environment.SetEnvironmentVariable("DISCORD_URL", url);
                Console.SetIn(new StringReader(input));
                Console.SetOut(programOutput);
                // The timeout stops the test from hanging when KeyVerifier never reaches exit.
                await new KeyVerifier().RunAsync().WaitAsync(TimeSpan.FromSeconds(60));
            }
            finally
            {
                server.Kill(true);
                server.WaitForExit();
                File.Delete(stateFile);
            }
            return (programOutput.ToString(), serverOutput.ToString());
        }

        [Theory]
        [InlineData(true, "Error: Could not find one or both servers.")]
        [InlineData(false, "Error: Could not find assigned keys channel.")]
        public async Task StartEndsWhenAServerOrTheChannelIsMissing(bool withoutUserServer, string error)
        {
            var state = SampleState();
            // Removing the guild at index 1 drops the user server, as the parameter name says. The
            // other case empties guild 0's channels, so the assigned keys channel is missing.
            if (withoutUserServer)
                state["guilds"]!.AsArray().RemoveAt(1);
            else
                state["guilds"]![0]!["channels"]!.AsArray().Clear();

            var (program, _) = await RunAsync(state, "ALICE-0001\nexit\n");

            Assert.Contains(error, program);
            // A missing server or channel must end the run before any key is read.
            Assert.DoesNotContain("Enter key", program);
        }

        [Fact]
        public async Task VerifyDeletesTheRecordAndSendsTheInviteInThePrivateChannel()
        {
            var (program, server) = await RunAsync(SampleState(),
                "ALICE-0001\nALICE-0002\nBOB-0001\nalice-0001\nDAVE-0001\nODD-0001\nexit\n");

            // Splitting on the prefix and dropping the text before the first match leaves one
            // segment per key, in input order.
            string[] results = program.Split("Verifying key: ")[1..];
            Assert.Equal(6, results.Length);
            Assert.Contains("Key verified for user Alice.", results[0]);
            Assert.Contains("Key verified for user Alice.", results[1]);
            Assert.Contains("Key verified for user bob.", results[2]);
            Assert.Contains("Key not found or already used.", results[3]);
            Assert.Contains("User dave not found in user server.", results[4]);
            Assert.Contains("Failed to parse assigned key info.", results[5]);

            // The three deletions match the three verified keys, and 101 is the message id of one
            // record in the sample state.
            Assert.Equal(3, Regex.Matches(server, "Deleted message").Count);
            Assert.Contains("Deleted message 101 ", server);
            var created = Assert.Single(Regex.Matches(server, @"Created channel server-for-alice \((\d+)\).*overwrites: (.*)"));
            string overwrites = created.Groups[2].Value;
            // 1024 is Discord's View Channel bit; type 0 marks a role overwrite and type 1 a
            // member, here user 11.
            Assert.Contains("{\"id\":\"1314035239818887179\",\"type\":0,\"deny\":\"1024\",\"allow\":\"0\"}", overwrites);
            Assert.Contains("{\"id\":\"11\",\"type\":1,\"deny\":\"0\",\"allow\":\"1024\"}", overwrites);
            Assert.Contains("{\"id\":\"2\",\"type\":0,\"deny\":\"0\",\"allow\":\"1024\"}", overwrites);
            Assert.DoesNotContain("\"3\"", overwrites);
            string channel = created.Groups[1].Value;
            Assert.Contains($"in channel {channel}: <@11>, your server invite link:\nhttps://discord.gg/alice01", server);
            Assert.Contains($"in channel {channel}: <@11>, here is your server invite link again:\nhttps://discord.gg/alice02", server);
            // User 12's key was verified, but its record carries no invite.
            Assert.Contains(": <@12>, your server invite link is missing.", server);
        }

        [Fact]
        public async Task QuitSkipsBlankLinesAndEndsOnExitInAnyCase()
        {
            // Blank and whitespace-only lines are skipped, and EXIT in upper case still quits, so
            // ALICE-0001 is never read.
            var (program, _) = await RunAsync(SampleState(), "\n   \nEXIT\nALICE-0001\n");

            Assert.Contains("Enter keys to verify. Type 'exit' to quit.", program);
            Assert.DoesNotContain("Verifying key", program);
        }
    }
}
