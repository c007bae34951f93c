using PrileRex;

namespace JalvaRa
{
    public static class Program
    {
        public static void Main(string[] args) => CreateHost(args).Run();

        /// <summary>
        /// Builds the host as the service runs it. Started by Windows as a service, its content
        /// root, and so appsettings.json, is the folder it is installed in.
        /// </summary>
        public static IHost CreateHost(string[] args)
        {
            var builder = Host.CreateApplicationBuilder(args);
            builder.Services.AddWindowsService();
            builder.Services.AddSingleton<PrileRexs>();
            builder.Services.AddHostedService(provider => provider.GetRequiredService<PrileRexs>());
            builder.Services.AddSingleton<OlympusBackgroundService>();
            builder.Services.AddHostedService(provider => provider.GetRequiredService<OlympusBackgroundService>());
            builder.Services.AddHostedService<FolderBackgroundService>();
            return builder.Build();
        }
    }
}
