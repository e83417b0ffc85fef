using System.Net.WebSockets;
using System.Text;
using Newtonsoft.Json;
using System;
using System.Threading.Tasks;

namespace BrideZa.Services;

public class DocsChatBot
{

    private static string teamID = ""; // Replace this with your team ID found at: https://docsbot.ai/teams
    private static string botId = ""; // Replace this with your bot ID found at: https://docsbot.ai/bots
    /// <summary>
    /// Built once from the static fields when the type initializes, so the IDs must be set in
    /// source; changing the fields later has no effect on the URI.
    /// </summary>
    private static readonly Uri apiUri = new Uri($"wss://api.docsbot.ai/teams/{teamID}/bots/{botId}/chat");
   
    public async Task ConnectAsync()
    {
        using (var ws = new ClientWebSocket())
        {
            try
            {
                // With CancellationToken.None an unresponsive server blocks this call with no
                // timeout of its own.
                await ws.ConnectAsync(apiUri, System.Threading.CancellationToken.None);
                Console.WriteLine("Connected!");

                var request = new
                {
                    question = "What is WordPress?",
                    noCitations = false,
                    chatHistory = new string[] { }
                };

                var serializedPayload = JsonConvert.SerializeObject(request);
                // The payload is sent as one UTF-8 text frame; endOfMessage true below marks it
                // complete.
                var requestBuffer = new ArraySegment<byte>(Encoding.UTF8.GetBytes(serializedPayload));

                await ws.SendAsync(requestBuffer, WebSocketMessageType.Text, true, System.Threading.CancellationToken.None);
                // Answers longer than 1024 bytes arrive across several receives, and the loop
                // prints them as one continuous text.
                var buffer = new byte[1024];
                var decoder = Encoding.UTF8.GetDecoder();
                var chars = new char[Encoding.UTF8.GetMaxCharCount(buffer.Length)];

                WebSocketReceiveResult result;

                do
                {
                    // Receive answer content
                    result = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), System.Threading.CancellationToken.None);
                    // The decoder keeps a multi-byte UTF-8 character split across two chunks
                    // until its remaining bytes arrive.
                    int charCount = decoder.GetChars(buffer, 0, result.Count, chars, 0, result.EndOfMessage);
                    Console.Write(chars, 0, charCount);
                } while (!result.EndOfMessage);
                Console.WriteLine();
            }
            catch (Exception e)
            {
                // All failures, connection or protocol, end here with only the message printed;
                // nothing is returned to the caller.
                Console.WriteLine("Exception: " + e.Message);
            }
        }
    }
}
