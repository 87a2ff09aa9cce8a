using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using RadioGo;
using Xunit;

namespace RadioGo.Tests
{
    /// <summary>Player against the BASS stand-in and the stand-in server's streams.</summary>
    public class PlayerTests : IClassFixture<StubServer>, IDisposable
    {
        readonly StubServer server;
        readonly TempApp app = new TempApp();
        readonly Form form = new Form();
        readonly Settings cfg = new Settings { Fade = false };
        readonly Player player;
        readonly List<string> said = new List<string>();

        public PlayerTests(StubServer server)
        {
            this.server = server;
            player = new Player(form, cfg);
            // The method group said.Add is the handler, so messages land in the list in the order
            // they are raised.
            player.Message += said.Add;
            string error;
            Assert.True(player.Start(out error), error);
        }

        public void Dispose() { player.Dispose(); form.Dispose(); app.Dispose(); }

        Station At(string name, string path) { return new Station { Name = name, Url = server.Url + path }; }

        [Fact]
        public void PlaysAndStops()
        {
            player.Play(At("Love Radio", "/stream/love-radio.mp3"));
            // Play returns while still connecting; Playing turns true only once pumped messages
            // deliver the result.
            Assert.True(player.Connecting);
            Assert.True(Ui.Until(() => player.Playing));
            Assert.Equal(new[] { "Connecting to Love Radio", "Playing Love Radio" }, said);
            player.Stop();
            Assert.False(player.Playing);
            Assert.Equal("Stopped", said.Last());
        }

        [Theory]
        [InlineData("/stream/down.mp3", "The station link is not working right now.")]
        [InlineData("/stream/page.mp3", "This station uses a sound format Radio Go cannot play.")]
        public void AStationThatIsDownSaysWhy(string path, string why)
        {
            player.Play(At("Broken", path));
            Assert.True(Ui.Until(() => !player.Connecting));
            Assert.False(player.Playing);
            // Each broken path gives its own reason, kept in LastError and also spoken as the last
            // message.
            Assert.Equal(why, player.LastError);
            Assert.Equal(why, said.Last());
        }

        [Fact]
        public void AnUnknownHostIsNoInternet()
        {
            // Names under .invalid never resolve, so the failed lookup is reported as having no
            // internet connection.
            player.Play(new Station { Name = "Nowhere", Url = "http://no-such-host.invalid/radio" });
            Assert.True(Ui.Until(() => !player.Connecting));
            Assert.Equal("No internet connection.", player.LastError);
        }

        [Fact]
        public void AStreamThatDropsIsReconnected()
        {
            // The stand-in server cuts every other connection to this station after 6 seconds.
            player.Play(At("Dropping Radio", "/stream/drop.mp3"));
            // The 25 seconds allow for the cut after 6 seconds of play and for the connection time
            // before it.
            Assert.True(Ui.Until(() => said.Contains("The station was cut off. Reconnecting."), 25000));
            // The second wait runs only when the player was not yet back on the station after the
            // first.
            if (!said.Contains("Back on Dropping Radio"))
                Assert.True(Ui.Until(() => said.Contains("Back on Dropping Radio"), 15000));
            Assert.True(player.Playing);
        }

        [Fact]
        public void RecordingWritesTheStreamIntoANamedFile()
        {
            player.Play(At("AC/DC Radio", "/stream/aac-radio.aac"));
            Assert.True(Ui.Until(() => player.Playing));
            string message;
            Assert.True(player.StartRecording(out message), message);
            Assert.True(player.Recording);
            // The result is not asserted; this waits up to 5 seconds for more than 4000 bytes, and
            // the size is checked after recording stops.
            Ui.Until(() => new FileInfo(player.RecordingFile).Length > 4000, 5000);
            player.StopRecording(true);
            Assert.False(player.Recording);

            var file = new FileInfo(player.RecordingFile);
            Assert.Equal(cfg.RecordDir, file.DirectoryName);
            // "AC/DC Radio" becomes "AC DC Radio" in the file name, followed by the date and time
            // and the stream's .aac extension.
            Assert.Matches(@"^AC DC Radio \d{4}-\d\d-\d\d \d\d-\d\d-\d\d\.aac$", file.Name);
            var bytes = File.ReadAllBytes(file.FullName);
            Assert.True(bytes.Length > 4000);
            // The file starts with 0xFF 0xF1, the start of an ADTS frame header, so the stream's
            // AAC data is written to the file.
            Assert.Equal(new byte[] { 0xFF, 0xF1 }, bytes.Take(2));
        }

        [Fact]
        public void TheOutputDevicesAreListedByNameAndTheChoiceIsKept()
        {
            var devices = Player.Devices();
            Assert.Equal(3, devices.Count);
            Assert.DoesNotContain("Default", devices);
            player.SetDevice(devices[1]);
            // SetDevice stores the chosen name in the settings object the player was built with.
            Assert.Equal(devices[1], cfg.Device);
        }

        [Fact]
        public void NothingPlayingIsNothingToRecord()
        {
            string message;
            Assert.False(player.StartRecording(out message));
            // Without a station playing, StartRecording returns false and explains why in message.
            Assert.Equal("Nothing is playing to record.", message);
        }
    }
}
