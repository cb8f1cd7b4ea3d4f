using System;
using System.Xml.Serialization;

namespace DalnoBex.StdLib
{
    /// <summary>
    /// Store conversion method between ECU value and format value
    /// Naming COMPU_METHOD in ASAP2
    /// </summary>
    [Serializable]
    public class Asap2CompuMethod
    {
        /// <summary>
        /// Name of COMPU_METHOD, must unique in ASAP file
        /// </summary>
        public string Name;
        /// <summary>
        /// Description of COMPU_METHOD
        /// </summary>
        public string LongIdentifier;
        /// <summary>
        /// Conversion type
        /// IDENTICAL,FORM etc.
        /// </summary>
        public Asap2ConvertionType ConversionType;
        /// <summary>
        /// String of display format
        /// </summary>
        public string Format;
        /// <summary>
        /// String of unit
        /// </summary>
        public string Unit;
        /// <summary>
        /// COMPU_METHOD coeffients
        /// </summary>
        public double[] COEFFS;
        /// <summary>
        /// COMPU_METHOD COEFFS_LINEAR
        /// </summary>
        public double[] COEFFS_LINEAR;
        /// <summary>
        /// Formular for conversion to physical value
        /// </summary>
        public string FORMULA;
        /// <summary>
        /// Formula for conversion to ECU value
        /// </summary>
        public string FORMULA_INV;
        /// <summary>
        /// Reference of COMPU_TAB
        /// </summary>
        public string COMPU_TAB_REF;

        /// <summary>
        /// Defination of object
        /// </summary>
        public object CompuTable;

        /// <summary>
        /// Arrays start null and strings empty, so callers can test COEFFS or COEFFS_LINEAR for
        /// null to see whether that block was present.
        /// </summary>
        public Asap2CompuMethod()
        {
            Name = "";
            LongIdentifier = "";
            ConversionType = Asap2ConvertionType.IDENTICAL;
            Format = "";
            Unit = "";
            COEFFS = null;
            COEFFS_LINEAR = null;
            FORMULA = "";
            FORMULA_INV = "";
            COMPU_TAB_REF = "";

            CompuTable = null;
        }

        /// <summary>
        /// Parse a group of data in a set of ASAP data after ASAP2
        /// COMPU_METHOD block into a CompuMethod
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public bool TryParse(Asap2Data data)
        {
            bool result = false;

            Name = "";
            LongIdentifier = "";
            ConversionType = Asap2ConvertionType.IDENTICAL;
            Format = "";
            Unit = "";
            COEFFS = null;
            COEFFS_LINEAR = null;
            FORMULA = "";
            FORMULA_INV = "";
            COMPU_TAB_REF = "";


            // A mismatch on name or on the five-value count returns false with every field reset.
            if (String.Equals(data.Name,"COMPU_METHOD") && data.Values.Count == 5)
            {
                result = true;
                Name = data.Values[0].ToString();
                LongIdentifier = data.Values[1].ToString();
                // An unknown conversion type makes Enum.Parse throw rather than return false.
                ConversionType = (Asap2ConvertionType)
                    (Enum.Parse(typeof(Asap2ConvertionType),
                    data.Values[2].ToString()));         
                Format = data.Values[3].ToString();
                Unit = data.Values[4].ToString();

                // Optional settings
                foreach (Asap2Data d in data.Data)
                {
                    if (d.Name.Equals("COEFFS"))
                    {
                        // COEFFS needs exactly six numbers. Any other count sets result false and
                        // stops the loop, so children after it are not read.
                        if (d.Values.Count == 6)
                        {
                            COEFFS = new double[6];
                            for (int i = 0; i < 6; i++)
                            {
                                COEFFS[i] = d.Values[i].ToDouble();
                            }
                        }
                        else
                        {
                            result = false;
                            break;
                        }
                    }
                    else if (d.Name.Equals("COEFFS_LINEAR"))
                    {
                        // COEFFS_LINEAR needs exactly two numbers, such as slope then offset. A
                        // wrong count fails like a wrong COEFFS.
                        if (d.Values.Count == 2)
                        {
                            COEFFS_LINEAR = new double[2];
                            for (int i = 0; i < 2; i++)
                            {
                                COEFFS_LINEAR[i] = d.Values[i].ToDouble();
                            }
                        }
                        else
                        {
                            result = false;
                            break;
                        }
                    }
                    else if (d.Name.Equals("FORMULA"))
                    {
                        // FORMULA_INV is read only as a child of FORMULA; a FORMULA_INV at the
                        // same level as FORMULA is ignored.
                        FORMULA = d.Values[0].ToString();
                        foreach (Asap2Data f_d in d.Data)
                        {
                            if (f_d.Name.Equals("FORMULA_INV"))
                            {
                                FORMULA_INV = f_d.Values[0].ToString();
                            }
                        }
                    }
                    else if (d.Name.Equals("COMPU_TAB_REF")) // optional
                    {
                        // Only the table name is kept. CompuTable is not filled here and keeps
                        // whatever it held before.
                        COMPU_TAB_REF = d.Values[0].ToString();
                    }

                }
            }
            // Children with other names are skipped, and a later duplicate overwrites an earlier
            // one.
            return result;
        }
    }
}
