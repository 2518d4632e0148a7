// Esempio: la parte del programma chiamante, che guida la macchina tramite COMClass
namespace CoffeeMachineByCOM.Example
{
    using System;
    using System.IO.Ports;
    using System.Threading;

    public class Program
    {
        public static void Main(string[] args)
        {
            string portName = args.Length > 0 ? args[0] : "COM7";
            COMClass com = new COMClass();
            if (!com.Open(new SerialPort(portName)))
            {
                Console.WriteLine("Open failed: no machine on " + portName);
                return;
            }
            com.setHandle(IntPtr.Zero); // una console non ha finestra
            com.setBeverageCMD(0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0x07);
            com.SendBeverageCMD(COMClass.beverageType.CAPPUCCINO);
            com.SendParRead(1200, 2);
            com.SendParWrite(1200, 5);
            com.SendTest(0x0102, 10, 20, 30, 40);
            com.SendGenericCmd(new byte[] { 0x0A, 0x04, 0x50, 0x0F, 0x00 });
            com.SendDati0_1();
            // attesa delle 7 risposte
            for (int i = 0; i < 100 && com.listMessages.Count < 7; i++) Thread.Sleep(100);
            foreach (recMessage m in com.listMessages)
            {
                Console.WriteLine("reply " + BitConverter.ToString(m.message).Replace("-", " "));
            }
            com.Close();
        }
    }
}
