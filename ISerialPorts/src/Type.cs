/*
 * Enumerates connection kinds, with explicit int values 0 through 9.
 */
using System;

namespace ISerialPorts
{
    public enum Type : int { ISerial = 0, UART = 1, Pipe_Client = 2, Pipe_Server = 3, TCP_CLient = 4, TCP_Server = 5, Bluetooth = 6,  UDP = 7, BluetoothLE = 8, HID=9 }
}
