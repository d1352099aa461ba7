/*
 * Holds a name and three GUIDs, a service plus write and read identifiers, all set once in the
 * constructor and read-only from outside.
 */
using System;

namespace ISerialPorts
{
    public class WBLEDevRecord
    {
        public WBLEDevRecord(string name, Guid serviceId, Guid writeId, Guid readId)
        {
            Service = serviceId;
            Write = writeId;
            Read = readId;
            Name = name;
        }

        public Guid Service { get; protected set; }
        public Guid Write { get; protected set; }
        public Guid Read { get; protected set; }
        public string Name { get; protected set; }
    }
}
