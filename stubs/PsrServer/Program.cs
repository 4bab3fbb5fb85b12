/*
 * Stand-in for the password-safe server, which cannot be had here: a small ASP.NET Core program
 * that keeps its data in memory (PsrStore, loaded from seed.json beside it) and answers the calls
 * of PsrServiceClient. POST /api/<call> takes the call's arguments as a JSON object and the
 * caller's id in the PsrUserId header and answers the result as JSON, or 400 with the error.
 * GET /realtime stays open and streams notifications, one a line. POST /operator/<event>/<id>
 * pushes an event that no client call causes (UserChanged, GroupChanged, DataBindingChanged).
 * Start: dotnet run --project stubs/PsrServer -- <port>; it binds to 127.0.0.1 only.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using PsrApi.Data;

namespace PsrServer
{
    public static class PsrServerHost
    {
        public static void Main(string[] args)
        {
            Start(int.Parse(args[0])).WaitForShutdown();
        }

        /// <summary>
        /// Starts the server on the port, 0 for a free one; the bound address is in Urls.
        /// </summary>
        public static WebApplication Start(int port)
        {
            var builder = WebApplication.CreateSlimBuilder();
            builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
            builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
            var app = builder.Build();
            var store = new PsrStore(Path.Combine(AppContext.BaseDirectory, "seed.json"));

            app.MapPost("/api/{name}", async (string name, HttpContext context) =>
            {
                var arguments = await JsonSerializer.DeserializeAsync<JsonElement>(context.Request.Body, JsonSerializerOptions.Web);
                var method = typeof(PsrStore).GetMethod(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                if (method == null)
                {
                    return Results.NotFound("unknown call " + name);
                }
                try
                {
                    lock (store)
                    {
                        store.CallerId = Guid.Parse(context.Request.Headers["PsrUserId"]);
                        var values = method.GetParameters()
                            .Select(p => arguments.TryGetProperty(p.Name, out var value) ? value.Deserialize(p.ParameterType, JsonSerializerOptions.Web) : null)
                            .ToArray();
                        var result = method.Invoke(store, values);
                        // Serialised inside the lock and as the declared type, so a base type
                        // hides the store's own members and polymorphic tasks keep their type.
                        var type = method.ReturnType == typeof(void) ? typeof(object) : method.ReturnType;
                        return Results.Content(JsonSerializer.Serialize(result, type, JsonSerializerOptions.Web), "application/json");
                    }
                }
                catch (TargetInvocationException e)
                {
                    return Results.BadRequest(e.InnerException.Message);
                }
            });

            app.MapGet("/realtime", async (HttpContext context) =>
            {
                var channel = store.Listen();
                using var stop = CancellationTokenSource.CreateLinkedTokenSource(context.RequestAborted, app.Lifetime.ApplicationStopping);
                try
                {
                    await context.Response.StartAsync();
                    await context.Response.Body.FlushAsync();
                    await foreach (var line in channel.Reader.ReadAllAsync(stop.Token))
                    {
                        await context.Response.WriteAsync(line + "\n");
                        await context.Response.Body.FlushAsync();
                    }
                }
                catch (OperationCanceledException)
                {
                    // The client went away or the server stops.
                }
                finally
                {
                    store.Unlisten(channel);
                }
            });

            app.MapPost("/operator/{name}/{id}", (string name, Guid id) => store.Push(name, new PsrRealtimeEventArgs { Id = id }));

            app.Start();
            return app;
        }
    }
}
