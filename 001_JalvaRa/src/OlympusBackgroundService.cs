using System.Collections.Concurrent;
using System.Management;
using System.Net.NetworkInformation;
using PrileRex;

namespace JalvaRa
{
    public sealed partial class OlympusBackgroundService : BackgroundService
    {
        private readonly PrileRexs _services;
        private readonly ILogger<OlympusBackgroundService> _logger;
        private readonly IConfiguration _config;

        // Queue of detected devices waiting to be processed.
        private readonly ConcurrentQueue<string> pendingDevices;

        public OlympusBackgroundService(PrileRexs prileRexs, ILogger<OlympusBackgroundService> logger,
            IConfiguration config)
        {
            _services = prileRexs;
            _logger = logger;
            _config = config;
            pendingDevices = new ConcurrentQueue<string>();
        }

        /// <summary>
        /// Loops until the host stops; each pass awaits one device and hands the work to a
        /// background task, so a slow upload never blocks detection of the next device. An
        /// exception in one pass is logged and the loop continues.
        /// </summary>
        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    // Wait for a new device to be detected.
                    var devicePath = await WaitForNewDeviceAsync(stoppingToken);

                    if (devicePath != null)
                    {
                        _logger.LogInformation("New device detected: {devicePath}", devicePath);

                        if (IsOlympus(devicePath))
                        {
                            _logger.LogInformation("Device is Olympus");
                            // Launch the upload in a new task.
                            _ = Task.Run(async () =>
                            {
                                try
                                {
                                    // Missing UseOlympus counts as true; a value bool.Parse cannot
                                    // read throws and is logged below, and then no copy runs
                                    // either.
                                    if (bool.Parse(_config["UseOlympus"] ?? "true"))
                                        await UploadFromDevice(devicePath, stoppingToken);
                                    var saveLocation =
                                        _config.GetSection("OlympusSaveLocation").Get<List<string>>() ?? new List<string>();
                                    // Copying runs after the upload, so with DeleteFilesAfterCopy
                                    // a file is uploaded before it is removed from the device; one
                                    // that was not stays there.
                                    if (saveLocation.Count > 0) await CopyFromDevice(devicePath, saveLocation, stoppingToken);
                                }
                                catch (Exception e)
                                {
                                    _logger.LogError(e, "Error uploading from device: {devicePath}", devicePath);
                                }
                            });
                        }
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Unexpected error in ExecuteAsync.");
                }
            }
        }

        /// <summary>
        /// Wait until a new volume is detected.
        /// If one or more devices are already pending, return one from the queue.
        /// </summary>
        private Task<string> WaitForNewDeviceAsync(CancellationToken cancellationToken)
        {
            // One completion source per wait; the WMI arrival handler, the network handler and
            // cancellation all race to complete it, and TrySet* makes every completion after the
            // first a no-op.
            var tcs = new TaskCompletionSource<string>();

            // If a device was detected earlier and is waiting, return it.
            if (pendingDevices.TryDequeue(out var pending))
            {
                // Drives queued by an earlier network event are handed out one per call before any
                // new watcher is created.
                tcs.TrySetResult(pending);
                return tcs.Task;
            }
            else
            {
                // Set up WMI event watcher.
                var watcher = new ManagementEventWatcher(new WqlEventQuery(
                    "SELECT * FROM Win32_VolumeChangeEvent WHERE EventType = 2"));

                EventArrivedEventHandler deviceArrivedHandler = (sender, e) =>
                {
                    try
                    {
                        // The first trigger wins, so the network subscription for this wait is
                        // dropped as soon as a volume arrives.
                        NetworkChange.NetworkAvailabilityChanged -= OnNetworkAvailabilityChanged;
                        
                        // DriveName may be missing, giving a null result; ExecuteAsync skips null
                        // paths.
                        var driveName = e.NewEvent["DriveName"]?.ToString();
                        tcs.TrySetResult(driveName);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Error handling device arrival event.");
                        tcs.TrySetException(ex);
                    }
                };

                watcher.EventArrived += deviceArrivedHandler;

                try
                {
                    watcher.Start();
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Failed to start ManagementEventWatcher.");
                    tcs.TrySetException(ex);
                }

                // Subscribed after the watcher starts, so a network change can complete the wait
                // even when the watcher failed to start and the task already faulted; the later
                // result is then ignored.
                NetworkChange.NetworkAvailabilityChanged += OnNetworkAvailabilityChanged;

                // Stop the watcher and unsubscribe when the cancellation token is signaled.
                var registration = cancellationToken.Register(() =>
                {
                    try
                    {
                        watcher.Stop();
                        watcher.Dispose();
                        NetworkChange.NetworkAvailabilityChanged -= OnNetworkAvailabilityChanged;
                        tcs.TrySetCanceled();
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Error during cancellation.");
                    }
                });

                // However the wait ends, its watcher and registration are released, so that they
                // do not pile up over the service's lifetime.
                _ = tcs.Task.ContinueWith(_ =>
                {
                    registration.Dispose();
                    watcher.Stop();
                    watcher.Dispose();
                }, TaskScheduler.Default);
            }

            return tcs.Task;

            // Local function so it captures this call's tcs; removing and adding it by the same
            // delegate is what lets each wait detach its own handler.
            void OnNetworkAvailabilityChanged(object? sender, NetworkAvailabilityEventArgs e)
            {
                try
                {
                    // Unsubscribes on the first event even when the network went down, so only the
                    // first availability change seen during a wait is considered.
                    NetworkChange.NetworkAvailabilityChanged -= OnNetworkAvailabilityChanged;

                    if (e.IsAvailable)
                    {
                        var olympusDrives = GetOlympusDrives();
                        // Every attached Olympus drive is queued, not only a newly plugged one, so
                        // a reconnect retries them all; files already marked as uploaded are
                        // skipped later.
                        if (olympusDrives.Any())
                        {
                            // Queue all found drives and return the first one.
                            foreach (var drive in olympusDrives)
                            {
                                pendingDevices.Enqueue(drive);
                            }

                            // Returns the first queued drive now; the rest are returned by the
                            // following WaitForNewDeviceAsync calls.
                            if (pendingDevices.TryDequeue(out var first))
                                tcs.TrySetResult(first);
                        }
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error handling network availability change.");
                    tcs.TrySetException(ex);
                }
            }
        }

        /// <summary>
        /// Synchronous work returning a completed task. A failure inside one folder is logged and
        /// only ends that folder; the next folder still runs.
        /// </summary>
        private Task CopyFromDevice(string devicePath, List<string> folderPaths, CancellationToken stoppingToken)
        {
            foreach (var folderPath in folderPaths)
            {
                _logger.LogInformation("Copying from {DevicePath} to {FolderPath}", devicePath, folderPath);

                if (stoppingToken.IsCancellationRequested)
                {
                    break;
                }

                try
                {
                    // Retrieve all audio files from the device.
                    IEnumerable<string> files = Helper.SearchForAudioFiles(devicePath);

                    foreach (var file in files)
                    {
                        if (stoppingToken.IsCancellationRequested)
                        {
                            break;
                        }

                        // Compose destination path by combining the folder and the file name.
                        var destinationFile = Path.Combine(folderPath, Path.GetFileName(file));

                        // If the destination file doesn't exist or is older than the source, copy it.
                        if (!File.Exists(destinationFile) || File.GetLastWriteTime(destinationFile) < File.GetLastWriteTime(file))
                        {
                            _logger.LogInformation("Copying file: {File} to {DestinationFile}", file, destinationFile);
                            
                            // Ensure the folder exists.
                            Directory.CreateDirectory(folderPath);
                            
                            // Copy the file
                            File.Copy(file, destinationFile, true);

                            // Optional deletion if DeleteFilesAfterCopy flag is enabled, once the
                            // last folder has its copy; while UseOlympus is on, only a file whose
                            // marker shows it uploaded leaves the device.
                            var uploadedMarker = file + ".uploaded";
                            if (bool.Parse(_config["DeleteFilesAfterCopy"] ?? "false") && folderPath == folderPaths[^1]
                                && (!bool.Parse(_config["UseOlympus"] ?? "true") || File.GetLastWriteTime(uploadedMarker) >= File.GetLastWriteTime(file)))
                            {
                                File.Delete(file);
                                // The marker is deleted with the file so that a later file of the
                                // same name is not treated as already uploaded.
                                if (File.Exists(uploadedMarker))
                                    File.Delete(uploadedMarker);
                            }
                        }
                        else
                        {
                            _logger.LogInformation("File {File} is already up-to-date in {FolderPath}.", file, folderPath);
                        }
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error copying files from {DevicePath} to {FolderPath}", devicePath, folderPath);
                }
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Uploads all audio files from the device that have not been marked as uploaded
        /// or have been modified since the last upload; with uploadFrom, only those last written
        /// on or after it. FolderBackgroundService uploads its folders through it too.
        /// </summary>
        internal async Task UploadFromDevice(string devicePath, CancellationToken stoppingToken, DateTime? uploadFrom = null)
        {
            var files = Helper.SearchForAudioFiles(devicePath);

            foreach (var file in files)
            {
                if (stoppingToken.IsCancellationRequested)
                    break;

                if (uploadFrom != null && File.GetLastWriteTime(file) < uploadFrom)
                    continue;

                // The marker sits beside the audio file on the device, e.g. "D:\DSS\A001.DS2"
                // gives "D:\DSS\A001.DS2.uploaded".
                var uploadedFilePath = file + ".uploaded";

                try
                {
                    // If there's no marker or the file was modified after the marker was created, upload it.
                    if (!File.Exists(uploadedFilePath) ||
                        File.GetLastWriteTime(uploadedFilePath) < File.GetLastWriteTime(file))
                    {
                        _logger.LogInformation("Found file: {File}", file);

                        // The marker path, not the audio path, is what is passed to GetService.
                        var uploaded = await _services.GetService(uploadedFilePath).Upload(file, stoppingToken);
                        if (uploaded)
                        {
                            _logger.LogInformation("Uploaded file: {File}", file);

                            try
                            {
                                await File.Create(uploadedFilePath).DisposeAsync();
                                // Sync the timestamp of the marker with the file.
                                File.SetLastWriteTime(uploadedFilePath, File.GetLastWriteTime(file));
                            }
                            catch (IOException ioEx)
                            {
                                _logger.LogError(ioEx, "Failed to create uploaded file marker for {File}", file);
                                // A marker that cannot be written ends the whole device run, not
                                // just this file, since the device is probably no longer writable
                                // or present.
                                return;
                            }
                        }
                        else
                        {
                            // No marker is written, so this file is tried again on the next
                            // detection.
                            _logger.LogError("Failed to upload file: {file}", file);
                        }
                    }
                    else
                    {
                        _logger.LogInformation("File {file} has already been uploaded.", file);
                    }
                }
                catch (IOException ioEx)
                {
                    _logger.LogError(ioEx, "Cannot check for uploaded marker for {File}", file);
                    return;
                }
            }
        }
    }
}
