namespace CoffeeMachineByCOM.Tests
{
    using System;
    using System.IO.Ports;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using Xunit;

    // Ogni test fa la macchina su ./COM7; COMClass ha stato statico (il watchdog), quindi uno alla volta
    public class COMClassTests : IDisposable
    {
        private VirtualSerialPort machine = new VirtualSerialPort("COM7");
        private COMClass com = new COMClass();

        public COMClassTests()
        {
            Assert.True(com.Open(new SerialPort("COM7")));
        }

        public void Dispose()
        {
            com.Close();
            machine.Dispose();
        }

        // Legge n byte dalla parte della macchina, entro ms millisecondi
        private static byte[] Receive(VirtualSerialPort port, int n, int ms = 3000)
        {
            byte[] data = new byte[n];
            Task read = Task.Run(() => { for (int got = 0; got < n; ) got += port.Machine.Read(data, got, n - got); });
            Assert.True(read.Wait(ms), "nessun comando arrivato");
            return data;
        }

        private static void NothingArrives(VirtualSerialPort port, int ms)
        {
            Assert.False(Task.Run(() => port.Machine.ReadByte()).Wait(ms), "arrivato un comando di troppo");
        }

        [Fact]
        public void Connect()
        {
            Assert.True(com.exist());
            Assert.True(com.isOpen());
            Assert.False(new COMClass().Open(new SerialPort("COM9")));
        }

        [Fact]
        public void Beverage()
        {
            com.setBeverageCMD(0x11, 0x22, 0x33, 0x44, 0x55, 0x66, 0x77);
            com.SendBeverageCMD(COMClass.beverageType.SHORT_COFFEE);
            com.SendBeverageCMD(COMClass.beverageType.CAPPUCCINO);
            Assert.Equal(new byte[] { 0x0A, 0x05, 0x82, 0x0F, 0x11, 0xC6 }, Receive(machine, 6));
            Assert.Equal(new byte[] { 0x0A, 0x05, 0x82, 0x0F, 0x66, 0xB1 }, Receive(machine, 6));
        }

        [Fact]
        public void ParameterRead()
        {
            com.SendParRead(1200, 2);
            com.SendParRead(100, 1);
            Assert.Equal(new byte[] { 0x0A, 0x07, 0x95, 0xF0, 0x04, 0xB0, 0x02, 0x8B }, Receive(machine, 8));
            Assert.Equal(new byte[] { 0x0A, 0x07, 0x95, 0x0F, 0x00, 0x64, 0x01, 0xA7 }, Receive(machine, 8));
        }

        [Fact]
        public void ParameterWrite()
        {
            com.SendParWrite(200, 0x12345678);
            Assert.Equal(new byte[] { 0x0A, 0x0A, 0x90, 0x0F, 0x00, 0xC8, 0x12, 0x34, 0x56, 0x78, 0x0A }, Receive(machine, 11));
        }

        [Fact]
        public void LoadTest()
        {
            com.SendTest(0x0102, 10, 20, 30, 40);
            com.SendTest(3, 10, 20, 30);
            Assert.Equal(new byte[] { 0x0A, 0x0A, 0x80, 0x0F, 0x01, 0x02, 0x0A, 0x14, 0x1E, 0x28, 0xF1 }, Receive(machine, 11));
            Assert.Equal(new byte[] { 0x0A, 0x08, 0x80, 0x0F, 0x03, 0x0A, 0x14, 0x1E, 0xDB }, Receive(machine, 9));
        }

        [Fact]
        public void RawCommand()
        {
            com.SendGenericCmd(new byte[] { 0x0A, 0x04, 0x50, 0x0F, 0x00 });
            com.SendGenericCmd_No_Check(new byte[] { 0x0A, 0x04, 0x50, 0x0F, 0x99 });
            com.SendGenericCmd(new byte[] { 0x0A, 0x04, 0x50, 0x0F }); // senza posto per il check
            Assert.Equal(new byte[] { 0x0A, 0x04, 0x50, 0x0F, 0x04 }, Receive(machine, 5));
            Assert.Equal(new byte[] { 0x0A, 0x04, 0x50, 0x0F, 0x99 }, Receive(machine, 5));
            Assert.Equal(new byte[] { 0x0A, 0x04, 0x50, 0x0F, 0x04 }, Receive(machine, 5));
        }

        [Fact]
        public void DataPoll()
        {
            com.SendDati0_1();
            Assert.Equal(new byte[] { 0x0A, 0x04, 0x60, 0x0F, 0x34 }, Receive(machine, 5));
            Assert.Equal(new byte[] { 0x0A, 0x04, 0x70, 0x0F, 0x24 }, Receive(machine, 5));
        }

        [Fact]
        public void Queue()
        {
            com.setTimingReq(50);
            com.SendParRead(1, 1);
            com.SendDati0_1();
            Assert.Equal(new byte[] { 0x0A, 0x07, 0x95, 0x0F, 0x00, 0x01, 0x01, 0xC2 }, Receive(machine, 8));
            Assert.Equal(new byte[] { 0x0A, 0x04, 0x60, 0x0F, 0x34 }, Receive(machine, 5));
            Assert.Equal(new byte[] { 0x0A, 0x04, 0x70, 0x0F, 0x24 }, Receive(machine, 5));
            com.setTimingReq(1000);
            com.SendDati0_1();
            Assert.Equal(new byte[] { 0x0A, 0x04, 0x60, 0x0F, 0x34 }, Receive(machine, 5));
            com.resetCommandList();
            NothingArrives(machine, 1500);
        }

        [Fact]
        public void ReceiveReplies()
        {
            byte[] xorFrame = { 0xA0, 0x04, 0x11, 0x22, 0xC2 };
            byte[] crcFrame = { 0xD0, 0x06, 0x95, 0x0F, 0x33, 0x64, 0x72 };
            // byte spuri (anche un D0 con lunghezza 1), poi per ogni protocollo un frame valido e uno col check errato
            byte[] bytes = new byte[] { 0x01, 0x02, 0xD0, 0x01 }.Concat(xorFrame).Concat(new byte[] { 0xA0, 0x04, 0x11, 0x22, 0xC3 })
                .Concat(new byte[] { 0xD0, 0x06, 0x95, 0x0F, 0x33, 0x64, 0x73 }).Concat(crcFrame).ToArray();
            machine.Machine.Write(bytes, 0, bytes.Length);
            for (int i = 0; i < 100 && com.listMessages.Count < 2; i++) Thread.Sleep(30);
            Assert.Equal(new[] { xorFrame, crcFrame }, com.listMessages.Select(m => m.message));
        }

        [Fact]
        public void Watchdog()
        {
            com.SendDati0_1();
            Receive(machine, 10);
            Assert.True(com.sentMsg);
            for (int i = 0; i < 150 && com.sentMsg; i++) Thread.Sleep(100);
            Assert.False(com.sentMsg);
            Assert.True(com.isOpen());
            com.SendParRead(1200, 2);
            Assert.Equal(new byte[] { 0x0A, 0x07, 0x95, 0xF0, 0x04, 0xB0, 0x02, 0x8B }, Receive(machine, 8));
        }

        [Fact]
        public void CloseAndChange()
        {
            using (VirtualSerialPort second = new VirtualSerialPort("COM8"))
            {
                com.Change(new SerialPort("COM8"));
                com.SendDati0_1();
                Assert.Equal(new byte[] { 0x0A, 0x04, 0x60, 0x0F, 0x34, 0x0A, 0x04, 0x70, 0x0F, 0x24 }, Receive(second, 10));
                Assert.True(com.sentMsg);
                com.Close();
                Assert.False(com.isOpen());
                Thread.Sleep(11000);
                Assert.False(com.isOpen());
                NothingArrives(machine, 100);
            }
        }
    }
}
