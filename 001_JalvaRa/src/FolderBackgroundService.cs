using System.Text.Json;
using PrileRex;

namespace JalvaRa
{
    /// <summary>
    /// Uploads the recordings in the MonitorPaths folders last written on or after the date the
    /// window sends over LorvivelFolderControlPipe (all of them while none was ever sent). It looks
    /// when it starts, when a date arrives and every minute, reading MonitorPaths afresh each time.
    /// </summary>
    public sealed class FolderBackgroundService : BackgroundService
    {
        private readonly PrileRexs _services;
        private readonly OlympusBackgroundService _uploader;
        private readonly ILogger<FolderBackgroundService> _logger;
        private readonly IConfiguration _config;

        // Released when a date arrives, so that the folders are looked at again at once.
        private readonly SemaphoreSlim _dateArrived = new(0);

        public FolderBackgroundService(PrileRexs prileRexs, OlympusBackgroundService uploader,
            ILogger<FolderBackgroundService> logger, IConfiguration config)
        {
            _services = prileRexs;
            _uploader = uploader;
            _logger = logger;
            _config = config;
        }

        protected override Task ExecuteAsync(CancellationToken stoppingToken)
        {
            var listen = Helper.ListenAsync("LorvivelFolderControlPipe", json =>
            {
                _services.UploadFromDate = JsonSerializer.Deserialize<DateTime>(json);
                _logger.LogInformation("Uploading from {Date}", _services.UploadFromDate);
                _dateArrived.Release();
            }, _logger, stoppingToken);
            return Task.WhenAll(listen, UploadFromFoldersAsync(stoppingToken));
        }

        private async Task UploadFromFoldersAsync(CancellationToken stoppingToken)
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                // The window writes one empty entry for an empty box; it is skipped.
                var folders = _config.GetSection("MonitorPaths").Get<List<string>>() ?? new List<string>();
                foreach (var folder in folders.Where(folder => !string.IsNullOrEmpty(folder)))
                {
                    try
                    {
                        await _uploader.UploadFromDevice(folder, stoppingToken, _services.UploadFromDate);
                    }
                    catch (Exception ex) when (!stoppingToken.IsCancellationRequested)
                    {
                        _logger.LogError(ex, "Error uploading from folder: {Folder}", folder);
                    }
                }

                await _dateArrived.WaitAsync(TimeSpan.FromMinutes(1), stoppingToken);
            }
        }
    }
}
