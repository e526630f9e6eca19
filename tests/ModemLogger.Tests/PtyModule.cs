/*
 * Wraps a Linux pseudo-terminal through libc calls. The constructor opens the master side and
 * links a COM name to the slave side. Send and ReadUntil then act on the master until Dispose
 * removes the link. Each instance takes its own number, so several can exist at once.
 */
using Microsoft.Win32.SafeHandles;
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace ModemLogger.Tests
{
    /// <summary>
    /// Plays the module on a pseudo-terminal: COM{ComPort} in the working directory links to the
    /// slave side, which is what SerialPort opens on Linux, and the test talks on the master side.
    /// </summary>
    internal sealed class PtyModule : IDisposable
    {
        [DllImport("libc", SetLastError = true)] private static extern int posix_openpt(int flags);
        [DllImport("libc")] private static extern int grantpt(int fd);
        [DllImport("libc")] private static extern int unlockpt(int fd);
        [DllImport("libc")] private static extern IntPtr ptsname(int fd);

        private const int O_RDWR = 2, O_NOCTTY = 0x100;
        private static int _next = 50;

        public readonly uint ComPort;
        private readonly string _link;
        private readonly FileStream _master;

        public PtyModule()
        {
            int fd = posix_openpt(O_RDWR | O_NOCTTY);
            // Both grantpt and unlockpt must succeed before the slave path can be opened.
            if (fd < 0 || grantpt(fd) != 0 || unlockpt(fd) != 0)
                throw new IOException("No pseudo-terminal: errno " + Marshal.GetLastWin32Error());
            // A buffer size of 1 turns off FileStream buffering, so Send reaches the slave at once
            // and ReadByte takes only the byte it returns.
            _master = new FileStream(new SafeFileHandle((IntPtr)fd, true), FileAccess.ReadWrite, 1);
            // Interlocked keeps the numbers distinct across tests running in parallel; the first
            // instance gets 51.
            ComPort = (uint)Interlocked.Increment(ref _next);
            _link = "COM" + ComPort;
            // Removes any link left behind at this path, since creating a link over an existing
            // path fails.
            File.Delete(_link);
            File.CreateSymbolicLink(_link, Marshal.PtrToStringAnsi(ptsname(fd)));
        }

        public void Send(byte[] data)
        {
            _master.Write(data, 0, data.Length);
        }

        public string ReadUntil(char end)
        {
            StringBuilder text = new StringBuilder();
            int b;
            // Stops after the end character, which is kept in the result, or when the stream
            // reports no more data.
            while ((b = _master.ReadByte()) >= 0)
            {
                text.Append((char)b);
                if (b == end) break;
            }
            return text.ToString();
        }

        public void Dispose()
        {
            _master.Dispose();
            File.Delete(_link);
        }
    }
}
