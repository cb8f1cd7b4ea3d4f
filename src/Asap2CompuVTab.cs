/*
 * Turns a parsed COMPU_VTAB node into a table that maps numbers to text. TryParse resets every
 * field and reads the name, long identifier, conversion type and pair count. It then reads the
 * pairs and an optional DEFAULT_VALUE child. It returns true only for a TAB_VERB node with at
 * least four values.
 */
using System;
using System.Xml.Serialization;

namespace DalnoBex.StdLib
{
    [Serializable]
    public class Asap2CompuVTab
    {
        public string Name;
        public string LongIdentifier;
        public Asap2ConvertionType ConversionType;
        public UInt32 NumberValuePairs;
        public double[] InVal;
        /// <summary>
        /// OutVal[i] is the text for the number in InVal[i]. Both arrays stay null when the count
        /// is zero.
        /// </summary>
        public string[] OutVal;
        public string DEFAULT_VALUE;

        public Asap2CompuVTab()
        {
            Name = "";
            LongIdentifier = "";
            ConversionType = Asap2ConvertionType.TAB_VERB;
            NumberValuePairs = 0;
            InVal = null;
            OutVal = null;
            DEFAULT_VALUE = "";
        }

        public bool TryParse(Asap2Data data)
        {
            bool result = false;

            Name = "";
            LongIdentifier = "";
            ConversionType = Asap2ConvertionType.TAB_VERB;
            NumberValuePairs = 0;
            InVal = null;
            OutVal = null;
            DEFAULT_VALUE = "";

            if (String.Equals(data.Name, "COMPU_VTAB") && data.Values.Count >= 4)
            {
                Name = data.Values[0].ToString();
                LongIdentifier = data.Values[1].ToString();
                // An unknown type name makes Enum.Parse throw rather than return false.
                ConversionType = (Asap2ConvertionType)
                    (Enum.Parse(typeof(Asap2ConvertionType),
                    data.Values[2].ToString()));

                if (ConversionType == Asap2ConvertionType.TAB_VERB)
                {
                    // Convertion pairs
                    NumberValuePairs = data.Values[3].ToUInt32();
                    if (NumberValuePairs > 0)
                    {
                        InVal = new double[NumberValuePairs];
                        OutVal = new string[NumberValuePairs];

                        // Each pair is a number followed by its text, starting at index 4. A count
                        // of 3 reads the numbers from indices 4, 6 and 8 and the texts from
                        // indices 5, 7 and 9.
                        for (int i = 0; i < NumberValuePairs; i++)
                        {
                            InVal[i] = data.Values[4 + i * 2].ToDouble();
                            OutVal[i] = data.Values[5 + i * 2].ToString();
                        }
                    }
                    // Optional setting
                    foreach (Asap2Data d in data.Data)
                    {
                        // Only the first value of DEFAULT_VALUE is read, and a later DEFAULT_VALUE
                        // child overwrites an earlier one.
                        if (d.Name.Equals("DEFAULT_VALUE"))
                        {
                            DEFAULT_VALUE = d.Values[0].ToString();
                        }
                    }
                    result = true;
                }
            }
            return result;
        }
    }
}
