/*
 * Drives a coffee machine over a serial port. The public Send methods build framed commands and
 * queue them, a send thread writes one queued frame every timingReq milliseconds, and the
 * DataReceived handler copies incoming bytes into a locked byteBuffer. A separate read thread
 * parses that buffer with a state machine and checks each frame by XOR or by CRC, depending on its
 * first byte. It then stores the frame in listMessages and forwards it, through registered window
 * messages, to the window given by setHandle. A 10-second watchdog, restarted by every valid
 * frame, reports silence after a send and reopens the port.
 */
namespace CoffeeMachineByCOM
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.IO.Ports;
    using System.Threading;
    using System.Timers;

    public class COMClass
    {
        /// <summary>
        /// Port in use: null until Open, replaced by Change. exist tests it for null, while isOpen
        /// and the other members dereference it without checking.
        /// </summary>
        private SerialPort comport;
        /// <summary>
        /// FIFO of frames waiting to be written. Every access is wrapped in lock(Commandlist)
        /// because callers add from their own threads while sendThread removes.
        /// </summary>
        private List<MachineCommand> Commandlist = new List<MachineCommand>();
        /// <summary>
        /// Loop condition of sendThread. Close and Change set it to true, so the loop ends after
        /// its current sleep.
        /// </summary>
        public bool stopSend { get; set; }
        /// <summary>
        /// Receive-buffer byte count captured by SendDati0_1 and reported as wParam of
        /// BYTE_UNMNG_MSG, both there and after each valid frame.
        /// </summary>
        public int byteInCoda { get; set; }
        /// <summary>
        /// Set after each successful write and cleared when the watchdog fires. The watchdog
        /// reports silence and reopens the port only while this is true.
        /// </summary>
        public bool sentMsg { get; set; }
        /// <summary>
        /// Bytes read from the port but not yet parsed: the DataReceived handler fills it and
        /// _Leggi drains it.
        /// </summary>
        private byteBuffer buffer = new byteBuffer();
        private Thread st, rt, rd;
        public bool stopRead;
        /// <summary>
        /// Pause in milliseconds between send-loop cycles, so at most one frame leaves per period;
        /// setTimingReq changes it.
        /// </summary>
        public int timingReq = 300;
        /// <summary>
        /// Window that receives every notification, set by setHandle.
        /// </summary>
        private IntPtr receiverHandle;
        /// <summary>
        /// Every validated frame is appended here, and this class never removes any.
        /// </summary>
        public List<recMessage> listMessages = new List<recMessage>();
        /// <summary>
        /// Port number taken from the port name in Open and passed as lParam of NO_COM_MSG, so the
        /// receiver can tell which port went silent.
        /// </summary>
        public IntPtr comRef;
        private static System.Timers.Timer noCommunicationTimer;
        private System.Threading.Timer t1;
        private byte shortCoffeeByte;
        private byte mediumCoffeeByte;
        private byte longCoffeeByte;
        private byte milkByte;
        private byte macchiatoByte;
        private byte cappuccinoByte;
        private byte hotWaterByte;
        public IntPtr hwndCOM;
        const int HWND_BROADCAST = 0xffff;
        /// <summary>
        /// Filled by RegisterWindowMessage in Open. The same string yields the same id in every
        /// process, so a receiver registering the same names gets matching ids.
        /// </summary>
        static int WM_MY_MSG = 0;
        static int WM_NO_COM_MSG = 0;
        static int WM_BYTE_UNMNG_MSG = 0;
        /// <summary>
        /// Layout mirrors the Win32 COPYDATASTRUCT so that SendMessage can pass a block of bytes to
        /// another window.
        /// </summary>
        private struct COPYDATASTRUCT
        {
            public IntPtr dwData;
            public int cbData;
            public IntPtr lpData;
        }

        [DllImport("user32.dll", EntryPoint = "SendMessage", SetLastError = true)]
        private static extern IntPtr SendMessage(
           IntPtr hwnd,
           Int32 wMsg,
           int wParam,
           ref COPYDATASTRUCT lParam);

        [DllImport("user32.dll", EntryPoint = "PostMessage", CharSet = System.Runtime.InteropServices.CharSet.Auto, SetLastError = false)]
        private static extern IntPtr PostMessage(
            IntPtr hwnd,
            int wMsg,
            IntPtr wParam,
            IntPtr lParam);

        [DllImport("user32.dll", EntryPoint = "RegisterWindowMessage", CharSet = System.Runtime.InteropServices.CharSet.Auto, SetLastError = true)]
        public static extern int RegisterWindowMessage(string lpString);

        // Calcolo CRC: x^16+x^12+x^5+1
        #region CRC
        private UInt16 CalculateCRC16(UInt16 crc16, int length, byte[] in_buffer)
        {
            int i;
            for (i = 0; i < length; ++i)
            {
                // Byte-wise CRC-16 update: swap the two bytes of the running value, fold in the
                // next input byte, then apply the three shifted XORs. _Leggi seeds it with 0x1D0F
                // and runs it over every frame byte before the two CRC bytes.
                crc16 = (UInt16)((crc16 >> 8) | (crc16 << 8));
                crc16 ^= in_buffer[i];
                crc16 ^= (UInt16)((crc16 & 0xFF) >> 4);
                crc16 ^= (UInt16)((crc16 << 8) << 4);
                crc16 ^= (UInt16)(((crc16 & 0xFF) << 4) << 1);
            }
            return (crc16);
        }

        #endregion
        /// <summary>
        /// Tells whether Open or Change has supplied a port. Call it before isOpen, which
        /// dereferences comport.
        /// </summary>
        public bool exist()
        {
            return comport == null ? false : true;
        }
        public bool isOpen()
        {
            return comport.IsOpen;
        }

        /// <summary>
        /// Registers the three message ids, records the port number and opens the port, then
        /// attaches the receive handler, creates the watchdog and starts the threads. If opening
        /// fails it returns false without starting anything, though the port stays stored.
        /// </summary>
        public bool Open(SerialPort com)
        {
            WM_MY_MSG = RegisterWindowMessage("MY_MSG");
            WM_NO_COM_MSG = RegisterWindowMessage("NO_COM_MSG");
            WM_BYTE_UNMNG_MSG = RegisterWindowMessage("BYTE_UNMNG_MSG");
            comport = com;
            // A name such as COM3 gives 3. A remainder that is not an integer makes int.Parse
            // throw here, before the port is opened.
            int comNumber = int.Parse(com.PortName.Replace("COM", ""));
            comRef = (IntPtr)comNumber;
            try
            {
                comport.Open();

            }
            catch (Exception e)

            {
                return false;
            }
            this.comport.DataReceived += new System.IO.Ports.SerialDataReceivedEventHandler(comport_DataReceived);
            // The watchdog is only created here; sendThread starts it when it begins.
            noCommunicationTimer = new System.Timers.Timer(10000);
            noCommunicationTimer.Elapsed += new System.Timers.ElapsedEventHandler(noCommunicationTimer_Elapsed);
            this.stopSend = false;
            // A new send thread is started on every successful Open.
            st = new Thread(sendThread);
            this.st.Start();
            // The read thread is created once and marked background so its endless loop does not
            // keep the process alive. The IsAlive check avoids starting it twice on a second Open.
            if (rt == null)
            {
                this.rt = new Thread(_Leggi);
                this.rt.IsBackground = true;
            }
            if (!this.rt.IsAlive)
            {
                this.rt.Start();
            }
            return true;
        }
        /// <summary>
        /// Polls the port and copies the available bytes into buffer, the same job
        /// comport_DataReceived does; errors are swallowed.
        /// </summary>
        private void t1Tick(object state)
        {
            try
            {
                if (this.comport.IsOpen)
                {
                    if (this.comport.BytesToRead > 0)
                    {
                        byte letto;
                        for (int i = 0; i < this.comport.BytesToRead; i++)
                        {
                            if (this.comport.IsOpen)
                            {
                                letto = (byte)this.comport.ReadByte();
                                this.buffer.insert(letto);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
            }
        }
        /// <summary>
        /// Fires every 10 seconds unless a valid frame restarts it. If a frame was written since
        /// the last expiry, it notifies the receiver with the port number and reopens the port,
        /// detaching and re-attaching the handler so it is never registered twice.
        /// </summary>
        private void noCommunicationTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            if (sentMsg)
            {
                PostMessage(receiverHandle, WM_NO_COM_MSG, IntPtr.Zero, comRef);
                sentMsg = false;
				this.comport.DataReceived -= new System.IO.Ports.SerialDataReceivedEventHandler(comport_DataReceived);
				this.comport.Close();
				this.comport.Open();
				this.comport.DataReceived += new System.IO.Ports.SerialDataReceivedEventHandler(this.comport_DataReceived);
			}
		}
        public void setTimingReq(int millisec)
        {
            this.timingReq = millisec;
        }

        private void sendThread()
        {
            sentMsg = false;
            noCommunicationTimer.Start();
            while (!stopSend)
            {


                if (Commandlist.Count > 0)
                {
                    if (sendCMD())
                    {
                        sentMsg = true;
                    }
                }
                Thread.Sleep(timingReq);
            }
        }
        /// <summary>
        /// Takes the oldest frame under the lock and writes it outside the lock, so producers are
        /// not blocked during the write. The byte count data[1]+1 comes from the frame's own length
        /// field. A frame whose write throws has already been removed, so it is dropped.
        /// </summary>
        private bool sendCMD()
        {
            MachineCommand cmd;
            lock (Commandlist)
            {
                if (Commandlist.Count == 0) return false;
                cmd = Commandlist[0];
                Commandlist.Remove(Commandlist[0]);
            }
            try
            {
                comport.Write(cmd.data, 0, cmd.data[1] + 1);
            }
            catch (Exception ex) { return false; }
            return true;
        }
        /// <summary>
        /// Copies a caller's frame into an array sized from its length field and overwrites the
        /// last byte with the XOR check. Example: data {0x0a,0x04,0x60,0x0F} gives a 5-byte array
        /// whose byte 4 becomes 0x34.
        /// </summary>
        public void SendGenericCmd(byte[] data)
        {
            byte[] cmd = new byte[data[1] + 1];
            MachineCommand machcommand;

            for (int i = 0; i < data.Length; i++)
            {
                cmd[i] = data[i];
            }

            cmd[cmd[1]] = chkCalc(cmd, cmd[1]);
            machcommand = new MachineCommand(cmd, cmd[1] + 1);
            lock (Commandlist) Commandlist.Add(machcommand);
        }
        /// <summary>
        /// Queues the array as given, so the caller must already have placed the check byte at
        /// index data[1].
        /// </summary>
        public void SendGenericCmd_No_Check(byte[] data)
        {
            MachineCommand machcommand = new MachineCommand(data, data[1] + 1);
            lock (Commandlist) Commandlist.Add(machcommand);
        }


        /// <summary>
        /// Queues two fixed requests, codes 0x60 and 0x70, then reports how many received bytes are
        /// still waiting in the buffer. Check byte of the first: 0x55^0x0a^0x04^0x60^0x0F = 0x34.
        /// </summary>
        public void SendDati0_1()
        {
            byte[] cmd = new byte[5];
            cmd[0] = 0x0a;
            cmd[1] = 0x04;
            cmd[2] = 0x60;
            cmd[3] = 0x0F;
            cmd[4] = chkCalc(cmd, cmd[1]);
            MachineCommand machcommand = new MachineCommand(cmd, cmd[1] + 1);
            lock (Commandlist) Commandlist.Add(machcommand);

            cmd = new byte[5];
            cmd[0] = 0x0a;
            cmd[1] = 0x04;
            cmd[2] = 0x70;
            cmd[3] = 0x0F;
            cmd[4] = chkCalc(cmd, cmd[1]);
            machcommand = new MachineCommand(cmd, cmd[1] + 1);
            lock (Commandlist) Commandlist.Add(machcommand);
            this.byteInCoda = this.buffer.count();
            PostMessage(receiverHandle, WM_BYTE_UNMNG_MSG, (IntPtr)this.byteInCoda, IntPtr.Zero);

        }
        /// <summary>
        /// Drops queued frames not yet written; a frame sendCMD has already taken is unaffected.
        /// </summary>
        public void resetCommandList()
        {
            lock (Commandlist) Commandlist.Clear();
        }

        /// <summary>
        /// Selects which configured byte SendBeverageCMD puts in the frame; the enum values
        /// themselves are never sent.
        /// </summary>
        public enum beverageType
        {
            SHORT_COFFEE,
            MEDIUM_COFFEE,
            LONG_COFFEE,
            MILK,
            MACCHIATO,
            CAPPUCCINO,
            HOT_WATER
        }

        /// <summary>
        /// Frame layout: start 0x0a, length 7, code 149, a target byte, the parameter number in two
        /// bytes high first, the count, then the check byte. Parameters 1000 to 2999 use target
        /// 240, all others 15. Example: par 1500 = 0x05DC gives 240, 0x05, 0xDC. Only the low 16
        /// bits of par and the low 8 bits of npar2read are sent.
        /// </summary>
        public void SendParRead(int par, int npar2read)
        {
            byte[] cmd = new byte[8];
            cmd[0] = 0x0a;
            cmd[1] = 0x07;
            cmd[2] = 149;
            if (par > 999 && par < 3000)
            {
                cmd[3] = 240;
            }
            else
            {
                cmd[3] = 15;
            }
            cmd[4] = (byte)((par & 0xFF00) >> 8);
            cmd[5] = (byte)(par & 0x00FF);
            cmd[6] = (byte)npar2read;
            cmd[7] = chkCalc(cmd, cmd[1]);
            MachineCommand machcommand = new MachineCommand(cmd, cmd[1] + 1);
            lock (Commandlist) Commandlist.Add(machcommand);
        }

        /// <summary>
        /// Same target rule as SendParRead but with code 144, followed by the 32-bit value high
        /// byte first: 0x12345678 becomes 0x12, 0x34, 0x56, 0x78.
        /// </summary>
        public void SendParWrite(int par, int data2write)
        {
            byte[] cmd = new byte[11];
            cmd[0] = 0x0a;
            cmd[1] = 0x0a;
            cmd[2] = 144;
            if (par > 999 && par < 3000)
            {
                cmd[3] = 240;
            }
            else
            {
                cmd[3] = 15;
            }
            cmd[4] = (byte)((par & 0xFF00) >> 8);
            cmd[5] = (byte)(par & 0x00FF);
            cmd[6] = (byte)((data2write & 0xFF000000) >> 24);
            cmd[7] = (byte)((data2write & 0x00FF0000) >> 16);
            cmd[8] = (byte)((data2write & 0x0000FF00) >> 8);
            cmd[9] = (byte)(data2write & 0x000000FF);
            cmd[10] = chkCalc(cmd, cmd[1]);
            MachineCommand machcommand = new MachineCommand(cmd, cmd[1] + 1);
            lock (Commandlist) Commandlist.Add(machcommand);
        }

        /// <summary>
        /// Code 128, with a 16-bit loads field high byte first and four setpoints; 11 bytes are
        /// sent.
        /// </summary>
        public void SendTest(int loads, byte setpoint0, byte setpoint1, byte setpoint2, byte setpoint3)
        {
            byte[] cmd = new byte[11];
            cmd[0] = 0x0a;
            cmd[1] = 0x0a;
            cmd[2] = 128;
            cmd[3] = 15;
            cmd[4] = (byte)((loads & 0xFF00) >> 8);
            cmd[5] = (byte)(loads & 0x00FF);
            cmd[6] = setpoint0;
            cmd[7] = setpoint1;
            cmd[8] = setpoint2;
            cmd[9] = setpoint3;
            cmd[10] = chkCalc(cmd, cmd[1]);
            MachineCommand machcommand = new MachineCommand(cmd, cmd[1] + 1);
            lock (Commandlist) Commandlist.Add(machcommand);
        }

        /// <summary>
        /// The length byte is 8, so Write sends 9 bytes. loads is cut to its low byte, and the
        /// tenth array slot is not transmitted.
        /// </summary>
        public void SendTest(int loads, byte setpoint0, byte setpoint1, byte setpoint2)
        {
            byte[] cmd = new byte[10];
            cmd[0] = 0x0a;
            cmd[1] = 0x08;
            cmd[2] = 128;
            cmd[3] = 15;
            cmd[4] = (byte)(loads & 0x00FF);
            cmd[5] = setpoint0;
            cmd[6] = setpoint1;
            cmd[7] = setpoint2;
            cmd[8] = chkCalc(cmd, cmd[1]);
            MachineCommand machcommand = new MachineCommand(cmd, cmd[1] + 1);
            lock (Commandlist) Commandlist.Add(machcommand);
        }


        /// <summary>
        /// The beverage bytes stay zero until setBeverageCMD is called. An undefined enum value
        /// falls back to the medium coffee byte.
        /// </summary>
        public void SendBeverageCMD(beverageType bt)
        {
            byte b;
            switch (bt)
            {
                case beverageType.SHORT_COFFEE:
                    b = shortCoffeeByte;
                    break;
                case beverageType.MEDIUM_COFFEE:
                    b = mediumCoffeeByte;
                    break;
                case beverageType.LONG_COFFEE:
                    b = longCoffeeByte;
                    break;
                case beverageType.MILK:
                    b = milkByte;
                    break;
                case beverageType.MACCHIATO:
                    b = macchiatoByte;
                    break;
                case beverageType.CAPPUCCINO:
                    b = cappuccinoByte;
                    break;
                case beverageType.HOT_WATER:
                    b = hotWaterByte;
                    break;
                default:
                    b = mediumCoffeeByte;
                    break;
            }
            byte[] cmd = new byte[6];
            cmd[0] = 0x0a;
            cmd[1] = 0x05;
            cmd[2] = 0x82;
            cmd[3] = 0x0F;
            cmd[4] = b;
            cmd[5] = chkCalc(cmd, cmd[1]);
            MachineCommand machcommand = new MachineCommand(cmd, cmd[1] + 1);
            lock (Commandlist) Commandlist.Add(machcommand);
        }

        public bool newProtocol;

        /// <summary>
        /// Runs on a thread raised by SerialPort and only moves bytes into buffer, so all parsing
        /// stays on the read thread. Exceptions, such as ReadByte on a port closed meanwhile, are
        /// swallowed.
        /// </summary>
        private void comport_DataReceived(object sender, System.IO.Ports.SerialDataReceivedEventArgs e)
        {
            try
            {
                while (comport.BytesToRead != 0)
                {
                    byte data = (byte)comport.ReadByte();
                    buffer.insert(data);
                    Thread.Sleep(0);

                }
            }
            catch (Exception ex)
            {
            }
        }


        /// <summary>
        /// Stores the byte for each beverage. SendBeverageCMD reads them at call time, so a later
        /// call affects only commands built afterwards.
        /// </summary>
        public void setBeverageCMD(byte shortCoffee, byte mediumCoffee, byte longCoffee, byte milk, byte macchiato, byte cappuccino, byte hotWater)
        {
            this.shortCoffeeByte = shortCoffee;
            this.mediumCoffeeByte = mediumCoffee;
            this.longCoffeeByte = longCoffee;
            this.milkByte = milk;
            this.macchiatoByte = macchiato;
            this.cappuccinoByte = cappuccino;
            this.hotWaterByte = hotWater;
        }

        public void setHandle(IntPtr handle)
        {
            receiverHandle = handle;
        }

        /// <summary>
        /// Sends a frame to the receiver synchronously under WM_MY_MSG. The bytes are copied into
        /// unmanaged memory referenced by COPYDATASTRUCT, tagged with dwData 42, and freed once
        /// SendMessage returns, which happens after the receiver has handled the message. The whole
        /// array is copied, whatever startIndex and length say.
        /// </summary>
        private static IntPtr PostMessage(
          IntPtr hWnd,
          byte[] array,
          int startIndex,
          int length)
        {
            COPYDATASTRUCT cds;
            cds.dwData = (IntPtr)42;
            cds.lpData = Marshal.AllocHGlobal(array.Length);
            Marshal.Copy(array, 0, cds.lpData, array.Length);
            cds.cbData = array.Length;
            IntPtr ris = SendMessage(hWnd, WM_MY_MSG, 0, ref cds);
            Marshal.FreeHGlobal(cds.lpData);
            return ris;
        }

        /// <summary>
        /// Endless parser on the read thread. State 0 waits for a start byte (160 or 208), state 1
        /// reads the length byte L, and state 2 collects bytes until the frame holds L+1 of them,
        /// then validates it and returns to state 0. It sleeps 5 ms whenever the buffer is empty.
        /// </summary>
        private void _Leggi()
        {
            recMessage recmessage = new recMessage();
            byte letto = 0;
            byte lunghezza = 0;
            bool continua = false;
            int stato = 0;
            int k = 0;
            byte[] message = null;
            byte cmdRec = 0;
            while (true)
            {
                if (buffer.count() > 0) //controllo se ho almeno un byte in buffer
                {
                    //Estraggo il byte ed aggiorno lo stato
                    if (continua == false) letto = buffer.estract();
                    else continua = false;
                    switch (stato)
                    {
                        case 0: //attesa di protocol Byte
                            if (letto == 160) //Byte di protocollo vecchio
                            {
                                cmdRec = letto;
                                stato = 1;
                            }
                            else
                                if (letto == 208) //Byte di protocollo nuovo
                                {
                                    cmdRec = letto;
                                    stato = 1;
                                }

                            break;
                        case 1: // attesa di #bytes
                            {
                                lunghezza = letto;
                                // L is the index of the last byte, so a kept frame has at least 3
                                // bytes. An L of 1 is discarded here, while an L of 0 leaves the
                                // state at 1, so the next byte is read as the length.
                                if (lunghezza > 1)
                                {
                                    stato = 2;
                                    message = new byte[lunghezza + 1];
                                    message[0] = cmdRec;
                                    message[1] = lunghezza;
                                    // k is 0 between frames, so this makes it 1, with the start
                                    // and length bytes stored.
                                    k++;
                                }
                                else if (lunghezza == 1) stato = 0; // frame senza byte di check: scartato
                            }
                            break;
                        case 2: // attesa dei byte successivi

                            bool validMessage;
                            // Trace for L = 4: the array has 5 slots and k = 1. The next two bytes
                            // go to indexes 2 and 3, and the third, with k = 3, lands at index 4
                            // and triggers validation.
                            if (k < lunghezza - 1)
                            { //fino a lunghezza-1
                                message[k + 1] = letto;
                                k++;
                            }
                            else
                            {
                                message[k + 1] = letto;
                                // For CRC frames the last two bytes hold the CRC high byte first,
                                // and the CRC covers the L-1 bytes before them.
                                ushort crcCalc = CalculateCRC16(0x1D0F, lunghezza - 1, message);
                                ushort crcInCmd = (ushort)((message[lunghezza - 1] << 8) + message[lunghezza]);

                                if (message[0] == 0xD0) // METODO del CRC
                                {
                                    validMessage = (crcInCmd == crcCalc) ? true : false;
                                }
                                else // METODO del XOR
                                {
                                    // For XOR frames the last byte must equal 0x55 XOR all L
                                    // preceding bytes, the same rule chkCalc applies to outgoing
                                    // frames.
                                    validMessage = (message[lunghezza] == chkCalc(message, lunghezza)) ? true : false;
                                }
                                
                                if (validMessage)
                                {
                                    recmessage = new recMessage();
                                    recmessage.message = message;
                                    listMessages.Add(recmessage);
                                    // The frame reaches the receiver before the byte-count notice.
                                    // A frame failing its check is dropped without notice, and
                                    // parsing resumes at the next start byte.
                                    PostMessage(receiverHandle, message, 0, message[1] + 1);

                                    PostMessage(receiverHandle, WM_BYTE_UNMNG_MSG, (IntPtr)this.byteInCoda, IntPtr.Zero);

                                    stato = 0;
                                    k = 0;
                                    try
                                    {
                                        // Restarting the watchdog on each valid frame means it
                                        // fires only after 10 seconds without one.
                                        noCommunicationTimer.Stop();
                                        noCommunicationTimer.Start();
                                    }
                                    catch (Exception rc)
                                    {

                                    }
                                }
                                else
                                {
                                    stato = 0;
                                    k = 0;
                                }
                            }

                            break;
                    }
                    Thread.Sleep(0);
                }

                else //non ho byte nel buffer, non faccio nulla e dormo
                {
                    Thread.Sleep(5);
                }
            }
        }
        /// <summary>
        /// XOR of the first len bytes, seeded with 0x55. len is the frame's length field, so the
        /// result covers every byte before the check position.
        /// </summary>
        private byte chkCalc(byte[] msg, int len)
        {
            byte chk = 0x55;
            for (int i = 0; i < len; i++) chk ^= msg[i];
            return chk;
        }

        /// <summary>
        /// Ends the send loop and stops the watchdog before closing the port. The read thread keeps
        /// looping on the idle buffer, and a later Open reuses it.
        /// </summary>
        public void Close()
        {
            stopSend = true;
            noCommunicationTimer.Stop();
            comport.DataReceived -= new System.IO.Ports.SerialDataReceivedEventHandler(comport_DataReceived);
            comport.Close();
        }

        /// <summary>
        /// Swaps to another port without touching the queue or the buffer. stopSend is cleared
        /// right after being set, so a send thread still in its sleep keeps running on the new
        /// port. A new thread starts only if the old one has already ended.
        /// </summary>
        public void Change(SerialPort nCom)
        {
            stopSend = true;
            comport.DataReceived -= new System.IO.Ports.SerialDataReceivedEventHandler(comport_DataReceived);
            comport.Close();
            comport = nCom;
            comport.Open();
            comport.DataReceived += new System.IO.Ports.SerialDataReceivedEventHandler(comport_DataReceived);
            stopSend = false;
            if (!st.IsAlive)
            {
                st = new Thread(sendThread);
                st.Start();
            }
        }
    }
    /// <summary>
    /// Holds the frame array by reference. The length argument is not stored; sendCMD takes the
    /// length from data[1].
    /// </summary>
    public class MachineCommand
    {
        public byte[] data;
        public MachineCommand(byte[] d, int l)
        {
            this.data = d;
        }
    }
    /// <summary>
    /// FIFO of received bytes shared by the DataReceived handler and the read thread; insert and
    /// estract lock the list.
    /// </summary>
    public class byteBuffer
    {
        private List<byte> bufferIn = new List<byte>();
        public byteBuffer()
        {
            // A capacity of 1000 only preallocates; the list grows beyond it.
            this.bufferIn.Capacity = 1000;
        }
        public void insert(byte bi)
        {
            lock (bufferIn) this.bufferIn.Add(bi);
        }
        public void insert(byte[] bi)
        {
            lock (bufferIn) this.bufferIn.AddRange(bi);
        }
        /// <summary>
        /// Takes the oldest byte. Remove deletes the first element equal to it, which is the one at
        /// index 0. It throws when the list is empty, so callers check count first, as _Leggi does.
        /// </summary>
        public byte estract()
        {
            lock (bufferIn)
            {
                byte returnValue = bufferIn.ElementAt<byte>(0);
                bufferIn.Remove(returnValue);
                return returnValue;
            }
        }
        public void clean()
        {
            lock (bufferIn) bufferIn.Clear();
        }
        public int count()
        {
            return bufferIn.Count;
        }
    }

    /// <summary>
    /// Wrapper for one validated frame; _Leggi replaces the 50-byte default with the received
    /// array.
    /// </summary>
    public class recMessage
    {
        public byte[] message = new byte[50];
    }
}
