/*
 * Hosts a gRPC automation service on Kestrel at the configured address and port, with gRPC
 * reflection and a plain-text reply at the root path. All state is static. _theServer holds the
 * built app, _enabled records whether it is running, and APIOptions holds the enable flag, address
 * and port. UpdateServerSettings applies new options by stopping a running server, swapping the
 * options, and starting again only when the new options enable it. Start and stop report misuse
 * and failures through ErrorHandling.RaiseError with code 8001 instead of throwing to the caller.
 */
using System;
using System.Net;
using System.Threading.Tasks;
using Grpc.AspNetCore.Server;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Pages.Logging;

namespace Pages
{
    public static class APIServer
    {

        private static WebApplication? _theServer = null;

        /// <summary>
        /// Setting this only logs the change and starts or stops nothing, so it is set after the
        /// server has actually started or stopped.
        /// </summary>
        public static bool IsEnabled
        {
            get
            {
                return _enabled;
            }
            set
            {
                _enabled = value;
                if (_enabled)
                    ActivityLog.LogMessage($"API server is running on http://{IPAddress}:{Port}.", LogLevel.Activity);
                else
                    ActivityLog.LogMessage("API server disabled.", LogLevel.Activity);
            }
        }

        private static bool _enabled = false;

        /// <summary>
        /// Begins with the AppSettings defaults; only UpdateServerSettings replaces it.
        /// </summary>
        public static APIOptionsRecord APIOptions { get; private set; } = new APIOptionsRecord(AppSettings.DefaultEnableAPIServer, IPAddress.Parse(AppSettings.DefaultIPAddress), AppSettings.DefaultPort);

        public static bool EnableAPIServer { get => APIOptions.EnableAPIServer; }

        public static IPAddress IPAddress { get => APIOptions.IPAddress; }

        public static UInt16 Port { get => APIOptions.Port; }

        public static async Task StartServer()
        {
            // A second start while running is reported and ignored, so one listener is never bound
            // twice.
            if (IsEnabled == true)
            {
                ErrorHandling.RaiseError(8001, "API server already started");
                return;
            }

            try
            {
                // Configure the server
                var builder = WebApplication.CreateBuilder();
                builder.Services.Configure<Microsoft.Extensions.Hosting.HostOptions>(options =>
                {
                    // Caps how long StopAsync waits for in-flight requests before shutdown
                    // completes.
                    options.ShutdownTimeout = TimeSpan.FromSeconds(2);
                });
                builder.WebHost.ConfigureKestrel(options =>
                {
                    options.Listen(IPAddress, Port, listenOptions =>
                    {
                        // Only HTTP/2 without TLS is accepted, as gRPC needs, so the root GET
                        // below also answers HTTP/2 clients only.
                        listenOptions.Protocols = Microsoft.AspNetCore.Server.Kestrel.Core.HttpProtocols.Http2;
                    });
                });

                builder.Services.AddGrpc();
                builder.Services.AddGrpcReflection();
                _theServer = builder.Build();
                _theServer.MapGrpcService<MyTICSProService>();
                _theServer.MapGrpcReflectionService();
                _theServer.MapGet("/", () => $"TICS Pro 2 gRPC automation service is running on http://{IPAddress}:{Port}. Use TICSPro_gRPC.py or another gRPC client to begin automating.");
            }
            catch (Exception e)
            {
                ErrorHandling.RaiseError(8001, "API server failed to start", e);
                // A failed build leaves no app behind and the state marked not running.
                _theServer = null;
                IsEnabled = false;
                return;

            }

            try
            { 
                // Start the server    
                if (_theServer != null)
                    await _theServer.StartAsync();
                // Marked running only after StartAsync completes without throwing.
                IsEnabled = true;
            }
            catch (Exception e) 
            {
                ErrorHandling.RaiseError(8001, "API server failed to start", e);
                // IsEnabled stays false here, so a later StartServer call can retry.
                _theServer = null;
            }

        }

        public static async Task StopServer()
        {
            if (IsEnabled == false)
            {
                ErrorHandling.RaiseError(8001, "API server already stopped");
                return;
            }

            try
            {   // Stop the server    
                if (_theServer != null)
                    await _theServer.StopAsync();
            }
            catch (Exception e) 
            { 
                ErrorHandling.RaiseError(8001, "API server failed to stop", e);
            }
            // Marked stopped even when StopAsync threw, so a later start is not blocked by the
            // guard.
            IsEnabled = false;
        }


        public static async Task UpdateServerSettings(APIOptionsRecord options)
        {
            // Options identical to the current ones cause no restart.
            if (EnableAPIServer == options.EnableAPIServer
                && IPAddress == options.IPAddress
                && Port == options.Port)
                return;

            if (IsEnabled == true)
                await StopServer();

            APIOptions = options;

            // For example, options with EnableAPIServer false leave the server stopped after the
            // stop above.
            if (EnableAPIServer == true && IsEnabled == false)
                await StartServer();
        }

    }

}
