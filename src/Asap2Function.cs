/*
 * Reads a FUNCTION node into a name, a description and four lists of referenced names. TryParse
 * takes the two header values, then collects every value of the DEF_CHARACTERISTIC,
 * IN_MEASUREMENT, OUT_MEASUREMENT and LOC_MEASUREMENT children. Children with other names or with
 * no values are ignored. Each list is sorted once anything has been found.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace DalnoBex.StdLib
{
    /// <summary>
    /// An ASAP2 FUNCTION block defines possible identifieres in each function.
    /// </summary>
    [Serializable]
    public class Asap2Function
    {
        #region constructor
        /// <summary>
        /// Constructor
        /// </summary>
        public Asap2Function()
        {
            // The lists are created only here, and TryParse never clears them. Parsing a second
            // node into the same object therefore appends to the first node's entries.
            DefCharacteristic = new List<string>();
            InMeasurement = new List<string>(); 
            OutMeasurement = new List<string>();
            LocMeasurement = new List<string>();
        }
        #endregion

        #region Propertyies
        /// <summary>
        /// Name of function
        /// </summary>
        public string Name { get; private set; }


        /// <summary>
        /// Description of function
        /// </summary>
        public string Desc { get; private set; }


        /// <summary>
        /// Characteristic list
        /// </summary>
        public List<string> DefCharacteristic { get; }


        /// <summary>
        /// IN_MEASUREMENT list
        /// </summary>
        public List<string> InMeasurement { get; }


        /// <summary>
        /// OUT_MEASUREMENT list
        /// </summary>
        public List<string> OutMeasurement { get; }


        /// <summary>
        /// LOC_MEASUREMENT list
        /// </summary>
        public List<string> LocMeasurement { get; }
        #endregion

        #region Methods
        /// <summary>
        /// Parse a group of data into function description
        /// </summary>
        /// <param name="data">ASAP2 group data</param>
        /// <returns>Result of succesfully</returns>
        public bool TryParse(Asap2Data data)
        {
            // A node without exactly two values is rejected before any field changes. The node's
            // own name is not checked.
            if (data.Values.Count != 2)
            {
                return false;
            }

            Name = data.Values[0].Value;
            Desc = data.Values[1].ToString();

            // cnt counts the references stored across all four lists. For example, two
            // DEF_CHARACTERISTIC names plus one IN_MEASUREMENT name give 3.
            int cnt = 0;
            foreach (Asap2Data datum in data.Data)
            {
                if (datum.Values.Count == 0)
                {
                    continue;
                }

                switch (datum.Name)
                {
                    case "DEF_CHARACTERISTIC":
                        foreach (Asap2Value val in datum.Values)
                        {
                            cnt++;
                            DefCharacteristic.Add(val.Value);
                        }
                        break;
                    case "IN_MEASUREMENT":
                        foreach (Asap2Value val in datum.Values)
                        {
                            cnt++;
                            InMeasurement.Add(val.Value);
                        }
                        break;
                    case "OUT_MEASUREMENT":
                        foreach (Asap2Value val in datum.Values)
                        {
                            cnt++;
                            OutMeasurement.Add(val.Value);
                        }
                        break;
                    case "LOC_MEASUREMENT":
                        foreach (Asap2Value val in datum.Values)
                        {
                            cnt++;
                            LocMeasurement.Add(val.Value);
                        }
                        break;
                }
            }
            // A function with header values but no references still sets Name and Desc, yet
            // returns false.
            bool ret = cnt > 0;
            if (cnt > 0)
            {
                // Sorting uses the default string comparer, so list order no longer follows the
                // file.
                DefCharacteristic.Sort();
                InMeasurement.Sort();
                OutMeasurement.Sort();
                LocMeasurement.Sort();
            }
            return ret;
        }
        #endregion
    }
}
