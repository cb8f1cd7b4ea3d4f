using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml.Serialization;

namespace DalnoBex.StdLib
{
    /// <summary>
    /// ASAP2 XCP axis description
    /// For Axis Desription at Characteristics or Measurement objects
    /// </summary>
    public class Asap2AxisDescr
    {
        /// <summary>
        /// Attribute in data array
        /// </summary>
        public Asap2AxisType Attribute;
        /// <summary>
        /// Input quantity name
        /// Measurement object for Axis Description
        /// </summary>
        public string InputQuantity;
        /// <summary>
        /// Conversion method
        /// COMPU_METHOD  reference for input measureemnts
        /// </summary>
        public string Conversion;
        /// <summary>
        /// Maximum of axis points
        /// </summary>
        public UInt32 MaxAxisPoints;
        /// <summary>
        /// Lower limit of data elements in array
        /// </summary>
        public double LowerLimit;
        /// <summary>
        /// Upper limit of data elements in array
        /// </summary>
        public double UpperLimit;
        /// <summary>
        /// A different sub-element of Axis descrition
        /// READ_ONLY,FORMAT etc
        /// </summary>
        public List<Asap2Data> Data;

        /// <summary>
        /// Parse a group of data after ASAP2 AXIS_DESCR block
        /// into axis description object
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public bool TryParse(Asap2Data data)
        {
            // Every field is reset before the name check, so on a false return the object holds
            // defaults and Data is null, not values from an earlier parse.
            Attribute = Asap2AxisType.STD_AXIS;
            InputQuantity = "";
            Conversion = "";
            MaxAxisPoints = 0;
            LowerLimit = 0;
            UpperLimit = 0;
            Data = null;

            try
            {
                // Name comparison is ordinal and case-sensitive, so "axis_descr" is rejected.
                if (String.Equals(data.Name, "AXIS_DESCR"))
                {
                    // A block with other than six values, a wrong name or an unknown attribute
                    // returns false with the defaults set above.
                    if (data.Values.Count == 6)
                    {
                        // The attribute must match one of the five names exactly; any other text
                        // returns false with Attribute left at STD_AXIS.
                        switch (data.Values[0].Value)
                        {
                            case "CURVE_AXIS":
                                Attribute = Asap2AxisType.CURVE_AXIS;
                                break;
                            case "COM_AXIS":
                                Attribute = Asap2AxisType.COM_AXIS;
                                break;
                            case "FIX_AXIS":
                                Attribute = Asap2AxisType.FIX_AXIS;
                                break;
                            case "RES_AXIS":
                                Attribute = Asap2AxisType.RES_AXIS;
                                break;
                            case "STD_AXIS":
                                Attribute = Asap2AxisType.STD_AXIS;
                                break;
                            default:
                                return false;
                        }
                        InputQuantity = data.Values[1].Value;
                        Conversion = data.Values[2].Value;
                        // Convert.ToUInt32 uses the current culture and throws on "-1", "12.5" or
                        // overflow; the catch turns that into a false return.
                        MaxAxisPoints = Convert.ToUInt32(data.Values[3].Value);
                        LowerLimit = Convert.ToDouble(data.Values[4].Value, CultureInfo.InvariantCulture);
                        UpperLimit = Convert.ToDouble(data.Values[5].Value, CultureInfo.InvariantCulture);
                        // The child list is shared with the parse tree, not copied, so edits
                        // through either side are seen by both.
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
