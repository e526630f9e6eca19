/*
 * Tests Cmd against a simulated module. The AT and recording tests run a PtyModule whose master
 * side plays the device while Cmd opens the slave side as COM{n}. The failure test uses a port
 * number that no module creates. The zip test works in a fresh temporary folder and deletes it
 * afterwards.
 */
using ModemLogger.Utility;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace ModemLogger.Tests
{
    public class CmdTests
    {
        private const uint ABSENT_PORT = 9999;

        [Fact]
        public async Task StartAsksTheAtPortForItsReplyLines()
        {
            using (PtyModule module = new PtyModule())
            {
                // The reply is sent only after the whole command has arrived, so Cmd must have
                // written the command and its carriage return before any answer exists.
                Task<string> command = Task.Run(() =>
                {
                    string received = module.ReadUntil('\r');
                    // Cmd splits replies on \n and trims \r. The echo line gives "AT$QCPCFG?" and
                    // the next line gives the value line. The lone "\r" becomes empty and is
                    // skipped, and "OK" ends the loop, so exactly three lines come back.
                    module.Send(Encoding.ASCII.GetBytes(
                        "AT$QCPCFG?\r\r\n$QCPCFG: logBaudrate:921600\r\n\r\nOK\r\n"));
                    return received;
                });

                List<string> lines = Cmd.executeAtCmdByComPort(module.ComPort, "AT$QCPCFG?");

                Assert.Equal(new[] { "AT$QCPCFG?", "$QCPCFG: logBaudrate:921600", "OK" }, lines);
                Assert.Equal("AT$QCPCFG?\r", await command);
            }
        }

        [Fact]
        public void RecordingWritesWhatTheModuleSendsUntilStopped()
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".bin");
            // The byte values wrap from 0 to 255, so any chunk that is lost, doubled or reordered
            // makes the final equality fail.
            byte[] sent = Enumerable.Range(0, 3000).Select(i => (byte)i).ToArray();
            SerialPort opened = null;
            using (PtyModule module = new PtyModule())
            {
                Assert.True(Cmd.ReadComPortData(module.ComPort, 921600, (sender, e) =>
                {
                    // As MainWindow.ComPortDataReceivedHandler does.
                    SerialPort sp = (SerialPort)sender;
                    opened = sp;
                    byte[] readBuf = new byte[sp.BytesToRead];
                    sp.Read(readBuf, 0, readBuf.Length);
                    Cmd.WriteFile(path, readBuf, 0, readBuf.Length);
                }));

                for (int i = 0; i < sent.Length; i += 1000)
                {
                    module.Send(sent.Skip(i).Take(1000).ToArray());
                    Thread.Sleep(50);
                }
                // Waits at most 100 × 50 ms = 5 s for the handler, which runs on the port's event
                // thread, to append all 3000 bytes before the port is stopped.
                for (int i = 0; i < 100 && (!File.Exists(path) || new FileInfo(path).Length < sent.Length); i++)
                    Thread.Sleep(50);
                Cmd.StopComPortData();

                Assert.Equal(sent, File.ReadAllBytes(path));
                // The handler kept a reference to the port, so this checks that StopComPortData
                // closed the same port that ReadComPortData opened.
                Assert.False(opened.IsOpen);
            }
            File.Delete(path);
        }

        [Fact]
        public void PortThatCannotBeOpenedGivesNothing()
        {
            Assert.Empty(Cmd.executeAtCmdByComPort(ABSENT_PORT, "AT$QCPCFG?"));
            Assert.False(Cmd.ReadComPortData(ABSENT_PORT, 921600, (sender, e) => { }));
        }

        [Fact]
        public void StopZipsEachSegmentIntoOneZip()
        {
            string folder = Directory.CreateTempSubdirectory().FullName;
            string zipPath = Path.Combine(folder, "mdmlog_20261213120000.zip");
            string[] segments = { "mdmlog_20261213120000.bin", "mdmlog_20261213120000_(2).bin" };
            foreach (string name in segments)
                File.WriteAllText(Path.Combine(folder, name), "data of " + name);

            // The first call creates the zip and the second must add to it, keeping the first
            // entry and the order of the segments.
            foreach (string name in segments)
                Cmd.ZipFiles(new List<string> { Path.Combine(folder, name) }, zipPath, string.Empty);

            // Reads the zip back with System.IO.Compression. This works because an empty password
            // leaves the entries unencrypted.
            using (ZipArchive zip = ZipFile.OpenRead(zipPath))
            {
                Assert.Equal(segments, zip.Entries.Select(entry => entry.Name));
                foreach (ZipArchiveEntry entry in zip.Entries)
                    using (StreamReader reader = new StreamReader(entry.Open()))
                        Assert.Equal("data of " + entry.Name, reader.ReadToEnd());
            }
            Directory.Delete(folder, true);
        }
    }
}
