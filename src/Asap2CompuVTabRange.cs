/*
 * Turns a parsed COMPU_VTAB_RANGE node into a table that maps numeric ranges to text. TryParse
 * resets every field and reads the name, long identifier and triple count. It then reads the
 * triples and an optional DEFAULT_VALUE child. It returns true for any node with that name and at
 * least three values.
 */
using System;
using System.Xml.Serialization;

namespace DalnoBex.StdLib
{
    [Serializable]
    public class Asap2CompuVTabRange
    {
        public string Name;
        public string LongIdentifier;
        public UInt32 NumberValueTriples;
        /// <summary>
        /// InValMin, InValMax and OutVal are parallel arrays: index i of each comes from the same
        /// triple.
        /// </summary>
        public double[] InValMin;
        public double[] InValMax;
        public string[] OutVal;
        public string DEFAULT_VALUE;

        public Asap2CompuVTabRange()
        {
            Name = "";
            LongIdentifier = "";
            NumberValueTriples = 0;
            InValMin = null;
            InValMax = null;
            OutVal = null;
            DEFAULT_VALUE = "";
        }

        public bool TryParse(Asap2Data data)
        {
            bool result = false;

            Name = "";
            LongIdentifier = "";
            NumberValueTriples = 0;
            InValMin = null;
            InValMax = null;
            OutVal = null;
            DEFAULT_VALUE = "";

            if (String.Equals(data.Name,"COMPU_VTAB_RANGE") && data.Values.Count >= 3)
            {
                Name = data.Values[0].ToString();
                LongIdentifier = data.Values[1].ToString();
                NumberValueTriples = data.Values[2].ToUInt32();

                    // Convertion pairs
                    if (NumberValueTriples > 0)
                    {
                        InValMin = new double[NumberValueTriples];
                        InValMax = new double[NumberValueTriples];
                        OutVal = new string[NumberValueTriples];
                        // Triples start after the three header values. A count of 2 reads minimum,
                        // maximum and text from indices 3, 4 and 5, then from indices 6, 7 and 8.
                        for (int i = 0; i < NumberValueTriples; i++)
                        {
                            InValMin[i] = data.Values[3 + i * 3].ToDouble();
                            InValMax[i] = data.Values[4 + i * 3].ToDouble();
                            OutVal[i] = data.Values[5 + i * 3].ToString();
                        }
                    }
                    // Optional setting
                    foreach (Asap2Data d in data.Data)
                    {
                        if (d.Name.Equals("DEFAULT_VALUE"))
                        {
                            DEFAULT_VALUE = d.Values[0].ToString();
                        }
                    }
                    // No conversion type is read here, so success does not depend on one.
                    result = true;               
            }
            return result;
        }
    }
}
