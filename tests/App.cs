using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    // Starts PPTRemote through Program.Main in a fresh user folder, with a fresh copy of the sample presentation.
    class App : IDisposable
    {
        /// <summary>
        /// The path climbs four levels up from the build output folder; photo.png must lie beside
        /// this file, as it is copied along with it.
        /// </summary>
        public static readonly string Sample = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/PowerPoint/Sample.txt");

        public readonly string Home;
        private Form mForm;
        private Thread mThread;

        public App(string home = null, bool presentation = true)
        {
            // Passing an earlier App's Home lets a second App read the settings the first one
            // saved under Home/PPTRemote.
            Home = home ?? Path.Combine(Path.GetTempPath(), "ppt-" + Guid.NewGuid());
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Home);
            string copy = null;
            if (presentation)
            {
                string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
                copy = Path.Combine(folder, "Sample.txt");
                File.Copy(Sample, copy);
                File.Copy(Path.Combine(Path.GetDirectoryName(Sample), "photo.png"), Path.Combine(folder, "photo.png"));
            }
            Environment.SetEnvironmentVariable("POWERPOINT_PRESENTATION", copy);

            mThread = new Thread(() => typeof(global::PPTRemote.PPTRemote).Assembly.EntryPoint.Invoke(null, null));
            mThread.SetApartmentState(ApartmentState.STA);
            mThread.Start();
            // Invoke needs a created handle, so Ui and Dispose can work only after this wait
            // succeeds.
            Wait(() => Application.OpenForms.Count > 0 && Application.OpenForms[0].IsHandleCreated);
            mForm = Application.OpenForms[0];
        }

        public string LogFile { get { return Path.Combine(Home, "PPTRemote", "DebugLog.txt"); } }

        public T Ui<T>(Func<Form, T> f)
        {
            // Invoke runs f on the form's thread and blocks until it returns; tests read and
            // change controls only this way.
            return (T)mForm.Invoke(f, mForm);
        }

        public Control Find(string text)
        {
            // Controls are searched among the children of the form's first control. First throws
            // when no text starts with the given one, and Texts keeps the order the tests index
            // by.
            return Ui(form => form.Controls[0].Controls.Cast<Control>().First(c => c.Text.StartsWith(text)));
        }

        public string[] Texts()
        {
            return Ui(form => form.Controls[0].Controls.Cast<Control>().Select(c => c.Text).ToArray());
        }

        // Starts the program and connects a phone without pictures, which gets slide 1 first.
        public static void WithPhone(Action<App, Phone> test)
        {
            using (App app = new App())
            using (Phone phone = new Phone())
            {
                phone.Connect(false);
                Assert.Equal("Welcome", phone.NextSlideTitle());
                test(app, phone);
            }
        }

        public static void Wait(Func<bool> condition)
        {
            // Polls every 50 ms for up to 100 tries, about five seconds, then asserts once more so
            // a condition that is still false fails the test.
            for (int i = 0; i < 100 && !condition(); i++)
                Thread.Sleep(50);
            Assert.True(condition());
        }

        public void Dispose()
        {
            // Close runs on the form's thread; Join then waits for the program's thread to end
            // before the next test builds its App.
            mForm.Invoke((MethodInvoker)mForm.Close);
            mThread.Join();
        }
    }

    // The phone's side of the protocol, as the tests speak it.
    class Phone : IDisposable
    {
        public TcpClient Client;
        private NetworkStream mStream;

        public Phone(int port = 53459)
        {
            // Retries 41 times, 50 ms apart, because the program may not be listening yet; the
            // last failure is rethrown.
            for (int i = 0; Client == null; i++)
            {
                try { Client = new TcpClient("127.0.0.1", port); }
                catch (SocketException) { if (i == 40) throw; Thread.Sleep(50); }
            }
            // A read that gets nothing for five seconds throws an IOException instead of hanging
            // the test.
            Client.ReceiveTimeout = 5000;
            mStream = Client.GetStream();
        }

        public static byte[] Packet(int command, params byte[] data)
        {
            // Phone-to-PC header: 0, the command and a 2-byte big-endian length, so Packet(22, 4)
            // gives 0, 22, 0, 1, 4.
            return new byte[] { 0, (byte)command, (byte)(data.Length >> 8), (byte)data.Length }.Concat(data).ToArray();
        }

        public void Send(int command, params byte[] data)
        {
            SendBytes(Packet(command, data));
        }

        public void SendBytes(byte[] bytes)
        {
            mStream.Write(bytes, 0, bytes.Length);
        }

        public byte[] ReadBytes(int count)
        {
            byte[] data = new byte[count];
            // TCP may deliver fewer bytes than asked, so reads repeat until count is reached; a
            // read of 0 means the PC closed the connection.
            for (int n = 0; n < count; )
            {
                int read = mStream.Read(data, n, count - n);
                if (read == 0)
                    return null;
                n += read;
            }
            return data;
        }

        // Command and data of the next packet from the PC; null when the PC closed the connection.
        public Tuple<int, byte[]> Read(bool alive = false)
        {
            byte[] header = ReadBytes(5);
            if (header == null)
                return null;
            // The PC's header is 5 bytes with a 3-byte big-endian length, so 0, 1, 2 in bytes 2 to
            // 4 gives 258.
            byte[] data = ReadBytes((header[2] << 16) | (header[3] << 8) | header[4]);
            // Command 7 packets are skipped unless alive is set, so only the test that answers
            // them ever sees them.
            if (header[1] == 7 && !alive)
                return Read();
            return Tuple.Create((int)header[1], data);
        }

        // CONNECT, the picture properties of a 480 x 800 phone, then CONNECT_ESTABLISHED with the phone's options.
        public void Connect(bool showCurrentSlide, byte gray = 0, byte mode = 0)
        {
            Send(1);
            Tuple<int, byte[]> ask = Read();
            Assert.Equal(9, ask.Item1);
            Assert.Equal(new byte[] { 1, 94 }, ask.Item2);
            byte show = (byte)(showCurrentSlide ? 1 : 0);
            // 1, 224 and 3, 32 are 480 and 800 big-endian, the same way 1, 94 above is 350.
            Send(9, 0, 0, 0, 0, 1, 224, 3, 32, gray, show, 0, 1);
            Thread.Sleep(100);
            Send(2, gray, show, mode);
        }

        // The texts, each with a 2-byte length, from pos to the end.
        public static string[] Texts(byte[] data, int pos)
        {
            var texts = new System.Collections.Generic.List<string>();
            for (int len; pos < data.Length; pos += 2 + len)
            {
                // Lengths count UTF-8 bytes, big-endian, not characters: 0, 2, 'H', 'i' gives Hi.
                len = (data[pos] << 8) | data[pos + 1];
                texts.Add(Encoding.UTF8.GetString(data, pos + 2, len));
            }
            return texts.ToArray();
        }

        public string NextSlideTitle()
        {
            Tuple<int, byte[]> slide = Read();
            Assert.Equal(11, slide.Item1);
            // One data byte comes before the texts, so they start at 1 and the title is the first
            // of them.
            return Texts(slide.Item2, 1)[0];
        }

        public void Dispose()
        {
            Client.Close();
        }
    }
}
