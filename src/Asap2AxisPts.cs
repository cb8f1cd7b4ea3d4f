using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml.Serialization;

namespace DalnoBex.StdLib
{
    /// <summary>
    /// An  ASAP2  AXIS_PTS block  include one description for axis measurement   
    /// and maybe identify the overwrite of axis description
    /// **** AXIS_PTS  member of Measurement object
    /// **** Axis measurement can be modified
    /// </summary>
    [Serializable]
    public class Asap2AxisPts
    {
        /// <summary>
        /// Identifier (unique name) of AXIS_PTS
        /// </summary>
        public string Name;
        /// <summary>
        /// Description of axis
        /// </summary>
        public string LongIdentifier;
        /// <summary>
        /// Address of the axis measurement in ECU
        /// </summary>
        public UInt32 Address;
        /// <summary>
        /// An Input quantity name
        ///  This member is used only for Overwrite display
        /// as Measurement object for Axis Description
        /// </summary>
        public string InputQuantity;
        /// <summary>
        /// Name of Record Layout
        /// </summary>
        public string Deposit;
        /// <summary>
        /// Maximum difference for communication read
        /// </summary>
        public double MaxDiff;
        /// <summary>
        /// Name of conversion method
        /// </summary>
        public string Conversion;
        /// <summary>
        /// Number of axis max points
        /// </summary>
        public UInt32 MaxAxisPoints;
        /// <summary>
        /// Axis measurement physical lower limit
        /// </summary>
        public double LowerLimit;
        /// <summary>
        /// Axis measurement physical upper limit
        /// </summary>
        public double UpperLimit;
        /// <summary>
        /// A different sub-element of this element
        /// READ_ONLY,FORMAT,MONOTONY,STEP_SIZE etc.
        /// </summary>
        public List<Asap2Data> Data;

        /// <summary>
        /// Parse a set of data after ASAP2 AXIS_PTS block into axis pts object
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public bool TryParse(Asap2Data data)
        {
            // The resets sit inside the try, so a null data still returns false after they run,
            // rather than failing before them.
            try
            {
                Name = "";
                LongIdentifier = "";
                Address = 0;
                InputQuantity = "";
                Deposit = "";
                MaxDiff = 0;
                Conversion = "";
                MaxAxisPoints = 0;
                LowerLimit =0;
                UpperLimit = 0;
                Data = null;

                // A block with a different name returns false with all fields at their defaults.
                if (String.Equals(data.Name, "AXIS_PTS"))
                {
                    // Ten values are expected, in the order name, description, address, input
                    // quantity, deposit, max diff, conversion, max points, lower and upper limit.
                    if (data.Values.Count == 10)
                    {
                        Name = data.Values[0].Value;
                        LongIdentifier = data.Values[1].ToString();
                        Address = data.Values[2].ToUInt32();
                        InputQuantity = data.Values[3].Value;
                        Deposit = data.Values[4].Value;
                        MaxDiff = Convert.ToDouble(data.Values[5].Value, CultureInfo.InvariantCulture);
                        Conversion = data.Values[6].Value;
                        MaxAxisPoints = Convert.ToUInt32(data.Values[7].Value);
                        LowerLimit = Convert.ToDouble(data.Values[8].Value, CultureInfo.InvariantCulture);
                        UpperLimit = Convert.ToDouble(data.Values[9].Value, CultureInfo.InvariantCulture);
                        // Data refers to the same child list as the parse tree; nothing is copied.
                        Data = data.Data;
                    }
                    else
                    {
                        return false;
                    }
                }
                else
                {
                    return false;
                }
            }
            catch { return false; }

            return true;
        }
    }
}
