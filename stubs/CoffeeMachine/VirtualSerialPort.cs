// Stand-in per il cavo seriale della macchina del caffè: uno pseudo-terminale, il cui lato slave
// resta aperto ed è collegato come ./COMn (la porta di COMClass), e il cui lato master, Machine,
// è quello della macchina: vi legge i comandi e vi scrive le risposte.
namespace CoffeeMachineByCOM
{
    using System;
    using System.IO;
    using System.Runtime.InteropServices;
    using Microsoft.Win32.SafeHandles;

    public class VirtualSerialPort : IDisposable
    {
        public Stream Machine;
        private int slave;
        private string link;
        const int O_RDWR_NOCTTY = 0x102;

        [DllImport("libc")]
        private static extern int posix_openpt(int flags);
        [DllImport("libc")]
        private static extern int grantpt(int fd);
        [DllImport("libc")]
        private static extern int unlockpt(int fd);
        [DllImport("libc")]
        private static extern IntPtr ptsname(int fd);
        [DllImport("libc")]
        private static extern int open(string path, int flags);
        [DllImport("libc")]
        private static extern int close(int fd);

        public VirtualSerialPort(string portName)
        {
            int master = posix_openpt(O_RDWR_NOCTTY);
            grantpt(master);
            unlockpt(master);
            string slaveName = Marshal.PtrToStringAnsi(ptsname(master));
            slave = open(slaveName, O_RDWR_NOCTTY);
            link = Path.Combine(Environment.CurrentDirectory, portName);
            File.Delete(link);
            File.CreateSymbolicLink(link, slaveName);
            Machine = new FileStream(new SafeFileHandle((IntPtr)master, true), FileAccess.ReadWrite, 1);
        }

        public void Dispose()
        {
            File.Delete(link);
            close(slave);
            Machine.Dispose();
        }
    }
}
