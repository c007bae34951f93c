namespace JalvaRa
{
    public sealed partial class OlympusBackgroundService
    {
        /// <summary>
        /// An Olympus recorder keeps its dictations in folders at the volume's root whose names
        /// start with DSS, such as DSS_FLDA.
        /// </summary>
        private static bool IsOlympus(string devicePath)
        {
            return Directory.Exists(devicePath) && Directory.EnumerateDirectories(devicePath, "DSS*").Any();
        }

        private static List<string> GetOlympusDrives()
        {
            return DriveInfo.GetDrives()
                .Where(drive => drive.IsReady)
                .Select(drive => drive.RootDirectory.FullName)
                .Where(IsOlympus)
                .ToList();
        }
    }
}
