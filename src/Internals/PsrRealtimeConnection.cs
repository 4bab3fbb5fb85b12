/*
 * The live connection to the server: one long GET of /realtime whose response carries one
 * notification a line, "<event name> <JSON arguments>". Each line raises the event of that name.
 * The constructor returns once the server holds the connection, so no later change is missed.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using PsrApi.Data;

namespace PsrApi.Internals
{
    /// <summary>
    /// Opens the stream in the constructor and hands it to a background task that turns each line
    /// into one event until the stream ends. Handlers therefore run on that task, one line at a
    /// time, in the order the server wrote the lines. The only thing shared with the service client
    /// is the server address, and this class adds no header to its request.
    /// </summary>
    internal class PsrRealtimeConnection
    {
        internal PsrRealtimeConnection(string serverAddress)
        {
            // An infinite timeout keeps the client from cancelling the long-lived request on its
            // own.
            var httpClient = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
            var request = new HttpRequestMessage(HttpMethod.Get, new Uri(new Uri(serverAddress), "realtime"));
            // With ResponseHeadersRead, the blocking Send returns once the headers arrive instead
            // of waiting for a body that does not end. The calling thread, that of the PsrApi
            // constructor, is held only until then.
            var response = httpClient.Send(request, HttpCompletionOption.ResponseHeadersRead);
            response.EnsureSuccessStatusCode();
            // The task is neither awaited nor stored: reading goes on in the background for as
            // long as the stream stays open.
            Task.Run(() => Receive(response.Content.ReadAsStream()));
        }

        public event EventHandler<PsrRealtimeEventServerMessageArgs> ServerMessageReceived;
        public event EventHandler<PsrRealtimeEventContainerChangedArgs> ContainerChanged;
        public event EventHandler<PsrRealtimeEventRoleChangedArgs> RoleChanged;
        public event EventHandler<PsrRealtimeEventUserChangedArgs> UserChanged;
        public event EventHandler<PsrRealtimeEventGroupChangedArgs> GroupChanged;
        public event EventHandler<PsrRealtimeEventDataBindingChangedArgs> DataBindingChanged;

        private async Task Receive(Stream stream)
        {
            using var reader = new StreamReader(stream);
            try
            {
                string line;
                while ((line = await reader.ReadLineAsync()) != null)
                {
                    // A count of 2 splits only at the first space, so spaces inside the JSON stay
                    // whole. For example, "RoleChanged {"id":"…"}" gives "RoleChanged" and the
                    // JSON. A name matching no case is skipped.
                    var parts = line.Split(' ', 2);
                    switch (parts[0])
                    {
                        // The case labels are the event names via nameof, so renaming an event
                        // changes the name it expects on the wire.
                        case nameof(ServerMessageReceived):
                            ServerMessageReceived?.Invoke(this, Read<PsrRealtimeEventServerMessageArgs>(parts[1]));
                            break;
                        case nameof(ContainerChanged):
                            ContainerChanged?.Invoke(this, Read<PsrRealtimeEventContainerChangedArgs>(parts[1]));
                            break;
                        case nameof(RoleChanged):
                            RoleChanged?.Invoke(this, Read<PsrRealtimeEventRoleChangedArgs>(parts[1]));
                            break;
                        case nameof(UserChanged):
                            UserChanged?.Invoke(this, Read<PsrRealtimeEventUserChangedArgs>(parts[1]));
                            break;
                        case nameof(GroupChanged):
                            GroupChanged?.Invoke(this, Read<PsrRealtimeEventGroupChangedArgs>(parts[1]));
                            break;
                        case nameof(DataBindingChanged):
                            DataBindingChanged?.Invoke(this, Read<PsrRealtimeEventDataBindingChangedArgs>(parts[1]));
                            break;
                    }
                }
            }
            catch (IOException)
            {
                // The server closed the connection; no more notifications come.
            }
        }

        private static T Read<T>(string json)
        {
            // The Web options use camelCase and case-insensitive matching, so a property "id"
            // fills Id.
            return JsonSerializer.Deserialize<T>(json, JsonSerializerOptions.Web);
        }
    }
}
