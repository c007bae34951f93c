using System.IO.Pipes;

namespace JalvaRa
{
    public static class Helper
    {
        private static readonly string[] AudioExtensions = [".dss", ".ds2", ".wav", ".mp3"];

        /// <summary>
        /// Every audio file below path, in all subfolders, matched by extension without regard to
        /// case. The list is read whole first, since callers delete files while going through it.
        /// </summary>
        public static IEnumerable<string> SearchForAudioFiles(string path)
        {
            return Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories)
                .Where(file => AudioExtensions.Contains(Path.GetExtension(file), StringComparer.OrdinalIgnoreCase))
                .ToList();
        }

        /// <summary>
        /// Serves the named pipe until the host stops, one client after another; each client
        /// writes one message and closes the pipe, and the text is handed to handleMessage. A
        /// message that fails is logged and the next client is served.
        /// </summary>
        public static async Task ListenAsync(string pipeName, Action<string> handleMessage, ILogger logger,
            CancellationToken stoppingToken)
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    await using var pipe = new NamedPipeServerStream(pipeName, PipeDirection.In, 1,
                        PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                    await pipe.WaitForConnectionAsync(stoppingToken);
                    using var reader = new StreamReader(pipe);
                    handleMessage(await reader.ReadToEndAsync(stoppingToken));
                }
                catch (Exception ex) when (!stoppingToken.IsCancellationRequested)
                {
                    logger.LogError(ex, "Error handling a message on pipe {PipeName}", pipeName);
                }
            }
        }
    }
}
