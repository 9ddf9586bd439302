/*
 * Owns the serial link to the keyboard and the keyboard object driven over it.
 * CreateSerialPortForKbd first tears down any earlier link, then opens the port, and only then
 * creates the keyboard, which starts a poll thread that calls Read and sends frames through Write.
 * RemoveSerialPortForKbd undoes this in reverse order. Both methods run under m_spMutex. m_spError
 * records whether the last open failed and is cleared on removal. Read and Write log serial
 * exceptions to the console instead of throwing them.
 */
using System;
using System.IO.Ports;

namespace Britetec.VidosLite.Viewer
{
    internal class IntuiKeyboardHandler : KeyboardHandler
    {
        
        private IntuiWorkstationKeyboard m_intuiKbd = null;

        public IntuiKeyboardHandler(IPMatrixController ipMatrixController)
            :base(ipMatrixController)
        {
        }

        override public void CreateSerialPortForKbd(string portName)
        {
            // Any previous keyboard and port are disposed before the new port is built, so
            // repeated calls never leave two ports or two poll threads alive.
            RemoveSerialPortForKbd();
            lock (m_spMutex)
            {
                try
                {
                    m_serialPort = new SerialPort();
                    m_serialPort.WriteTimeout = 250;
                    m_serialPort.PortName = portName;
                    m_serialPort.BaudRate = 19200;
                    m_serialPort.Parity = Parity.None;
                    m_serialPort.DataBits = 8;
                    m_serialPort.StopBits = StopBits.One;
                    // The link runs at 19200 baud with 8 data bits, no parity, one stop bit and
                    // RTS/CTS flow control. A write that blocks for more than 250 ms throws
                    // TimeoutException, which Write catches and logs.
                    m_serialPort.Handshake = Handshake.RequestToSend;
                    m_serialPort.Open();

                    // The keyboard is created only after Open succeeds, because creating it starts
                    // the poll thread that immediately reads from this port.
                    m_intuiKbd = IntuiWorkstationKeyboard.Create(this);
                }
                catch
                {
                    // Any failure while configuring the port, opening it or creating the keyboard
                    // ends up here. m_spError then stays true until the next
                    // RemoveSerialPortForKbd.
                    m_spError = true;
                    return;
                }
            }
        }

        override public void RemoveSerialPortForKbd()
        {
            lock (m_spMutex)
            {
                if (m_intuiKbd != null)
                {
                    // Tells the keyboard the channel is closing while the port is still open,
                    // before the port is closed below, and stops polling it.
                    Write(IntuiKeyboardMsg.ExitTerminalMode, IntuiKeyboardMsg.ExitTerminalMode.Length);
                    m_intuiKbd.Dispose();
                    m_intuiKbd = null;
                }

                if (m_serialPort != null)
                {
                    if (m_serialPort.IsOpen)
                    {
                        m_serialPort.Close();
                    }
                    m_serialPort.Dispose();
                    m_serialPort = null;
                }

                m_spError = false;
            }
        }

        // Read available bytes from Serial.
        public byte[] Read()
        {
            try
            {
                // Only bytes that are already buffered are read, so the poll thread never blocks
                // here. Null is returned when nothing is waiting, and also when the port is null
                // or closed, because the resulting exception is caught below.
                int count = this.m_serialPort.BytesToRead;
                if (count > 0)
                {
                    byte[] readBuffer = new byte[count];
                    this.m_serialPort.Read(readBuffer, 0, count);
                    return readBuffer;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error: Could not read data from serial port. " + ex.Message);
            }
            return null;
        }

        // Write bytes to serial
        public void Write(byte[] data, int count)
        {
            try
            {
                this.m_serialPort.Write(data, 0, count);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error: Could not write to serial port. " + ex.Message);
            }
        }

        public override void UpdateKeyboardPassword()
        {
        }

        public override void UpdateKeyboardTimeout()
        {
        }
    }
}
