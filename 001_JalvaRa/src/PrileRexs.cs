using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using JalvaRa;

namespace PrileRex
{
    /// <summary>
    /// The upload target, called Lorvivel in the settings window. It listens on the pipe
    /// LorvivelControlPipe for the credentials the window sends, and keeps them, with the date that
    /// FolderBackgroundService receives, in prilerex.json beside appsettings.json, so that a restart
    /// keeps them.
    /// </summary>
    public sealed class PrileRexs : BackgroundService
    {
        private static readonly HttpClient Client = new();
        private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

        private readonly IConfiguration _config;
        private readonly ILogger<PrileRexs> _logger;
        private readonly string _settingsPath;
        private readonly Lock _settingsLock = new();
        private Settings _settings;

        public PrileRexs(IConfiguration config, IHostEnvironment environment, ILogger<PrileRexs> logger)
        {
            _config = config;
            _logger = logger;
            _settingsPath = Path.Combine(environment.ContentRootPath, "prilerex.json");
            _settings = File.Exists(_settingsPath)
                ? JsonSerializer.Deserialize<Settings>(File.ReadAllText(_settingsPath), JsonOptions)!
                : new Settings();
        }

        /// <summary>
        /// The date from which FolderBackgroundService uploads; null while none was ever sent.
        /// </summary>
        public DateTime? UploadFromDate
        {
            get => _settings.UploadFromDate;
            set => Update(settings => settings with { UploadFromDate = value });
        }

        /// <summary>
        /// There is one upload target, whatever the path.
        /// </summary>
        public PrileRexs GetService(string path) => this;

        /// <summary>
        /// PUTs the file to {LorvivelEndpoint}/{apiFolder}/{file name}; true only when the server
        /// accepts it. The endpoint is read at each upload, since the window may change it.
        /// </summary>
        public async Task<bool> Upload(string file, CancellationToken cancellationToken)
        {
            var settings = _settings;
            if (!settings.Enabled || settings.Username == null)
                return false;

            var endpoint = _config["LorvivelEndpoint"]!.TrimEnd('/');
            using var request = new HttpRequestMessage(HttpMethod.Put,
                $"{endpoint}/{settings.ApiFolder}/{Uri.EscapeDataString(Path.GetFileName(file))}");
            request.Headers.Authorization = new AuthenticationHeaderValue("Basic",
                Convert.ToBase64String(Encoding.UTF8.GetBytes($"{settings.Username}:{settings.Password}")));
            await using var content = File.OpenRead(file);
            request.Content = new StreamContent(content);

            using var response = await Client.SendAsync(request, cancellationToken);
            return response.IsSuccessStatusCode;
        }

        /// <summary>
        /// Applies each message of the window: apiFolder, username and password only when
        /// updateCredentials is true, enabled always.
        /// </summary>
        protected override Task ExecuteAsync(CancellationToken stoppingToken)
        {
            return Helper.ListenAsync("LorvivelControlPipe", json =>
            {
                var message = JsonSerializer.Deserialize<Settings>(json, JsonOptions)!;
                Update(settings => message.UpdateCredentials == true
                    ? settings with
                    {
                        ApiFolder = message.ApiFolder, Username = message.Username, Password = message.Password,
                        Enabled = message.Enabled
                    }
                    : settings with { Enabled = message.Enabled });
                _logger.LogInformation("Credentials received; upload enabled: {Enabled}", message.Enabled);
            }, _logger, stoppingToken);
        }

        private void Update(Func<Settings, Settings> change)
        {
            lock (_settingsLock)
            {
                _settings = change(_settings);
                File.WriteAllText(_settingsPath, JsonSerializer.Serialize(_settings, JsonOptions));
            }
        }

        /// <summary>
        /// What prilerex.json holds; the window's message has the same fields and updateCredentials.
        /// </summary>
        private sealed record Settings
        {
            public string? ApiFolder { get; init; }
            public string? Username { get; init; }
            public string? Password { get; init; }
            public bool Enabled { get; init; }
            public bool? UpdateCredentials { get; init; }
            public DateTime? UploadFromDate { get; init; }
        }
    }
}
