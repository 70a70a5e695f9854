/*
 * Runs a console loop that checks keys typed by an operator against key records posted in a
 * channel of one Discord server, and hands the matching buyer their invite in a private channel of
 * a second server. RunAsync connects the client, resolves both guilds and the records channel into
 * fields, then passes each typed key to VerifyKeyAsync. VerifyKeyAsync finds the record among the
 * latest messages, parses the username and invite, finds the member, and deletes the record. It
 * then creates or reuses the buyer's channel and posts the invite, re-posting the record if that
 * step fails.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Discord;
using Discord.Net.Rest;
using Discord.WebSocket;
using System.Text.RegularExpressions;

namespace KeyVerificationProgram
{
    public class KeyVerifier
    {
        /// <summary>
        /// Created in RunAsync. All guild and channel lookups go through its cache.
        /// </summary>
        private DiscordSocketClient _client;

        private const string BotToken = "YOUR_BOT_TOKEN";
        private const ulong KeysServerId = 1399830939227521054UL;
        private const ulong AssignedKeysChannelId = 1399858045164589240UL;
        private const ulong UserServerId = 1314035239818887179UL;

        /// <summary>
        /// These three fields are set once in RunAsync. VerifyKeyAsync is only reached after all
        /// three are found non-null.
        /// </summary>
        private SocketGuild _keysGuild;
        private SocketGuild _userGuild;
        private SocketTextChannel _assignedKeysChannel;

        public async Task RunAsync()
        {
            // GuildMembers is needed for _userGuild.Users to hold members for the buyer lookup.
            // MessageContent is needed for message Content to carry the key text.
            // DISCORD_URL, when set, points the REST calls and the gateway at another server.
            string discordUrl = Environment.GetEnvironmentVariable("DISCORD_URL");
            _client = new DiscordSocketClient(new DiscordSocketConfig
            {
                GatewayIntents =
                    GatewayIntents.Guilds |
                    GatewayIntents.GuildMessages |
                    GatewayIntents.GuildMembers |
                    GatewayIntents.MessageContent,
                RestClientProvider = discordUrl == null ? DefaultRestClientProvider.Instance : _ => DefaultRestClientProvider.Instance(discordUrl + "/api/v10/"),
                GatewayHost = discordUrl == null ? null : "ws" + discordUrl.Substring(4)
            });

            _client.Log += LogAsync;

            Console.WriteLine("Logging in...");
            await _client.LoginAsync(TokenType.Bot, BotToken);
            await _client.StartAsync();

            // GetGuild reads the client's cache, so the pause gives the gateway time to deliver
            // guild data after StartAsync. If the guilds have not arrived by then, the method
            // stops at the null check below.
            await Task.Delay(5000);

            _keysGuild = _client.GetGuild(KeysServerId);
            _userGuild = _client.GetGuild(UserServerId);

            if (_keysGuild == null || _userGuild == null)
            {
                Console.WriteLine("Error: Could not find one or both servers.");
                return;
            }

            _assignedKeysChannel = _keysGuild.GetTextChannel(AssignedKeysChannelId);
            if (_assignedKeysChannel == null)
            {
                Console.WriteLine("Error: Could not find assigned keys channel.");
                return;
            }

            Console.WriteLine("Enter keys to verify. Type 'exit' to quit.");
            while (true)
            {
                Console.Write("Enter key: ");
                string inputKey = Console.ReadLine()?.Trim();
                if (string.IsNullOrEmpty(inputKey))
                    continue;

                // "exit" is compared without regard to case, so "EXIT" also ends the loop. The
                // client is then stopped.
                if (inputKey.Equals("exit", StringComparison.OrdinalIgnoreCase))
                    break;

                // Keys are verified one at a time, because each call is awaited before the next
                // prompt.
                await VerifyKeyAsync(inputKey);
            }

            await _client.StopAsync();
        }

        private async Task VerifyKeyAsync(string inputKey)
        {
            Console.WriteLine($"Verifying key: {inputKey}");

            // Fetch messages from assigned keys channel
            var messages = await _assignedKeysChannel.GetMessagesAsync(100).FlattenAsync();

            // Find message containing the key in format:
            // User: username | Key: `key` | ... | Invite: https://discord.gg/code

            var assignedMessage = messages.FirstOrDefault(m => m.Content.IndexOf($"Key: `{inputKey}`", StringComparison.OrdinalIgnoreCase) >= 0);

            // Only the 100 most recent messages are searched. The backticks in the pattern bound
            // the key, so input "abc" matches "Key: `ABC`" but not "Key: `abcd`".
            if (assignedMessage == null)
            {
                Console.WriteLine("Key not found or already used.");
                return;
            }

            var userMatch = Regex.Match(assignedMessage.Content, @"User:\s*(?<username>[^|]+?)\s*\|");
            var keyMatch = Regex.Match(assignedMessage.Content, @"Key:\s*`(?<key>[^`]+)`");
            var inviteMatch = Regex.Match(assignedMessage.Content, @"Invite:\s*(https?://\S+)");

            // A missing Invite field is allowed and handled as null below. A missing User or Key
            // field stops verification before anything is deleted.
            if (!userMatch.Success || !keyMatch.Success)
            {
                Console.WriteLine("Failed to parse assigned key info.");
                return;
            }

            string username = userMatch.Groups["username"].Value.Trim();
            string invite = inviteMatch.Success ? inviteMatch.Groups[1].Value.Trim() : null;

            // Find user in user server by exact username match (case-insensitive)
            if (!_userGuild.HasAllMembers)
                await _userGuild.DownloadUsersAsync();
            // The first member whose username equals the parsed name, ignoring case, is the buyer.
            // If none is found, the record stays in place.
            var user = _userGuild.Users.FirstOrDefault(u => string.Equals(u.Username, username, StringComparison.OrdinalIgnoreCase));
            if (user == null)
            {
                Console.WriteLine($"User {username} not found in user server.");
                return;
            }

            // Delete assigned key message
            try
            {
                // The record is deleted before the channel work, so it cannot be matched again. If
                // channel creation or sending fails after this point, the record is posted again.
                // If the delete fails, nothing else is done and the key stays available.
                await assignedMessage.DeleteAsync();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Failed to delete assigned key message: {ex.Message}");
                return;
            }

            // Create personal channel in user server named "server-for-<username>"
            string channelName = $"server-for-{username}".ToLower();

            // Channel permissions setup

            var adminRoles = _userGuild.Roles.Where(r => r.Permissions.Administrator).ToList();

            // Everyone is denied view, while the buyer and every role with Administrator are
            // allowed. These overwrites are only applied when a new channel is created.
            var overwrites = new[]
            {
                new Overwrite(_userGuild.EveryoneRole.Id, PermissionTarget.Role,
                    new OverwritePermissions(viewChannel: PermValue.Deny)),

                new Overwrite(user.Id, PermissionTarget.User,
                    new OverwritePermissions(viewChannel: PermValue.Allow))
            }.Concat(adminRoles.Select(r => new Overwrite(r.Id, PermissionTarget.Role,
                new OverwritePermissions(viewChannel: PermValue.Allow)
            ))).ToArray();

            // Check if channel already exists
            var existingChannel = _userGuild.TextChannels.FirstOrDefault(c => c.Name == channelName);
            try
            {
                // The name is compared exactly against the lowercased name. For user "Sam" that
                // name is "server-for-sam", so a channel created earlier for the same user is
                // reused.
                if (existingChannel != null)
                {
                    // Channel exists, send invite link again
                    if (invite != null)
                        await existingChannel.SendMessageAsync($"{user.Mention}, here is your server invite link again:\n{invite}");
                    else
                        await existingChannel.SendMessageAsync($"{user.Mention}, your server invite link is missing.");
                }
                else
                {
                    // The overwrites are set in the creation call itself, so the channel never
                    // exists without its view restrictions.
                    var newChannel = await _userGuild.CreateTextChannelAsync(channelName, c =>
                    {
                        c.PermissionOverwrites = overwrites;
                    });

                    // When the record had no invite, the buyer is still mentioned, but with a
                    // message saying the link is missing.
                    if (invite != null)
                        await newChannel.SendMessageAsync($"{user.Mention}, your server invite link:\n{invite}");
                    else
                        await newChannel.SendMessageAsync($"{user.Mention}, your server invite link is missing.");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Failed to send the invite: {ex.Message}");
                // The original record text is posted again as a new bot message, so the key can be
                // matched on a later attempt.
                await _assignedKeysChannel.SendMessageAsync(assignedMessage.Content);
                return;
            }

            Console.WriteLine($"Key verified for user {username}.");
        }

        private Task LogAsync(LogMessage log)
        {
            // Writes the LogMessage's string form, so library log events share the console with
            // the prompts.
            Console.WriteLine(log);
            return Task.CompletedTask;
        }
    }
}
