// Stand-in for the phone app, a device that this machine lacks: a console program that connects to PPTRemote over
// TCP and speaks the protocol from the phone's side, with the constants and helpers of PPTRemote's Global.
// It reads commands from its input, one a line, and prints every packet it gets as one line.
// Usage: Phone [host] [port] [-width N] [-height N] [-tablet] [-gray] [-noslide] [-mode N] [-save FOLDER]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using PPTRemote;

namespace Phone
{
    class Phone
    {
        const string USAGE = "usage: name | nameversion | connect | next | prev | goto N | list | timer S | hidden | pointer TYPE X Y | draw T | disconnect | quit";

        static string mHost = "127.0.0.1";
        static int mPort = 53459;
        static int mWidth = 480, mHeight = 800, mMode;
        static bool mTablet, mGray, mShowSlide = true;
        static string mSaveFolder;
        static int mPictureWidth, mPictureHeight, mPictures;

        static Object mLocker = new Object();
        static TcpClient mClient;
        static bool mConnecting, mRawName;

        static void Main(string[] args)
        {
            List<string> positional = new List<string>();
            for (int i = 0; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "-width": mWidth = int.Parse(args[++i]); break;
                    case "-height": mHeight = int.Parse(args[++i]); break;
                    case "-tablet": mTablet = true; break;
                    case "-gray": mGray = true; break;
                    case "-noslide": mShowSlide = false; break;
                    case "-mode": mMode = int.Parse(args[++i]); break;
                    case "-save": mSaveFolder = Directory.CreateDirectory(args[++i]).FullName; break;
                    default: positional.Add(args[i]); break;
                }
            }
            if (positional.Count > 0)
                mHost = positional[0];
            if (positional.Count > 1)
                mPort = int.Parse(positional[1]);

            string line;
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                byte[] p = parse(line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
                if (p == null)
                    Console.WriteLine(USAGE);
                else
                    send(p);
            }
        }

        static byte[] parse(string[] words)
        {
            int[] n = new int[3];
            for (int i = 1; i < words.Length; i++)
                if (i > 3 || !int.TryParse(words[i], out n[i - 1]))
                    return null;
            switch (words.Length == 0 ? "" : words[0] + "/" + (words.Length - 1))
            {
                case "name/0": mRawName = true; return packet((int)Global.Commands.GET_SERVER_NAME);
                case "nameversion/0": return packet((int)Global.Commands.GET_SERVER_NAME_VERSION);
                case "connect/0": mConnecting = true; return packet(Global.CONNECT_COMMAND);
                case "next/0": return packet((int)Global.Commands.ACTION_SLIDE_NEXT, 0);
                case "prev/0": return packet((int)Global.Commands.ACTION_SLIDE_PREV, 0);
                case "goto/1": return packet((int)Global.Commands.ACTION_SLIDE_GOTO, (byte)n[0]);
                case "list/0": return packet((int)Global.Commands.ACTION_SLIDE_LIST, 0);
                case "timer/1": return packet((int)Global.Commands.ACTION_TIMER, (byte)n[0]);
                case "hidden/0": return packet((int)Global.Commands.ACTION_SHOW_HIDDEN_SLIDE);
                case "draw/1": return packet((int)Global.Commands.ACTION_DRAW, (byte)n[0]);
                case "disconnect/0": return packet((int)Global.Commands.DISCONNECT);
                case "pointer/3":
                    byte[] p = packet((int)Global.Commands.ACTION_CURSOR_POS, new byte[11]);
                    p[Global.POSITION_POINTER_TYPE] = (byte)n[0];
                    Global.setLengthAtPos(p, Global.POSITION_CURSOR_POS_X_ORG, mPictureWidth);
                    Global.setLengthAtPos(p, Global.POSITION_CURSOR_POS_Y_ORG, mPictureHeight);
                    Global.setLengthAtPos(p, Global.POSITION_CURSOR_POS_X, Math.Abs(n[1]));
                    p[Global.POSITION_CURSOR_POS_X_SIGN] = (byte)(n[1] < 0 ? 0 : 1);
                    Global.setLengthAtPos(p, Global.POSITION_CURSOR_POS_Y, Math.Abs(n[2]));
                    p[Global.POSITION_CURSOR_POS_Y_SIGN] = (byte)(n[2] < 0 ? 0 : 1);
                    return p;
            }
            return null;
        }

        static byte[] packet(int command, params byte[] data)
        {
            byte[] p = new byte[4 + data.Length];
            p[Global.POSITION_COMMAND] = (byte)command;
            Global.setLengthAtPos(p, Global.POSITION_LENGTH, data.Length);
            Global.copy(ref p, data, data.Length, 4);
            return p;
        }

        // Connects when no connection is open (the PC restarts its server after some answers), then sends.
        static void send(byte[] p)
        {
            lock (mLocker)
            {
                try
                {
                    for (int i = 0; mClient == null; i++)
                    {
                        try
                        {
                            TcpClient client = new TcpClient(mHost, mPort);
                            mClient = client;
                            new Thread(() => read(client)) { IsBackground = true }.Start();
                        }
                        catch (SocketException)
                        {
                            if (i == 20)
                                throw;
                            Thread.Sleep(100);
                        }
                    }
                    mClient.GetStream().Write(p, 0, p.Length);
                }
                catch (Exception e)
                {
                    Console.WriteLine("error: " + e.Message);
                }
            }
        }

        static void read(TcpClient client)
        {
            List<byte> buffer = new List<byte>();
            byte[] chunk = new byte[65536];
            try
            {
                int n;
                while ((n = client.GetStream().Read(chunk, 0, chunk.Length)) > 0)
                {
                    buffer.AddRange(chunk.Take(n));
                    while (!mRawName && buffer.Count >= Global.POSITION_DATA)
                    {
                        int len = (buffer[2] << 16) | (buffer[3] << 8) | buffer[4];
                        if (buffer.Count < Global.POSITION_DATA + len)
                            break;
                        show(buffer[Global.POSITION_COMMAND], buffer.GetRange(Global.POSITION_DATA, len).ToArray());
                        buffer.RemoveRange(0, Global.POSITION_DATA + len);
                    }
                }
            }
            catch (IOException)
            {
            }
            if (mRawName)
                Console.WriteLine("server name: " + Encoding.UTF8.GetString(buffer.ToArray()));
            mRawName = false;
            Console.WriteLine("connection closed");
            lock (mLocker)
            {
                if (mClient == client)
                    mClient = null;
            }
            client.Close();
        }

        static void show(int command, byte[] data)
        {
            string text;
            switch ((Global.Commands)command)
            {
                case Global.Commands.GET_ALIVE:
                    send(packet(command));
                    text = "answered";
                    break;
                case Global.Commands.GET_PICTURE_PROPERTIES:
                    byte[] properties = new byte[12];
                    Global.setLengthAtPos(properties, 0, mTablet ? 1 : 0);
                    Global.setLengthAtPos(properties, 4, mWidth);
                    Global.setLengthAtPos(properties, 6, mHeight);
                    properties[8] = (byte)(mGray ? 1 : 0);
                    properties[9] = (byte)(mShowSlide ? 1 : 0);
                    Global.setLengthAtPos(properties, 10, 1);
                    send(packet(command, properties));
                    text = "maximum size " + Global.getLengthAtPos(data, 0) + ", answered " + mWidth + " x " + mHeight;
                    if (mConnecting)
                    {
                        Thread.Sleep(100);
                        send(packet(Global.CONNECT_ESTABLISHED_COMMAND, properties[8], properties[9], (byte)mMode));
                        text += ", connection established";
                    }
                    mConnecting = false;
                    break;
                case Global.Commands.SET_SERVER_NAME_VERSION:
                case Global.Commands.SET_TEXT:
                    text = Encoding.UTF8.GetString(data);
                    break;
                case Global.Commands.SET_LIST:
                    text = texts(data, 0, int.MaxValue);
                    break;
                case Global.Commands.SET_SLIDE:
                    text = texts(data, 1, 3) + (data[0] == 1 ? " (picture follows)" : "");
                    break;
                case Global.Commands.SET_NOTES_ONLY_SLIDE:
                    text = texts(data, 0, 3);
                    break;
                case Global.Commands.SET_PICTURE_SLIDE:
                    text = picture(data, 8);
                    break;
                case Global.Commands.SET_SLIDE_PRELOAD:
                    text = "slide " + Global.getLengthAtPos(data, 0) + (Global.getLengthAtPos(data, 2) == 0 ? " forward" : " back");
                    break;
                case Global.Commands.SET_SLIDE_PRELOAD_NEW:
                    text = "slide " + Global.getLengthAtPos(data, 1) + " of " + Global.getLengthAtPos(data, 3) + ": " + texts(data, 5, 3);
                    break;
                case Global.Commands.SET_PRELOAD_SLIDE_NEW:
                    text = "slide " + Global.getLengthAtPos(data, 1) + " (current " + Global.getLengthAtPos(data, 3) + "): " + picture(data, 12);
                    break;
                default:
                    text = Global.getDataAsString(data, data.Length);
                    break;
            }
            Console.WriteLine((Global.Commands)command + ": " + text);
        }

        // Texts with a 2-byte length each, from pos on.
        static string texts(byte[] data, int pos, int count)
        {
            List<string> result = new List<string>();
            for (; result.Count < count && pos + Global.EXTR_COUNT_LEN <= data.Length; pos += Global.EXTR_COUNT_LEN + Global.getLengthAtPos(data, pos))
                result.Add(Encoding.UTF8.GetString(data, pos + Global.EXTR_COUNT_LEN, Global.getLengthAtPos(data, pos)));
            return "[" + string.Join("] [", result) + "]";
        }

        // A PNG from pos on: its byte count and pixel size (from its header), saved when a folder is given.
        static string picture(byte[] data, int pos)
        {
            mPictureWidth = (Global.getLengthAtPos(data, pos + 16) << 16) | Global.getLengthAtPos(data, pos + 18);
            mPictureHeight = (Global.getLengthAtPos(data, pos + 20) << 16) | Global.getLengthAtPos(data, pos + 22);
            string text = "PNG, " + (data.Length - pos) + " bytes, " + mPictureWidth + " x " + mPictureHeight;
            if (mSaveFolder != null)
            {
                string file = Path.Combine(mSaveFolder, "picture" + (++mPictures) + ".png");
                File.WriteAllBytes(file, data.Skip(pos).ToArray());
                text += ", saved as " + file;
            }
            return text;
        }
    }
}
