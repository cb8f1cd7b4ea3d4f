/*
 * Turns a parsed COMPU_TAB node into a numeric lookup table. TryParse resets every field first, so
 * a rejected node keeps the defaults rather than earlier values. It then reads the header values,
 * the value pairs and the optional DEFAULT_VALUE and DEFAULT_VALUE_NUMERIC children.
 */
using System;
using System.Xml.Serialization;

namespace DalnoBex.StdLib
{    
    [Serializable]
    public class Asap2CompuTab
    {
        public string Name;
        public string LongIdentifier;
        public Asap2ConvertionType ConversionType;
        public UInt32 NumberValuePairs;
        /// <summary>
        /// InVal and OutVal are parallel arrays: entry i of each comes from the same pair. Both
        /// stay null when the pair count is zero.
        /// </summary>
        public double[] InVal;
        public double[] OutVal;
        public string DEFAULT_VALUE;
        public double DEFAULT_VALUE_NUMERIC;

        public Asap2CompuTab()
        {
            Name = "";
            LongIdentifier = "";
            ConversionType = Asap2ConvertionType.TAB_INTP;
            NumberValuePairs = 0;
            InVal = null;
            OutVal = null;
            DEFAULT_VALUE = "";
            DEFAULT_VALUE_NUMERIC = 0;
        }

        public bool TryParse(Asap2Data data)
        {
            bool result = false;

            Name = "";
            LongIdentifier = "";
            ConversionType = Asap2ConvertionType.TAB_INTP;
            NumberValuePairs = 0;
            InVal = null; 
            OutVal = null; 
            DEFAULT_VALUE = "";
            DEFAULT_VALUE_NUMERIC = 0;

            if (String.Equals(data.Name, "COMPU_TAB") && data.Values.Count >= 4)
            {
                Name = data.Values[0].ToString();
                LongIdentifier = data.Values[1].ToString();
                // Enum.Parse throws on a type name that is not a member of Asap2ConvertionType, so
                // such input ends in an exception rather than a false result.
                ConversionType = (Asap2ConvertionType)
                    (Enum.Parse(typeof(Asap2ConvertionType),
                    data.Values[2].ToString()));

                // Any other conversion type keeps the header fields just read but returns false.
                if (ConversionType == Asap2ConvertionType.TAB_INTP
                    || ConversionType == Asap2ConvertionType.TAB_NOINTP)
                {
                    // Convertion pairs
                    NumberValuePairs = data.Values[3].ToUInt32();
                    if (NumberValuePairs > 0)
                    {
                        InVal = new double[NumberValuePairs];
                        OutVal = new double[NumberValuePairs];

                        // Pairs start after the four header values. With a count of 2, inputs come
                        // from indices 4 and 6 and outputs from indices 5 and 7, so the list needs
                        // at least 4 + 2 × count values.
                        for (int i = 0; i < NumberValuePairs; i++)
                        {
                            InVal[i] = data.Values[4 + i * 2].ToDouble();
                            OutVal[i] = data.Values[5 + i * 2].ToDouble();
                        }
                    }
                    // Optional setting
                    foreach (Asap2Data d in data.Data)
                    {
                        if (d.Name.Equals("DEFAULT_VALUE"))
                        {
                            DEFAULT_VALUE = d.Values[0].ToString();
                        }
                        else if (d.Name.Equals("DEFAULT_VALUE_NUMERIC"))
                        {
                            DEFAULT_VALUE_NUMERIC = d.Values[0].ToDouble();
                        }
                    }
                    result = true;
                }
            }
            return result;
        }
    }
}
