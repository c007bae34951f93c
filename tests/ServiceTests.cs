namespace JalvaRa.Tests
{
    public class ServiceTests
    {
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public async Task PluggedInRecorderIsUploadedAndCopied(bool deleteFilesAfterCopy)
        {
            await using var run = await ServiceRun.StartAsync(deleteFilesAfterCopy);
            // Upload returns false while no username is stored, so credentials go in before the
            // recorder appears.
            await run.SendCredentials("p", updateCredentials: true);
            // The DSS_FLDA folder makes the volume pass IsOlympus, and the mixed-case extensions
            // exercise the case-insensitive match.
            var volume = run.PlugIn("recorder", "DSS_FLDA/A001.DS2", "DSS_FLDA/A002.dss");
            var saved = Path.Combine(run.Root, "saved");
            var saved2 = Path.Combine(run.Root, "saved2");

            // With deleteFilesAfterCopy, it also waits until the volume holds no file at all,
            // markers included.
            await ServiceRun.WaitUntil(() => Directory.Exists(saved) && Directory.GetFiles(saved).Length == 2
                && Directory.Exists(saved2) && Directory.GetFiles(saved2).Length == 2
                && (!deleteFilesAfterCopy || Directory.GetFiles(volume, "*", SearchOption.AllDirectories).Length == 0));

            Assert.Equal(["A001.DS2", "A002.dss"], run.Uploaded());
            // Write stores "audio " plus the relative path, so a file's content shows which
            // recording it came from.
            Assert.Equal("audio DSS_FLDA/A001.DS2", File.ReadAllText(Path.Combine(run.Root, "server", "dictations", "A001.DS2")));
            Assert.Equal("audio DSS_FLDA/A002.dss", File.ReadAllText(Path.Combine(saved, "A002.dss")));
            if (!deleteFilesAfterCopy)
            {
                // A file named recording plus ".uploaded" marks a successful upload.
                Assert.True(File.Exists(Path.Combine(volume, "DSS_FLDA", "A001.DS2.uploaded")));
                Assert.True(File.Exists(Path.Combine(volume, "DSS_FLDA", "A002.dss.uploaded")));
            }
        }

        [Fact]
        public async Task UploadRules()
        {
            await using var run = await ServiceRun.StartAsync(deleteFilesAfterCopy: true);
            var saved = Path.Combine(run.Root, "saved");

            // A refused upload leaves no marker; the file is still copied, but stays on the
            // recorder (checked at the end, when its copying is long over).
            await run.SendCredentials("wrong", updateCredentials: true);
            var refused = run.PlugIn("refused", "DSS_FLDA/A001.DS2");
            await ServiceRun.WaitUntil(() => File.Exists(Path.Combine(run.Root, "saved2", "A001.DS2")));
            Assert.Empty(run.Uploaded());
            Assert.False(File.Exists(Path.Combine(refused, "DSS_FLDA", "A001.DS2.uploaded")));

            // Credentials sent without updateCredentials leave the stored ones in use, and a file
            // whose marker is up to date is not uploaded again.
            await run.SendCredentials("p", updateCredentials: true);
            // Without updateCredentials only Enabled changes, so password "p" stays in use.
            await run.SendCredentials("wrong", updateCredentials: false);
            var prepared = Path.Combine(run.Root, "prepared", "marked");
            ServiceRun.Write(prepared, "DSS_FLDA/B001.wav", "DSS_FLDA/B001.wav.uploaded");
            // Backdating the recording makes its marker the newer file.
            File.SetLastWriteTime(Path.Combine(prepared, "DSS_FLDA", "B001.wav"), DateTime.Now.AddHours(-1));
            // B002.MP3 joins the already prepared folder, so the volume holds both recordings.
            run.PlugIn("marked", "DSS_FLDA/B002.MP3");
            await ServiceRun.WaitUntil(() => File.Exists(Path.Combine(saved, "B001.wav")) && File.Exists(Path.Combine(saved, "B002.MP3")));
            Assert.Equal(["B002.MP3"], run.Uploaded());
            Assert.True(File.Exists(Path.Combine(refused, "DSS_FLDA", "A001.DS2")));
        }

        [Fact]
        public async Task RecordingsFromTheSentDateAreUploaded()
        {
            await using var run = await ServiceRun.StartAsync();
            await run.SendCredentials("p", updateCredentials: true);
            var recordings = Path.Combine(run.Root, "recordings");
            ServiceRun.Write(recordings, "old.wav", "day/new.wav", "new.ds2");
            var from = DateTime.Today.AddDays(-1);
            // Dated a minute before from; the other files carry their write time, which is later.
            File.SetLastWriteTime(Path.Combine(recordings, "old.wav"), from.AddMinutes(-1));

            // The date releases _dateArrived, so the folders are scanned at once rather than after
            // the minute.
            await run.SendDate(from);

            await ServiceRun.WaitUntil(() => File.Exists(Path.Combine(recordings, "day", "new.wav.uploaded"))
                && File.Exists(Path.Combine(recordings, "new.ds2.uploaded")));
            // Files are stored by name alone, so day/new.wav arrives as new.wav.
            Assert.Equal(["new.ds2", "new.wav"], run.Uploaded());
            Assert.False(File.Exists(Path.Combine(recordings, "old.wav.uploaded")));
        }
    }
}
