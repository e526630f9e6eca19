using ICSharpCode.SharpZipLib.Zip;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;

namespace ModemLogger.Utility
{
    /// <summary>
    /// Device lookup, serial port, file and zip work for MainWindow.
    /// </summary>
    public static class Cmd
    {
        public enum State { STOP, RUN }

        public enum KindOfCom { NONE, LOG_1, LOG_2, UART }

        public delegate void DelegateComPortHandler(object sender, SerialDataReceivedEventArgs e);

        private const int AT_TIMEOUT_MS = 3000;
        private const string LOG_FILE = "ModemLogger.log";

        private static SerialPort _port;
        private static readonly object _logLock = new object();

        /// <summary>
        /// Returns the number of the present COM port of the USB device whose device path
        /// (usb#vid_xxxx&amp;pid_xxxx[&amp;mi_xx]#instance) contains devPath, or 0 when none is present.
        /// </summary>
        public static uint getDevice(string devPath)
        {
            string[] present = SerialPort.GetPortNames();
            using (RegistryKey usb = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum\USB"))
            {
                if (usb == null) return 0;
                foreach (string id in usb.GetSubKeyNames())
                {
                    using (RegistryKey device = usb.OpenSubKey(id))
                    {
                        foreach (string instance in device.GetSubKeyNames())
                        {
                            if (!("usb#" + id + "#" + instance).ToLower().Contains(devPath)) continue;
                            using (RegistryKey param = device.OpenSubKey(instance + @"\Device Parameters"))
                            {
                                string portName = param?.GetValue("PortName") as string;
                                uint comPort;
                                if (portName != null && present.Contains(portName) && portName.StartsWith("COM")
                                    && UInt32.TryParse(portName.Substring(3), out comPort))
                                    return comPort;
                            }
                        }
                    }
                }
            }
            return 0;
        }

        /// <summary>
        /// Sends atCmd to COM{comPort} and returns the reply lines up to OK or ERROR; an empty list
        /// when the port cannot be opened or nothing answers in time.
        /// </summary>
        public static List<string> executeAtCmdByComPort(uint comPort, string atCmd)
        {
            List<string> lines = new List<string>();
            try
            {
                using (SerialPort port = new SerialPort("COM" + comPort, 115200))
                {
                    port.NewLine = "\n";
                    port.ReadTimeout = AT_TIMEOUT_MS;
                    port.Open();
                    port.Write(atCmd + "\r");

                    DateTime end = DateTime.Now.AddMilliseconds(AT_TIMEOUT_MS);
                    while (DateTime.Now < end)
                    {
                        string line = port.ReadLine().Trim('\r');
                        if (line.Length == 0) continue;
                        lines.Add(line);
                        if (line == "OK" || line == "ERROR") break;
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
            return lines;
        }

        /// <summary>
        /// Opens COM{comPort} and hands each DataReceived event to handler until StopComPortData.
        /// </summary>
        public static bool ReadComPortData(uint comPort, int baudRate, DelegateComPortHandler handler)
        {
            SerialPort port = new SerialPort("COM" + comPort, baudRate);
            port.DataReceived += new SerialDataReceivedEventHandler(handler);
            try
            {
                port.Open();
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                port.Dispose();
                return false;
            }
            _port = port;
            return true;
        }

        public static void StopComPortData()
        {
            if (_port == null) return;
            try
            {
                // Closing a port whose device was just unplugged can throw.
                _port.Close();
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
            _port = null;
        }

        public static void WriteFile(string path, byte[] buffer, int offset, int count)
        {
            using (FileStream fs = new FileStream(path, FileMode.Append, FileAccess.Write))
            {
                fs.Write(buffer, offset, count);
            }
        }

        /// <summary>
        /// Adds each file, named by its file name, to the zip at zipPath, keeping the entries
        /// already in it; a non-empty password encrypts the new entries.
        /// </summary>
        public static void ZipFiles(List<string> files, string zipPath, string password)
        {
            using (ZipFile zip = File.Exists(zipPath) ? new ZipFile(zipPath) : ZipFile.Create(zipPath))
            {
                if (!string.IsNullOrEmpty(password)) zip.Password = password;
                zip.BeginUpdate();
                foreach (string file in files)
                {
                    zip.Add(file, Path.GetFileName(file));
                }
                zip.CommitUpdate();
            }
        }

        public static void WriteLog(string line)
        {
            lock (_logLock)
            {
                File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, LOG_FILE), line + Environment.NewLine);
            }
        }
    }
}
