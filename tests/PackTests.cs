/*
 * Tests the pack download: resuming a partial .part file with a range request, checking the
 * finished file, and what is left after a failed check or a cancelled token. The constructor also
 * creates the data directory, because the tests write the .part file into it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using MelriRix;
using Xunit;

namespace Tests
{
    [Collection("launcher")]
    public sealed class PackTests
    {
        private readonly Site site;
        private readonly string url;
        private readonly string part = PackStore.PackPath + ".part";

        public PackTests(Site site)
        {
            this.site = site;
            site.Reset();
            url = site.Url + "pack/game.zip";
            Directory.CreateDirectory(Installer.DataDir);
        }

        [Fact]
        public void APartialPackIsResumedWithARangeRequestAndChecked()
        {
            byte[] whole;
            using (var client = new WebClient()) whole = client.DownloadData(url);
            // A .part that holds the first 300 real bytes makes the download resume at offset 300.
            File.WriteAllBytes(part, whole.Take(300).ToArray());
            var seen = new List<long>();
            PackStore.Download(url, (done, total) => seen.Add(done), CancellationToken.None);
            Assert.Equal(whole, File.ReadAllBytes(PackStore.PackPath));
            Assert.False(File.Exists(part));
            Assert.Contains(site.Server.Seen, l => l.StartsWith("GET /pack/game.zip [bytes=300-] -> 206 " + (whole.Length - 300)));
            // Progress comes at the resume offset, at the full length, and finally as -1.
            Assert.Equal(new long[] { 300, whole.Length, -1 }, seen);
        }

        [Fact]
        public void APackThatFailsTheCheckIsDeletedAndAClosedWindowStopsTheDownload()
        {
            // Zero bytes at the start can't match the pack, so the check fails and both the part
            // and the pack are missing afterwards.
            File.WriteAllBytes(part, new byte[300]);
            Assert.Throws<InvalidDataException>(() => PackStore.Download(url, (done, total) => { }, CancellationToken.None));
            Assert.False(File.Exists(part));
            Assert.False(PackStore.Ready);
            // A token that is already cancelled makes Download throw, and no pack becomes ready.
            Assert.Throws<OperationCanceledException>(() => PackStore.Download(url, (done, total) => { }, new CancellationToken(true)));
            Assert.False(PackStore.Ready);
        }
    }
}
