/*
 * Runs the whole program once per test and checks it from both sides: the texts of its form and
 * the packets a phone receives. Each test builds its own App and usually its own Phone, so no
 * settings, port or show carries over into the next test. The nested usings close the phone before
 * the program. Slides arrive as command 11 and pictures as 12. The first data byte of a slide
 * packet is 1 when a picture follows, 3 when the phone already has it, and 0 for a phone that
 * takes no pictures.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Tests
{
    public class PPTRemoteTests
    {
        [Fact]
        public void StartShowsStateNameAndPortAndListens()
        {
            // an empty settings file leaves every default in place
            string home = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(Path.Combine(home, "PPTRemote", "Settings"));
            File.WriteAllBytes(Path.Combine(home, "PPTRemote", "Settings", "PPTRemote.dat"), new byte[0]);
            using (App app = new App(home))
            using (Phone phone = new Phone())
            {
                // The first three form texts are the state, the machine name and the port.
                string[] texts = app.Texts();
                Assert.Equal("Waiting for a phone", texts[0]);
                Assert.Contains(Environment.MachineName, texts[1]);
                Assert.Contains("53459", texts[2]);
            }
        }

        [Fact]
        public void ServerNameIsAnsweredAndTheServerListensAgain()
        {
            using (App app = new App())
            {
                using (Phone phone = new Phone())
                {
                    // This request gets the machine name as bare bytes with no header, and then
                    // the PC closes the connection. Reading as many bytes as the name has
                    // characters works for an ASCII name.
                    phone.Send(4);
                    Assert.Equal(Environment.MachineName, Encoding.UTF8.GetString(phone.ReadBytes(Environment.MachineName.Length)));
                    Assert.Null(phone.ReadBytes(1));
                }
                using (Phone phone = new Phone())
                {
                    // This connection succeeding shows the PC listens again; this time the name
                    // comes framed as packet 6.
                    phone.Send(5);
                    Tuple<int, byte[]> answer = phone.Read();
                    Assert.Equal(6, answer.Item1);
                    Assert.Equal(Environment.MachineName, Encoding.UTF8.GetString(answer.Item2));
                }
            }
        }

        [Fact]
        public void ConnectShowsConnectedAndSendsTheCurrentSlideWithItsPicture()
        {
            using (App app = new App())
            using (Phone phone = new Phone())
            {
                phone.Connect(true);
                Tuple<int, byte[]> slide = phone.Read();
                Assert.Equal(11, slide.Item1);
                Assert.Equal(1, slide.Item2[0]);
                Assert.Equal(new[] { "Welcome", "PPTRemote sample presentation", "Greet the audience and say what the talk is about." }, Phone.Texts(slide.Item2, 1).Take(3));

                Tuple<int, byte[]> picture = phone.Read();
                Assert.Equal(12, picture.Item1);
                // Bytes 1 to 3 hold the PNG's length, 8 less than the data, so the PNG starts at
                // 8. A PNG ends with the IEND type and a 4-byte CRC, which puts IEND at Length -
                // 8.
                int length = (picture.Item2[1] << 16) | (picture.Item2[2] << 8) | picture.Item2[3];
                Assert.Equal(picture.Item2.Length - 8, length);
                Assert.Equal("IEND", Encoding.ASCII.GetString(picture.Item2, picture.Item2.Length - 8, 4));
                using (Image image = Image.FromStream(new MemoryStream(picture.Item2, 8, length)))
                    Assert.Equal(new Size(350, 360), image.Size);
                App.Wait(() => app.Texts()[0] == "Connected to a phone");

                // the show starts on slide 1, whose picture the phone has: its texts come without it
                phone.Send(20, 0);
                slide = phone.Read();
                Assert.Equal(3, slide.Item2[0]);
                Assert.Equal("Welcome", Phone.Texts(slide.Item2, 1)[0]);
                // slide 2's picture, of another size, follows its texts
                phone.Send(20, 0);
                Assert.Equal(1, phone.Read().Item2[0]);
                Assert.Equal(12, phone.Read().Item1);
            }
        }

        [Fact]
        public void ConnectWithoutPresentationSendsText()
        {
            using (App app = new App(presentation: false))
            using (Phone phone = new Phone())
            {
                phone.Connect(true);
                Tuple<int, byte[]> text = phone.Read();
                // Without a presentation the first packet after connecting is text, command 8, not
                // a slide.
                Assert.Equal(8, text.Item1);
                Assert.Equal("No presentation is open in PowerPoint.", Encoding.UTF8.GetString(text.Item2));
            }
        }

        [Fact]
        public void NextAndPreviousMoveTheShowPastHiddenSlides()
        {
            App.WithPhone((app, phone) =>
            {
                phone.Send(20, 0);
                // The first Next after connecting starts the show on slide 1 instead of moving.
                Assert.Equal("Welcome", phone.NextSlideTitle());
                foreach (string title in new[] { "Agenda", "Results" })
                {
                    // Slide 3 is hidden, so the second Next goes from Agenda straight to Results.
                    phone.Send(20, 0);
                    Tuple<int, byte[]> slide = phone.Read();
                    Assert.Equal(0, slide.Item2[0]);
                    Assert.Equal(title, Phone.Texts(slide.Item2, 1)[0]);
                }
                phone.Send(21, 0);
                Assert.Equal("Agenda", phone.NextSlideTitle());
            });
        }

        [Fact]
        public void PacketsAreFramedWhetherJoinedOrSplit()
        {
            App.WithPhone((app, phone) =>
            {
                // Two whole Next packets, 0, 20, 0, 1 and a data byte 0 each, arrive in one write
                // and must give two slides.
                phone.SendBytes(new byte[] { 0, 20, 0, 1, 0, 0, 20, 0, 1, 0 });
                Assert.Equal("Welcome", phone.NextSlideTitle());
                Assert.Equal("Agenda", phone.NextSlideTitle());

                // Split case: 0, 20 comes now, then 0, 1, 0 finishes that Next and 0, 21, 0 starts
                // a Previous. Its last length byte 1 and data 0 come last. The pauses make each
                // piece likely to arrive in a separate read.
                phone.SendBytes(new byte[] { 0, 20 });
                Thread.Sleep(200);
                phone.SendBytes(new byte[] { 0, 1, 0, 0, 21, 0 });
                Assert.Equal("Results", phone.NextSlideTitle());
                Thread.Sleep(200);
                phone.SendBytes(new byte[] { 1, 0 });
                Assert.Equal("Agenda", phone.NextSlideTitle());
            });
        }

        [Fact]
        public void UnansweredAliveRequestsDisconnect()
        {
            using (App app = new App())
            using (Phone phone = new Phone())
            {
                phone.Connect(false);
                int asked = 0;
                // Read(true) returns the command 7 packets and gives null once the PC closes. Each
                // gap between packets must stay under Phone's five-second receive timeout, or Read
                // throws.
                for (Tuple<int, byte[]> packet; (packet = phone.Read(true)) != null; )
                {
                    if (packet.Item1 == 7 && ++asked <= 2)
                        phone.Send(7);
                }
                // two answered, then three unanswered before the PC lets go
                Assert.Equal(5, asked);
                App.Wait(() => app.Texts()[0] == "Waiting for a phone");
                // Connecting and closing at once only proves that the PC listens again.
                using (Phone next = new Phone()) { }
            }
        }

        [Fact]
        public void DisconnectShowsWaitingAndListensAgain()
        {
            App.WithPhone((app, phone) =>
            {
                App.Wait(() => app.Texts()[0] == "Connected to a phone");
                phone.Send(3);
                Assert.Null(phone.Read());
                App.Wait(() => app.Texts()[0] == "Waiting for a phone");
                using (Phone next = new Phone())
                {
                    next.Connect(false);
                    Assert.Equal("Welcome", next.NextSlideTitle());
                }
            });
        }

        [Fact]
        public void SettingsAreSavedReadBackAndTheNewPortTakesEffect()
        {
            string home;
            using (App app = new App())
            {
                home = app.Home;
                // Find goes by current text, so the port field is found by its default 53459
                // before it is changed.
                CheckBox ownPort = (CheckBox)app.Find("Own Wi-Fi port");
                Control port = app.Find("53459");
                Button save = (Button)app.Find("Save");
                // Ui takes a function, so these lambdas return an unused 0. Checking, typing and
                // clicking all happen on the form's thread.
                app.Ui(form => { ownPort.Checked = true; port.Text = "port"; save.PerformClick(); return 0; });
                // Non-numeric text saves back as 53459.
                Assert.Equal("53459", app.Texts()[5]);
                app.Ui(form => { port.Text = "53470"; save.PerformClick(); return 0; });
                Assert.Contains("53470", app.Texts()[2]);
                using (Phone phone = new Phone(53470)) { }
                // The old port refuses connections once the new one takes effect.
                Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", 53459));
            }
            // The same Home makes this program read the settings file the first one saved.
            using (App app = new App(home))
            {
                Assert.True(((CheckBox)app.Find("Own Wi-Fi port")).Checked);
                Assert.Equal("53470", app.Texts()[5]);
                using (Phone phone = new Phone(53470)) { }
            }
        }

        [Fact]
        public void DebugLogGetsThePacketsOnlyWhileOn()
        {
            using (App app = new App())
            {
                using (Phone phone = new Phone())
                {
                    phone.Send(5);
                    phone.Read();
                }
                // Reading the log before debug is turned on requires the file to exist already, or
                // ReadAllText throws.
                Assert.DoesNotContain("Receive Data", File.ReadAllText(app.LogFile));

                CheckBox debug = (CheckBox)app.Find("Debug log");
                Button save = (Button)app.Find("Save");
                app.Ui(form => { debug.Checked = true; save.PerformClick(); return 0; });
                using (Phone phone = new Phone())
                {
                    phone.Send(5);
                    phone.Read();
                }
                // 00-05-00-00 is the request packet 0, 5, 0, 0 in the dashed hex form that
                // BitConverter.ToString produces.
                Assert.Contains("Receive Data : 00-05-00-00", File.ReadAllText(app.LogFile));
            }
        }
    }
}
