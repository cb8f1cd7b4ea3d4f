/*
 * Builds the project model from ASAP2 text. ParseFile and ParseString run an Asap2Parser to get
 * the root node, keep it in Data and pass it to TryParse. TryParse reads the root's ASAP2_VERSION
 * and its single PROJECT block. The three FindAsapData overloads search a subtree depth first,
 * checking each node before its children and the children in list order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace DalnoBex.StdLib
{   
    [Serializable]
    public class Asap2DataModel
    {
        // File version information
        public int[] ASAP2_VERSION;
        
        // Key section include all ECU command and 
        // paramter information for data recording
        public Asap2Project Project;

        // Prime Tokens
        public Asap2Data Data;

        public Asap2DataModel()
        {
            ASAP2_VERSION = null;
            Project = null;
            Data = null;
        }

        /// <summary>
        /// Parse Data Model from ASAP2 File 
        /// </summary>
        /// <param name="a2l_file_name"></param>
        /// <returns></returns>
        public bool ParseFile(string a2l_file_name, Asap2Parser.ParseProgressDelegate progress_callback = null)
        {
            Asap2Parser parser = new Asap2Parser();
            parser.ParseProgressCallback = progress_callback;
            // Data is set here and again inside TryParse, so it holds the parsed tree even when
            // TryParse returns false.
            Data = parser.ParseFile(a2l_file_name);
            return TryParse(Data);
        }

        /// <summary>
        /// Parse Data Model from String 
        /// </summary>
        /// <param name="a2l_string"></param>
        /// <returns></returns>
        public bool ParseString(string a2l_string, Asap2Parser.ParseProgressDelegate progress_callback = null)
        {
            Asap2Parser parser = new Asap2Parser();
            parser.ParseProgressCallback = progress_callback;
            Data = parser.ParseString(a2l_string);
            return TryParse(Data);
        }

        /// <summary>
        /// Parse ASAP2 Data to Asap2DataModel
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public bool TryParse(Asap2Data data)
        {
            // Project and ASAP2_VERSION are cleared first, so a failed parse never leaves values
            // from an earlier one.
            bool result = false;
            Project = null;
            ASAP2_VERSION = null;
            Data = data;

            if (data != null)
            {
                List<Asap2Data> items = data.GetDataList("PROJECT");

                // With no PROJECT block, or more than one, the method returns false and
                // ASAP2_VERSION stays null.
                if (items.Count == 1)
                {
                    foreach (Asap2Data d in data.Data)
                    {
                        if (d.Name.Equals("ASAP2_VERSION"))
                        {
                            // Only an ASAP2_VERSION with exactly two values is read, as two
                            // integers. If several such entries appear, the last one wins.
                            if (d.Values.Count == 2)
                            {
                                ASAP2_VERSION = new int[2];
                                ASAP2_VERSION[0] = d.Values[0].ToInt32();
                                ASAP2_VERSION[1] = d.Values[1].ToInt32();
                            }
                        }
                    }

                    {
                        Asap2Project prj = new Asap2Project();
                        result = prj.TryParse(items[0]);
                        // The version stays set even when the project fails to parse, and Project
                        // is assigned only from a project that parsed.
                        if (result == true)
                        {
                            Project = prj;
                        }
                    }
                }
            }
            return result;
        }

        // Find Asap data info by name and Valuenumber and value
        public Asap2Data FindAsapData(string name, int valuePosition, string value, Asap2Data data)
        {
            // valuePosition must be a valid index into the Values of each node named name that the
            // search checks, or the lookup throws. The first node whose value at that position
            // equals value is returned.
            if (data.Name == name
            && data.Values != null
            && data.Values[valuePosition].Value == value)
            {
                return data; 
            }
            if (data.Data != null)
            {
                foreach (var d in data.Data)
                {
                    var asapData = FindAsapData(name, valuePosition, value, d);
                    if (asapData != null)
                    {
                       return asapData;                
                    }
                }
            }
            return null; // Not found
        }

        // Find Asap data info by name
        public Asap2Data FindAsapData(string name, Asap2Data data)
        {
            // Returns the first node named name, which may be data itself.
            if (data.Name == name)
            {
                return data;
            }
            if (data.Data != null)
            {
                foreach (var d in data.Data)
                {
                    var asapData = FindAsapData(name, d);
                    if (asapData != null)
                    {
                        return asapData;
                    }
                }
            }
            return null; // Not found
        }

        // Find Asap data info by name and store the result into a List
        public Asap2Data FindAsapData(string name, Asap2Data data, List<Asap2Data> list)
        {
            // Matching nodes are added to list by their parent's call. The list therefore gets
            // every match below data in pre-order, except matches nested inside another match,
            // whose subtrees are not searched. If data itself matches, it is returned and list is
            // left untouched. Otherwise the return value is null.
            if (data.Name == name
            && data.Values != null)
            {
                return data;
            }
            if (data.Data != null)
            {
                foreach (var d in data.Data)
                {
                    var asapData = FindAsapData(name, d, list);
                    if (asapData != null)
                    {
                        list.Add(asapData);
                    }
                }
            }
            return null; // Not found
        }

    }
}
