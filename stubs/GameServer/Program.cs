// Stand-in for the game's server (the one NetConfig.LIVE_BASE names), not a rebuild of it: a plain
// ASP.NET Core program with its state in memory that answers every path FenleZo.Net calls
// (Api, TradeApi, AutoUpdater's manifest, the /mp multiplayer socket) with the JSON its DTOs read.
// Nothing is kept after it stops.
//
//   dotnet run --project stubs/GameServer -- --port 5180 [--admin EMAIL]... [--build-version 1.0.0]
//
// It binds 127.0.0.1 only; --port 0 picks a free port. Once listening it prints
//   GameServer listening on http://127.0.0.1:PORT
// The game reaches it with `-server http://127.0.0.1:PORT`; AutoUpdater's fixed manifest host is
// sent here by the Unity stand-in's FENLEZO_HOST_MAP (see the README).
using System;
using System.Linq;
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace GameServer
{
    static class Program
    {
        static async Task<int> Main(string[] args)
        {
            int port = 5180;
            for (int i = 0; i < args.Length; i++)
            {
                string next = i + 1 < args.Length ? args[i + 1] : null;
                switch (args[i])
                {
                    case "--port":
                        if (!int.TryParse(next, out port) || port < 0 || port > 65535)
                        { Console.Error.WriteLine("--port needs a number 0..65535"); return 2; }
                        i++; break;
                    case "--admin": State.AdminEmails.Add(next ?? ""); i++; break;
                    case "--build-version": State.BuildVersion = next ?? State.BuildVersion; i++; break;
                    default:
                        Console.Error.WriteLine("usage: GameServer [--port N] [--admin EMAIL]... [--build-version V]");
                        return 2;
                }
            }

            var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions { Args = new string[0] });
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
            builder.WebHost.ConfigureKestrel(o => o.Listen(IPAddress.Loopback, port));
            var app = builder.Build();
            app.UseWebSockets();

            Routes.Map(app);
            TradeRoutes.Map(app);
            app.Map("/mp", Rooms.Handle);

            await app.StartAsync();
            var addr = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses.First();
            Console.WriteLine("GameServer listening on " + addr);
            await app.WaitForShutdownAsync();
            return 0;
        }
    }

    /// <summary>Request and reply helpers shared by the routes.</summary>
    static class Http
    {
        static readonly JsonSerializerOptions Opts = new JsonSerializerOptions(JsonSerializerDefaults.Web)
        {
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            // Korean messages stay readable (curl); the client reads either form.
            Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        };

        public static IResult Ok(object body) => Results.Json(body, Opts);

        /// <summary>An error body the client's NetJson.ReadErrorBody reads: {error, conflict}.</summary>
        public static IResult Err(int status, string error, bool conflict = false)
            => Results.Json(conflict ? (object)new { error, conflict = true } : new { error }, Opts, statusCode: status);

        public static IResult Unauthorized() => Err(401, "로그인이 필요합니다.");

        /// <summary>The JSON object body, or null when it is missing or not an object.</summary>
        public static async Task<JsonObject> Body(HttpRequest req)
        {
            try { return await JsonNode.ParseAsync(req.Body) as JsonObject; }
            catch (JsonException) { return null; }
        }

        /// <summary>The account whose bearer token the request carries, or null. Call under State.Lock.</summary>
        public static Account Auth(HttpContext c)
        {
            string h = c.Request.Headers.Authorization;
            if (h == null || !h.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) return null;
            return State.Tokens.TryGetValue(h.Substring(7).Trim(), out var a) ? a : null;
        }
    }
}
