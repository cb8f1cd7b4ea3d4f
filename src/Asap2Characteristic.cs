using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace DalnoBex.StdLib
{
    /// <summary>
    /// An ASAP2 CHARACTERISTIC block object
    /// Defines a value,a axis x or axis x an,an axis curve,map or 3D map
    /// on ECU
    /// </summary>
     [Serializable]
    public class Asap2Characteristic
    {
        // Name of CHARACTERISTIC
        public string Name;
        // description of CHARACTERISTIC
        public string LongIdentifier;
        // Type identifier
        // Representation
        // - VALUE                   Y = f(X)
        // - CURVE, CURVE_AXIS       Yn = f(X); single axis shared amoung curves !
        // - MAP, CUBOID             Z = f(X,Y)
        // - CUBE_4                  W = f(X,Y,Z)
        // - CUBE_5                  V = f(X,Y,Z,W)
        // - AXIS                    Axis input variable
        public Asap2DataType Type;
        // ECU address
        public UInt32 Address;
        // Name of RECORD_LAYOUT object
        public string Deposit;
        // Maximum allowable difference between two measurements
        public double Maxdiff;
        // Name of COMPU_METHOD object
        public string Conversion;
        // limits
        public double LowerLimit;
        public double UpperLimit;
        // Additinal sub-element in this Element
        // FORMAT, AXIS_DESCR, EXTENDED_LIMITS, READ_ONLY,IDENTIFIT etc
        public List<Asap2Data> Data;
        /// <summary>
        /// Set by TryParse when a READ_ONLY child is present; TryParse clears it first.
        /// </summary>
        public bool ReadOnly;

        public Asap2Characteristic()
        {
            Name = "";
            LongIdentifier = "";
            Type = Asap2DataType.VALUE;
            Address = 0;
            Deposit = "";
            Maxdiff = 0;
            Conversion = "";
            LowerLimit = 0;
            UpperLimit = 0;

            ReadOnly = false;
        }

        /// <summary>
        /// Parse a group of data after ASAP2 CHARACTERISTIC block
        /// into Characteristic object
        /// </summary>
        /// <param name="data">ASAP2 group data</param>
        /// <returns></returns>
        public bool TryParse(Asap2Data data)
        {
            bool result = false;

            Name = "";
            LongIdentifier = "";
            Type = Asap2DataType.VALUE;
            Address = 0;
            Deposit = "";
            Maxdiff = 0;
            Conversion = "";
            LowerLimit = 0;
            UpperLimit = 0;
            Data = null;
            ReadOnly = false;

            if (String.Equals(data.Name,"CHARACTERISTIC"))
            {
                // With a count other than nine, result stays false, but the READ_ONLY scan below
                // still runs.
                if (data.Values.Count == 9)
                {
                    Name = data.Values[0].ToString();
                    LongIdentifier = data.Values[1].ToString();
                    // An unknown type name makes the result false.
                    result = Enum.TryParse<Asap2DataType>(data.Values[2].ToString(), out Type);
                    Address = data.Values[3].ToUInt32();
                    Deposit = data.Values[4].ToString();
                    Maxdiff = data.Values[5].ToDouble();
                    Conversion = data.Values[6].ToString();
                    LowerLimit = data.Values[7].ToDouble();
                    UpperLimit = data.Values[8].ToDouble();
                    Data = data.Data;
                }
                // Throws NullReferenceException when the node is not a block, because Data is null
                // for non-block nodes.
                if (data.Data.Count > 0)
                {
                    foreach (Asap2Data d in data.Data)
                    {
                        if (d.Name.Equals("READ_ONLY"))
                        {
                            ReadOnly = true;
                        }
                    }
                }
            }
            return result;
        }
    }
}
