/*
 * Loads and saves this window's settings and passes some of them to a background service. On
 * construction it fills the fields from appsettings.json in the working directory. The save button
 * writes the fields back to that file as JSON, then sends the folder, username, password and flags
 * as one JSON object over the named pipe LorvivelControlPipe. When a date is picked, it also sends
 * that date over LorvivelFolderControlPipe. Both path boxes hold semicolon-separated lists that
 * are joined on load and split on save, and the file is written before any pipe connects, so it
 * stays saved even when the service does not answer.
 */
using Microsoft.Win32;
using System;
using System.IO;
using System.IO.Pipes;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;

namespace JalneZa
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
            
            // LoadConfig is async void, so the constructor returns before the file is read, and
            // the fields fill in when the read resumes on the UI thread.
            LoadConfig();
        }

        /// <summary>
        /// The settings file is resolved against the working directory, not the executable folder.
        /// It is only read, and a file that cannot be parsed leaves the defaults in the window.
        /// </summary>
        private async void LoadConfig()
        {
            if (File.Exists("appsettings.json"))
            {
                using var stream = File.Open("appsettings.json", FileMode.Open, FileAccess.Read);
                using var reader = new StreamReader(stream);
                var json = await reader.ReadToEndAsync();

                Config? config = null;
                // A JsonException leaves config null, so the window keeps its defaults instead of
                // failing on load.
                try
                {
                    config = JsonSerializer.Deserialize<Config>(json);
                }
                catch (JsonException)
                {
                }
                if (config != null)
                {
                    LorvivelEndpoint.Text = config.LorvivelEndpoint;
                    // The list is joined with semicolons, so a two-folder array becomes "A;B",
                    // which is the inverse of the split in SaveButton_Click.
                    SaveLocation.Text = string.Join(";", config.MonitorPaths!);
                    UseOlympus.IsChecked = config.UseOlympus;
                    // A file without this key leaves the Olympus box with its current text.
                    if(config.OlympusSaveLocation != null)
                        OlympusSaveLocation.Text = string.Join(";", config.OlympusSaveLocation);
                    DeleteFilesAfterCopy.IsChecked = config.DeleteFilesAfterCopy;
                }
            }
        }

        private async void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            string jsonString;
            FileStream settingsFile;
            try
            {
                // OpenOrCreate does not truncate an existing file, which is why the stream length
                // is set to jsonString.Length after writing.
                settingsFile = File.Open("appsettings.json", FileMode.OpenOrCreate);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                MessageBox.Show("Nastavitev ni mogoče shraniti", "", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            using (var stream = settingsFile)
            {
                // An empty box splits into an array holding one empty string, not an empty array.
                var saveLocations = SaveLocation.Text.Split(';');
                var olympusSaveLocations = OlympusSaveLocation.Text.Split(';');
                var config = new Config
                {
                    LorvivelEndpoint = LorvivelEndpoint.Text,
                    MonitorPaths = saveLocations,
                    UseOlympus = UseOlympus.IsChecked?? false,
                    DeleteFilesAfterCopy = DeleteFilesAfterCopy.IsChecked ?? false,
                    OlympusSaveLocation = olympusSaveLocations
                };

                jsonString = JsonSerializer.Serialize(config);
                using (var swriter = new StreamWriter(stream))
                {
                    await swriter.WriteAsync(jsonString);
                    stream.SetLength(jsonString.Length);
                }
            }

            // The anonymous property names become the JSON keys as written, for example apiFolder.
            // enabled is always true, and updateCredentials is serialized as null if the box is
            // indeterminate.
            var credentials = new
            {
                apiFolder = Folder.Text,
                username = Username.Text,
                password = Password.Password,
                enabled = true,
                updateCredentials = UpdateCredentials.IsChecked
            };
            
            var json = JsonSerializer.Serialize(credentials);

            // The "." server name means the pipe is on the local machine, and this side only
            // writes.
            using var pipeClient = new NamedPipeClientStream(".", "LorvivelControlPipe", PipeDirection.Out);

            // The save message only shows once the service has accepted the connection; when it
            // does not within five seconds, the window says so.
            try
            {
                await pipeClient.ConnectAsync(5000);
            }
            catch (TimeoutException)
            {
                MessageBox.Show("Storitev se ne odziva", "", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            // AutoFlush pushes each write into the pipe without waiting for the writer to be
            // disposed.
            using var writer = new StreamWriter(pipeClient) { AutoFlush = true };
            await writer.WriteAsync(json);

            // SelectedDate is a nullable DateTime, and the inner null check guards the use of
            // Value.
            if (UploadFromDate.SelectedDate != default(DateTime))
            {
                if (UploadFromDate.SelectedDate != null)
                {
                    var newDate = UploadFromDate.SelectedDate.Value;                    
                    // With default options the date is serialized as an ISO 8601 JSON string.
                    jsonString = JsonSerializer.Serialize(newDate);
                    await using var folderPipeClient = new NamedPipeClientStream(".", "LorvivelFolderControlPipe", PipeDirection.Out);
                    // Unlike the control pipe, this connect has no timeout and waits until the
                    // service is listening.
                    await folderPipeClient.ConnectAsync();
                    await using var swriter = new StreamWriter(folderPipeClient) { AutoFlush = true };
                    await swriter.WriteAsync(jsonString);
                }
            }

            // This point is reached only after the control message, and any date message, have
            // been written.
            MessageBox.Show("Nastavitve shranjene", "", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void SaveSelect_Click(object sender, RoutedEventArgs e)
        {
            OpenFolderDialog dlg = new OpenFolderDialog();
            dlg.Title = "Izberite mapo s posnetki";

            if (dlg.ShowDialog() == true)
            {
                // The picked folder replaces the whole box, so any other semicolon-separated
                // entries are dropped.
                SaveLocation.Text = dlg.FolderName;

            }
        }

        private void OlympusSaveSelect_Click(object sender, RoutedEventArgs e)
        {
            OpenFolderDialog dlg = new OpenFolderDialog();
            dlg.Title = "Izberite mapo za kopiranje";

            if (dlg.ShowDialog() == true)
            {
                OlympusSaveLocation.Text = dlg.FolderName;
            }
        }

        private void UpdateCredentials_Checked(object sender, RoutedEventArgs e)
        {
            // The three credential inputs are enabled only while the box is ticked, but their
            // values are sent on save either way, alongside updateCredentials.
            if(UpdateCredentials.IsChecked == true)
            {
                Folder.IsEnabled = true;
                Username.IsEnabled = true;
                Password.IsEnabled = true;
            }
            else
            {
                Folder.IsEnabled = false;
                Username.IsEnabled = false;
                Password.IsEnabled = false;
            }
        }

        /// <summary>
        /// Default serializer options are used both ways, so the JSON keys are these exact property
        /// names.
        /// </summary>
        private class Config
        {
            public required string LorvivelEndpoint { get; set; }
            public required string[] MonitorPaths { get; set; }
            public bool UseOlympus { get; set; } = false;
            public string[]? OlympusSaveLocation { get; set; }
            public bool DeleteFilesAfterCopy { get; set; }
            public DateTime? UploadFromDate { get; set; }
        }
    }
}
