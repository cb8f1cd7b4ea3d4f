using System;
using System.Text;
using System.Xml.Serialization;

namespace DalnoBex.StdLib
{
    /// <summary>
    /// APSP2 HEADER Block object in ASAP2 file
    /// </summary>
    [Serializable]
    public class Asap2Header
    {
        // Ascii comment string 
        public string Comment;
        public string VERSION;
        public string PROJECT_NO;

        public Asap2Header()
        {
            Comment = "";
            VERSION = "";
            PROJECT_NO = "";
        }

        /// <summary>
        /// Parse a group of data in a set of Asap2Data structure
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public bool TryParse(Asap2Data data)
        {
            bool result = false;
            Comment = "";
            VERSION = "";
            PROJECT_NO = "";
            // Exactly one value, the comment, is required. A non-block HEADER node throws when
            // Data is walked below.
            if (data.Name.Equals("HEADER") && data.Values.Count == 1)
            {
                result = true;
                Comment = data.Values[0].ToString();            
                foreach (Asap2Data d in data.Data)
                {
                    if (d.Name.Equals("VERSION"))
                    {
                        // Only the first value of VERSION or PROJECT_NO is kept, and a repeated
                        // one overwrites the earlier.
                        VERSION = d.Values[0].ToString();
                    }
                    else if (d.Name.Equals("PROJECT_NO"))
                    {
                        PROJECT_NO = d.Values[0].ToString();
                    }
                }
            }            
            return result;
        }
    }
}
