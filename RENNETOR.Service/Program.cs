using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace RENNETOR.Service;

internal class Program {
    private static async Task Main(string[] args) {
        await Host.CreateDefaultBuilder(args).UseWindowsService(options => {
                options.ServiceName = "Elreza Hardware Connector";
            })
            .ConfigureServices(services => {
                services.AddHostedService<Service>();
            })
            .ConfigureLogging((_, logging) => {
                if (OperatingSystem.IsWindows())
                    logging.AddEventLog(settings => {
                        settings.LogName = "Application";
                        settings.SourceName = "Elreza Hardware Connector";
                    });
            })
#if DEBUG
            .ConfigureAppConfiguration((context, config) => {
                config.AddUserSecrets<Program>();
            })
#endif
            .Build()
            .RunAsync();
    }
}
