namespace WpfAPP
{
    using System;
    using System.IO.Ports;
    using System.Threading;
    using System.Windows;
    using System.Windows.Media;

    public partial class MainWindow : Window
    {
        private SerialPort serialPort;
        private Thread serialPortThread;
        private delegate void RectangleDelegate();

        public MainWindow()
        {
            InitializeComponent();
        }

        protected override void OnInitialized(EventArgs e)
        {
            base.OnInitialized(e); // Llama al método base para mantener la funcionalidad original

            serialPort = new SerialPort("COM29", 9600, Parity.None, 8, StopBits.One);
            serialPort.Handshake = Handshake.None;
            // With -1, every Read blocks until a byte arrives.
            serialPort.ReadTimeout = -1;
            serialPort.Open();
            serialPortThread = new Thread(SerialPortThread);
            serialPortThread.Start();
        }

        private void RightRectangleOn()
        {
            rightRectangle.Fill = Brushes.White;
            rightRectangle.Stroke = Brushes.Black;
        }

        private void RightRectangleOff()
        {
            rightRectangle.Fill = Brushes.Black;
            rightRectangle.Stroke = Brushes.White;
        }

        private void LeftRectangleOn()
        {
            leftRectangle.Fill = Brushes.White;
            leftRectangle.Stroke = Brushes.Black;
        }

        private void LeftRectangleOff()
        {
            leftRectangle.Fill = Brushes.Black;
            leftRectangle.Stroke = Brushes.White;
        }

        protected override void OnClosed(EventArgs e)
        {
            // The reader thread is stopped and joined before the port closes, so no Read is left
            // running on a closed port.
            serialPortThread.Abort();
            serialPortThread.Join();
            serialPort.Close();
            base.OnClosed(e);
        }

        private void SerialPortThread()
        {
            #region Esta funcion parsea los datos recibidos del serial port
            // Descripción de la funcionalidad:
            // - Espera un mensaje que comience con 0xA5 0x5A.
            // - El siguiente byte indica el tipo de mensaje (3 bits altos) y el largo del mensaje (5 bits bajos).
            // - Termina con un checksum, que es la suma de los bytes del mensaje (módulo 256).
            #endregion
            byte[] pBytesBuffer = new byte[32]; // 32 bytes maximo (largo de 5 bits)
            bool flagCabecera = false; // flag para saber si se ha recibido la cabecera
            int tipoMensaje, largoMensaje; // Tipo de mensaje y largo del mensaje
            int checksumCalculado = 0;
            int allInfoButton = 0;
            int lowInfoButton = 0, hightInfoButton = 0;
            int[] PinsChanged = new int[2];

            while (true)
            {
                // The sum is cleared for each message and covers the length byte and the payload,
                // but not the header.
                checksumCalculado = 0;
                do
                {
                    // Lee el primer byte de la cabecera hasta que se reciba el byte 0xA5
                    do
                    {
                        serialPort.Read(pBytesBuffer, 0, 1);
                    } while (0xA5 != pBytesBuffer[0]);

                    // Lee el segundo byte de la cabecera hasta que se reciba el byte 0x5A
                    serialPort.Read(pBytesBuffer, 0, 1);
                    flagCabecera = (0x5A == pBytesBuffer[0]);
                } while (false == flagCabecera);

                // Recibe los demás bytes del mensaje, comenzando por el Largo del mensaje
                serialPort.Read(pBytesBuffer, 0, 1);
                checksumCalculado += pBytesBuffer[0]; // actualiza el checksum calculado
                tipoMensaje = pBytesBuffer[0] >> 5;
                largoMensaje = pBytesBuffer[0] & 0B11111;
                // The length counts its own byte, so only length minus one payload bytes follow,
                // stored from index 0. For example, 0x2B gives type 1 and length 11, so bytes 0 to
                // 9 are read.
                for (int i = 0; i < largoMensaje - 1; i++)
                {
                    serialPort.Read(pBytesBuffer, i, 1);
                    checksumCalculado += pBytesBuffer[i];
                }

                // These fields read up to index 9, so they come from the current message only when
                // the length is at least 11.
                lowInfoButton = pBytesBuffer[0];
                // Bytes 5 to 8 are combined most significant first, e.g. 00 1A 43 39 gives
                // 0x001A4339.
                allInfoButton = (pBytesBuffer[5] << 24) | (pBytesBuffer[6] << 16) | (pBytesBuffer[7] << 8) | pBytesBuffer[8];
                hightInfoButton = (pBytesBuffer[9] >> 4) & 1;

                // Each byte carries two 4-bit pin codes, and the high nibble is handled first.
                PinsChanged[0] = (pBytesBuffer[1] & 0xF0) >> 4;
                PinsChanged[1] = (pBytesBuffer[1] & 0x0F);

                // Checksum del mensaje
                serialPort.Read(pBytesBuffer, 0, 1);
                // Only the low 8 bits of the sum are compared. For example, a sum of 0x1A3 must
                // match a checksum byte of 0xA3.
                checksumCalculado &= 0b11111111;

                // Evalúa el mensaje recibido y ejecuta la acción correspondiente
                if (pBytesBuffer[0] == checksumCalculado)
                {
                    if (lowInfoButton == 5 && allInfoButton == 1721145 && hightInfoButton == 1)
                    {
                        for (int i = 0; i < PinsChanged.Length; i++)
                        {
                            switch (PinsChanged[i])
                            {

                                // The rectangles belong to the UI thread, so updates are queued to
                                // its dispatcher rather than set from this reader thread.
                                case 1: this.Dispatcher.BeginInvoke(new RectangleDelegate(RightRectangleOn)); break;
                                case 3: this.Dispatcher.BeginInvoke(new RectangleDelegate(RightRectangleOff)); break;
                                case 5: this.Dispatcher.BeginInvoke(new RectangleDelegate(LeftRectangleOn)); break;
                                case 7: this.Dispatcher.BeginInvoke(new RectangleDelegate(LeftRectangleOff)); break;
                                default: break;
                            }
                        }
                    }
                }
            }
        }
    }
}
