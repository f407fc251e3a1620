using System.IO.Ports;

namespace GPSEQ
{
    /// <summary>
    /// Abstract interface for EQ3, 5 or GP3EZ serial communications.
    /// The different classes replace each other in cases where two
    /// EQ3's are attached (only one is active at a time)
    /// </summary>
    public abstract class DevIF
    {
        /// <summary>
        /// Check the device status.  Get the
        /// device status byte and returns TRUE
        /// if device is idle, and FALSE if busy.
        /// </summary>
        /// <param name="port">serial port to use</param>
        public abstract bool IsReady(SerialPort port);

        /// <summary>
        /// Reset the device and wait for the 0x55 confirmation.
        /// </summary>
        /// <param name="port">serial port to use</param>
        public abstract bool DeviceReset(SerialPort port);
    }
}
