/*
 * Holds the connection and debug options as integer flags plus a port string, and persists them to
 * a binary file under the user data path. The constructor applies defaults, then overwrites them
 * from the file if it exists. Save writes the same five values back, so the read and write orders
 * must match exactly, as the file has no field names.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace PPTRemote
{
    public class Settings
    {
        private String fileName;
        private int enableWifi;
        private int enableWifiPort;
        private String wifiPort;
        private int bluetoothNotification;
        private int enableDebug;

        public Settings()
        {
            enableWifi = 1;
            enableWifiPort = 0;
            // The default port is kept as text, so BinaryWriter stores it length-prefixed.
            wifiPort = Convert.ToString(53459);
            bluetoothNotification = 1;
            enableDebug = 0;

            this.fileName = PPTRemote.mUserDataPath + "\\Settings\\PPTRemote.dat";
            
            if (File.Exists(fileName)) {
                var reader = new BinaryReader(File.Open(fileName, FileMode.Open));
                try
                {
                    // An empty file keeps every default. In a truncated file, fields read before
                    // the failure keep the file's values and later ones keep defaults: with only
                    // two ints present, wifiPort stays "53459".
                    if (reader.PeekChar() != -1)
                    {
                        enableWifi = reader.ReadInt32();
                        enableWifiPort = reader.ReadInt32();
                        wifiPort = reader.ReadString();
                        bluetoothNotification = reader.ReadInt32();
                        enableDebug = reader.ReadInt32();
                    }
                }
                catch (EndOfStreamException)
                {
                } catch (Exception)
                {
                }
                finally {
                    reader.Close();
                }
            }
        }

        public void Save()
        {
            // FileMode.Create truncates any existing file, so the whole record is rewritten on
            // each save.
            using (BinaryWriter writer = new BinaryWriter(File.Open(fileName, FileMode.Create)))
            {
                writer.Write(enableWifi);
                writer.Write(enableWifiPort);
                writer.Write(wifiPort);
                writer.Write(bluetoothNotification);
                writer.Write(enableDebug);
            }
        }

        public int EnableWifi
        {
            get { return enableWifi; }
            set { enableWifi = value; }
        }

        public int EnableWifiPort
        {
            get { return enableWifiPort; }
            set { enableWifiPort = value; }
        }

        public int EnableBluetoothNotification
        {
            get { return bluetoothNotification; }
            set { bluetoothNotification = value; }
        }

        public void setWifiPort(String p)
        {
            this.wifiPort = p;
        }
        public String getWifiPort()
        {
            return this.wifiPort;
        }

        public int EnableDebug
        {
            get { return enableDebug; }
            set { enableDebug = value; }
        }
        
    }
}
