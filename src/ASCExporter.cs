using System;
using System.Diagnostics;
using System.IO;

namespace DalnoBex.StdLib
{
    public class ASCExporter
    {
        public ASCExporter()
        {
        }

        /// <summary>
        /// MDF -> ASC
        /// </summary>
        public static bool ExportASC(string mdf_file, string asc_file)
        {
            bool result = false;
            try
            {
                MdfFile rd = new MdfFile();
                result = rd.Read(mdf_file, null);
                if (result)
                {
                    result = false;
                    FileStream output = new FileStream(asc_file, FileMode.Create, FileAccess.Write, FileShare.Read);
                }
            }
            catch ( System.Exception exc)
            {
                result = false;
                Trace.WriteLine(exc.ToString());
            }

            return result;
        }
    }
}
