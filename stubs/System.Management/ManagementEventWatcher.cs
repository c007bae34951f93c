// Stand-in for Windows' WMI volume events (System.Management), which do not exist outside
// Windows. Only the members the service calls. A started watcher raises EventArrived for each
// folder that appears in the folder named by the environment variable VOLUMES_DIR, with
// DriveName that folder's full path: a folder moved in there stands for a volume plugged in.
// Without VOLUMES_DIR no volume ever arrives.
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace System.Management
{
    public class WqlEventQuery
    {
        // The query is not read: the only events here are volume arrivals.
        public WqlEventQuery(string queryOrEventClassName)
        {
        }
    }

    public delegate void EventArrivedEventHandler(object sender, EventArrivedEventArgs e);

    public class EventArrivedEventArgs : EventArgs
    {
        internal EventArrivedEventArgs(IReadOnlyDictionary<string, object?> newEvent)
        {
            NewEvent = newEvent;
        }

        public IReadOnlyDictionary<string, object?> NewEvent { get; }
    }

    public class ManagementEventWatcher : IDisposable
    {
        private PeriodicTimer? _timer;

        public ManagementEventWatcher(WqlEventQuery query)
        {
        }

        public event EventArrivedEventHandler? EventArrived;

        public void Start()
        {
            var volumesDir = Environment.GetEnvironmentVariable("VOLUMES_DIR");
            if (volumesDir == null)
                return;

            Directory.CreateDirectory(volumesDir);
            // Folders present at the start are volumes already attached, not arrivals.
            var seen = new HashSet<string>(Directory.GetDirectories(volumesDir));
            var timer = _timer = new PeriodicTimer(TimeSpan.FromMilliseconds(250));
            _ = Task.Run(async () =>
            {
                while (await timer.WaitForNextTickAsync())
                {
                    foreach (var folder in Directory.GetDirectories(volumesDir))
                    {
                        if (seen.Add(folder))
                            EventArrived?.Invoke(this, new EventArrivedEventArgs(
                                new Dictionary<string, object?> { ["DriveName"] = Path.GetFullPath(folder) }));
                    }
                }
            });
        }

        public void Stop() => _timer?.Dispose();

        public void Dispose() => Stop();
    }
}
