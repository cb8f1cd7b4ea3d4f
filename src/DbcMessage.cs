/*
 * Holds one CAN message definition as read from or written to DBC text: identifier, name, payload
 * length in bytes, transmitting node, comment and its signals. Signals keeps every signal in
 * order, while SignalDict holds the first signal of each name. Bit 31 of Id flags an extended
 * identifier, and the properties judge range and remote status from Id and Length alone.
 */
using System;
using System.Collections.Generic;

namespace DalnoBex.StdLib
{
    [Serializable]
    public class DbcMessage
    {
        public string Name;
        public uint Id;
        public int Length;
        public string Transmitter;
        public List<DbcSignal> Signals;
        public Dictionary<string,DbcSignal> SignalDict;
        public string Comment;

        /// <summary>
        /// With bit 31 set, the remaining bits must fit in 29 bits; otherwise Id must fit in 11
        /// bits. The default 0xC0000000 fails, since 0x40000000 exceeds 0x1FFFFFFF.
        /// </summary>
        public bool IsValidId
        {
            get
            {
                bool b = false;
                if ((Id & 0x80000000) != 0)
                {
                    if ((Id & 0x7FFFFFFF) <= 0x1FFFFFFF)
                    {
                        b = true;
                    }
                }
                else
                {
                    if (Id <= 0x7FF)
                    {
                        b = true;
                    }
                }
                return b;
            }
        }

        public bool IsExtId
        {
            get
            {
                bool b = false;
                if ((Id & 0x80000000) != 0)
                {
                    b = true;
                }
                return b;
            }
        }

        public bool IsStdId
        {
            get
            {
                return !IsExtId;
            }
        }

        public bool IsRemote
        {
            get
            {
                bool b = false;
                if (Length == 0)
                {
                    b = true;
                }
                return b;
            }
        }

        /// <summary>
        /// Defaults describe a placeholder message with no signals and bits 31 and 30 of Id set.
        /// </summary>
        public DbcMessage()
        {
            Name = "VECTOR__INDEPENDENT_SIG_MSG";
            Id = 0xC0000000;
            Length = 0;
            Transmitter = "Vector__XXX";
            Signals = new List<DbcSignal>();
            SignalDict = new Dictionary<string, DbcSignal>();
            Comment = "";
        }
    }
}
