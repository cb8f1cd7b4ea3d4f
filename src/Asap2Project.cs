/*
 * Turns a tree of parsed Asap2Data nodes into an object model of an ASAP2 project.
 * Asap2Project.TryParse checks the PROJECT node, hands its single HEADER to Asap2Header and each
 * MODULE node to a new Asap2Module. Asap2Module.TryParse fills one name-keyed dictionary per
 * section kind and links objects by name as it goes. Compu tables must be parsed before
 * COMPU_METHOD, and COMPU_METHOD before MEASUREMENT, because each later step looks up entries
 * filled by the earlier ones. Every TryParse first resets its object so the object can be parsed
 * again, and Asap2Measurement also derives element size, bit position and a numeric data type code
 * from its parsed fields.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;

namespace DalnoBex.StdLib
{
	/// <summary>
	/// Root of the model: the project's two identifying strings, one header and the modules;
	/// TryParse replaces the names and modules in place.
	/// </summary>
	[Serializable]
    public class Asap2Project
    {
        public string Name;
        public string LongIdentifier;

        /// <summary>
        /// Created once and never reset by Asap2Project.TryParse, so it is only refreshed when
        /// exactly one HEADER node is present.
        /// </summary>
        public Asap2Header Header;
        /// <summary>
        /// Filled by TryParse in the order the MODULE nodes appear.
        /// </summary>
        public System.Collections.Generic.List<Asap2Module> Modules;

        public Asap2Project()
        {
            Name = "";
            LongIdentifier = "";
            Header = new Asap2Header();
            Modules = new System.Collections.Generic.List<Asap2Module>();
        }

        /// <summary>
        /// Returns true only when the node is named PROJECT and has exactly two values; errors in
        /// HEADER or MODULE parsing are traced but do not change the result.
        /// </summary>
        public bool TryParse(Asap2Data data)
        {
            bool ret = false;

            // Cleared before the name check, so a rejected node still leaves an empty module list
            // and empty names rather than stale ones.
            Modules.Clear();
            Name = "";
            LongIdentifier = "";

            if ((data.Name.Equals("PROJECT")) && (data.Values.Count == 2))
            {
                ret = true;
                Name = data.Values[0].ToString();
                LongIdentifier = data.Values[1].ToString();

                // 2. HEADER
                System.Collections.Generic.List<Asap2Data> datalist = data.GetDataList("HEADER");
                // Zero or several HEADER nodes are skipped without any message, and Header keeps
                // whatever it held before.
                if (datalist.Count == 1)
                {
                    if (Header.TryParse(datalist[0]) == false)
                    {
                        Trace.WriteLine("Warning: Errors occured when parsing HEADER section.");
                    }
                }

                // 3. MODULE (Multiple)
                foreach (Asap2Data d in data.GetDataList("MODULE"))
                {
                    Asap2Module module = new Asap2Module();
                    if (module.TryParse(d) == false)
                    {
                        Trace.WriteLine("Warning: Errors occured when parsing MODULE section.");
                    }

                    // Added even when its TryParse failed, so a partly parsed module stays in the
                    // list.
                    Modules.Add(module);
                }

            }

            return ret;
        }
    }

    /// <summary>
    /// One MODULE section: its common settings plus dictionaries of named sections, each keyed by
    /// the section's Name, with the first occurrence of a name kept.
    /// </summary>
    [Serializable]
    public class Asap2Module
    {
        public string Name;
        public string LongIdentifier;

        /// <summary>
        /// Its BYTE_ORDER becomes the starting byte order of every measurement parsed in this
        /// module.
        /// </summary>
        public Asap2ModCommon ModCommon = null;

        /// <summary>
        /// Keys are the IF_DATA names, which FindProtocolType and ProtocolTypeList test against
        /// fixed strings.
        /// </summary>
        public Dictionary<string, Asap2IfData> IFData = null;
        public Dictionary<string, Asap2Characteristic> Characteristics = null;
        public Dictionary<string, Asap2Measurement> Measurements = null;
        public Dictionary<string, Asap2CompuMethod> CompuMethods = null;
        public Dictionary<string, Asap2CompuTab> CompuTabs = null;
        public Dictionary<string, Asap2CompuVTab> CompuVTabs = null;
        public Dictionary<string, Asap2CompuVTabRange> CompuVTabRanges = null;
        public Dictionary<string, Asap2Function> Functions = null;
        public Dictionary<string, Asap2AxisPts> AxisPts = null;
        public Dictionary<string, Asap2RecordLayout> RecordLayout = null;

        /// <summary>
        /// Every dictionary is created here so TryParse can clear them without null checks.
        /// </summary>
        public Asap2Module()
        {
            Name = "";
            LongIdentifier = "";
            ModCommon = new Asap2ModCommon();

            Characteristics = new Dictionary<string, Asap2Characteristic>();
            Measurements = new Dictionary<string, Asap2Measurement>();

            CompuMethods = new Dictionary<string, Asap2CompuMethod>();
            CompuTabs = new Dictionary<string, Asap2CompuTab>();
            CompuVTabs = new Dictionary<string, Asap2CompuVTab>();
            CompuVTabRanges = new Dictionary<string, Asap2CompuVTabRange>();

            IFData = new Dictionary<string, Asap2IfData>();
            Functions = new Dictionary<string, Asap2Function>();
            AxisPts = new Dictionary<string, Asap2AxisPts>();
            RecordLayout = new Dictionary<string, Asap2RecordLayout>();
        }

        /// <summary>
        /// Returns false when the node is not MODULE with exactly two values; otherwise true unless
        /// a section entry fails to parse or repeats a name, and parsing continues through all
        /// sections after such an error. A failed IF_DATA parse and the MOD_COMMON result do not
        /// affect the result.
        /// </summary>
        public bool TryParse(Asap2Data data)
        {
            bool ret = false;

            Characteristics.Clear();
            Measurements.Clear();

            CompuMethods.Clear();
            CompuTabs.Clear();
            CompuVTabs.Clear();
            CompuVTabRanges.Clear();

            IFData.Clear();

            Functions.Clear();
            AxisPts.Clear();
            RecordLayout.Clear();

            Name = "";
            LongIdentifier = "";

            // All dictionaries were already cleared above, so a rejected node leaves the module
            // empty.
            if ((data.Name.Equals("MODULE")) && (data.Values.Count == 2))
            {
                ret = true;

                Name = data.Values[0].ToString();
                LongIdentifier = data.Values[1].ToString();
                System.Collections.Generic.List<Asap2Data> datalist;

                // 1. MOD_COMMON
                datalist = data.GetDataList("MOD_COMMON");
                // Only a single MOD_COMMON is used; ModCommon is not reset beforehand, so without
                // one the byte order left from earlier state is handed to measurements.
                if (datalist.Count == 1)
                {
                    ModCommon.TryParse(datalist[0]);
                }

                // 2. IF_DATA (multiple)
                datalist = data.GetDataList("IF_DATA");

                // An IF_DATA entry whose TryParse fails is dropped without a message and without
                // setting ret to false, unlike the sections below.
                foreach (Asap2Data d in datalist)
                {
                    Asap2IfData iF_DATA = new Asap2IfData();
                    if (iF_DATA.TryParse(d))
                    {
                        if (IFData.ContainsKey(iF_DATA.Name) == false)
                        {
                            IFData.Add(iF_DATA.Name, iF_DATA);
                        }
                        else
                        {
                            System.Diagnostics.Trace.WriteLine("IFData " + iF_DATA.Name + " duplicated.");
                            ret = false;
                        }
                    }
                }

                // ==============================================
                // 3. CompuTab Section
                // (A) COMPU_TAB
                datalist = data.GetDataList("COMPU_TAB");
                // The three table kinds are loaded first because the COMPU_METHOD step resolves
                // COMPU_TAB_REF against them.
                foreach (Asap2Data d in datalist)
                {
                    Asap2CompuTab compuTab = new Asap2CompuTab();
                    if (compuTab.TryParse(d))
                    {
                        if (CompuTabs.ContainsKey(compuTab.Name) == false)
                        {
                            CompuTabs.Add(compuTab.Name, compuTab);
                        }
                        else
                        {
                            System.Diagnostics.Trace.WriteLine("CompuTabs " + compuTab.Name + " duplicated.");
                            ret = false;
                        }
                    }
                    else
                    {
                        ret = false;
                    }
                }
                // (B) COMPU_VTAB
                datalist = data.GetDataList("COMPU_VTAB");
                foreach (Asap2Data d in datalist)
                {
                    Asap2CompuVTab compuTab = new Asap2CompuVTab();
                    if (compuTab.TryParse(d))
                    {
                        if (CompuVTabs.ContainsKey(compuTab.Name) == false)
                        {
                            CompuVTabs.Add(compuTab.Name, compuTab);
                        }
                        else
                        {
                            System.Diagnostics.Trace.WriteLine("CompuVTabs " + compuTab.Name + " duplicated.");
                            ret = false;
                        }
                    }
                    else
                    {
                        ret = false;
                    }
                }
                // (C) COMPU_VTAB_RANGE
                datalist = data.GetDataList("COMPU_VTAB_RANGE");
                foreach (Asap2Data d in datalist)
                {
                    Asap2CompuVTabRange compuTab = new Asap2CompuVTabRange();
                    if (compuTab.TryParse(d))
                    {
                        if (CompuVTabRanges.ContainsKey(compuTab.Name) == false)
                        {
                            CompuVTabRanges.Add(compuTab.Name, compuTab);
                        }
                        else
                        {
                            System.Diagnostics.Trace.WriteLine("CompuVTabRanges " + compuTab.Name + " duplicated.");
                            ret = false;
                        }
                    }
                    else
                    {
                        ret = false;
                    }
                }

                // (D) Now, Create CompuMethods
                datalist = data.GetDataList("COMPU_METHOD");

                // A duplicate name is rejected before its table is looked up, so only the first
                // method of a name is linked and stored.
                foreach (Asap2Data d in datalist)
                {
                    Asap2CompuMethod compuMethod = new Asap2CompuMethod();
                    if (compuMethod.TryParse(d))
                    {
                        if (CompuMethods.ContainsKey(compuMethod.Name) == false)
                        {
                            try
                            {
                                // For TAB_INTP and TAB_NOINTP a missing COMPU_TAB_REF throws
                                // KeyNotFoundException from the indexer; it is traced below and
                                // the method is still added without a table. TAB_VERB checks
                                // COMPU_VTAB first and then COMPU_VTAB_RANGE, so a name in both
                                // resolves to the COMPU_VTAB; if it is in neither, CompuTable
                                // stays unset and nothing is traced. Other conversion types get no
                                // table.
                                switch (compuMethod.ConversionType)
                                {
                                    case Asap2ConvertionType.TAB_INTP:
                                        compuMethod.CompuTable = CompuTabs[compuMethod.COMPU_TAB_REF];
                                        break;
                                    case Asap2ConvertionType.TAB_NOINTP:
                                        compuMethod.CompuTable = CompuTabs[compuMethod.COMPU_TAB_REF];
                                        break;
                                    case Asap2ConvertionType.TAB_VERB:
                                        // Try VTab first.
                                        if (CompuVTabs.ContainsKey(compuMethod.COMPU_TAB_REF) == true)
                                            compuMethod.CompuTable = CompuVTabs[compuMethod.COMPU_TAB_REF];
                                        else if (CompuVTabRanges.ContainsKey(compuMethod.COMPU_TAB_REF) == true)
                                            compuMethod.CompuTable = CompuVTabRanges[compuMethod.COMPU_TAB_REF];
                                        break;
                                }
                            }
                            catch (Exception ex)
                            {
                                // A failed table link does not set ret to false.
                                System.Diagnostics.Trace.Write(ex.ToString());
                            }

                            CompuMethods.Add(compuMethod.Name, compuMethod);
                        }
                        else
                        {
                            System.Diagnostics.Trace.WriteLine("CompuMethods " + compuMethod.Name + " duplicated.");
                            ret = false;
                        }
                    }
                    else
                    {
                        ret = false;
                    }
                }

                // Add "NO_COMPU_METHOD" - IDENTICAL
                if (!CompuMethods.ContainsKey("NO_COMPU_METHOD"))
                {
                    // Identity fallback, added only when the file defines no method of this name,
                    // so measurements that reference NO_COMPU_METHOD still find a conversion in
                    // the lookup below.
                    Asap2CompuMethod no_compu_method = new Asap2CompuMethod();
                    no_compu_method.ConversionType = Asap2ConvertionType.IDENTICAL;
                    CompuMethods.Add("NO_COMPU_METHOD", no_compu_method);
                }

                // =================================
                // 4. CHARACTERISTICS
                datalist = data.GetDataList("CHARACTERISTIC");

                // Characteristics are stored as parsed; no compu method or layout is linked to
                // them here.
                foreach (Asap2Data d in datalist)
                {
                    Asap2Characteristic characteristic = new Asap2Characteristic();
                    if (characteristic.TryParse(d))
                    {
                        if (Characteristics.ContainsKey(characteristic.Name) == false)
                        {
                            Characteristics.Add(characteristic.Name, characteristic);
                        }
                        else
                        {
                            System.Diagnostics.Trace.WriteLine("Characteristic " + characteristic.Name + " duplicated.");
                            ret = false;
                        }
                    }
                    else
                    {
                        ret = false;
                    }
                }

                // =================================
                // 5. MEASUREMENTS
                datalist = data.GetDataList("MEASUREMENT");

                foreach (Asap2Data d in datalist)
                {
                    // Starts from the module's MOD_COMMON byte order; a BYTE_ORDER subnode inside
                    // the measurement overrides it during TryParse.
                    Asap2Measurement measurement = new Asap2Measurement(ModCommon.BYTE_ORDER);
                    if (measurement.TryParse(d))
                    {
                        if (Measurements.ContainsKey(measurement.Name) == false)
                        {
                            try
                            {
                                // If ConversionName is not a key, the exception is traced and the
                                // measurement keeps the default Asap2CompuMethod from its
                                // constructor; it is still added and ret is unchanged.
                                measurement.Conversion = CompuMethods[measurement.ConversionName];
                            }
                            catch (Exception ex)
                            {
                                System.Diagnostics.Trace.Write(ex.ToString());
                            }
                            Measurements.Add(measurement.Name, measurement);
                        }
                        else
                        {
                            System.Diagnostics.Trace.WriteLine("Measurements " + measurement.Name + " duplicated.");
                            ret = false;
                        }
                    }
                    else
                    {
                        ret = false;
                    }
                }

                // =================================
                // 6. FUNCTION
                datalist = data.GetDataList("FUNCTION");

                // Functions are stored by name without linking to other sections.
                foreach (Asap2Data d in datalist)
                {
                    Asap2Function function = new Asap2Function();
                    if (function.TryParse(d))
                    {
                        if (Functions.ContainsKey(function.Name) == false)
                        {
                            Functions.Add(function.Name, function);
                        }
                        else
                        {
                            System.Diagnostics.Trace.WriteLine("Function " + function.Name + " duplicated.");
                            ret = false;
                        }
                    }
                    else
                    {
                        ret = false;
                    }
                }

                // =================================
                // 7. AXIS_PTS
                datalist = data.GetDataList("AXIS_PTS");

                // Stored by name only; as with the other sections, a duplicate keeps the first
                // entry and makes the module parse return false.
                foreach (Asap2Data d in datalist)
                {
                    Asap2AxisPts axis_pts = new Asap2AxisPts();
                    if (axis_pts.TryParse(d))
                    {
                        if (AxisPts.ContainsKey(axis_pts.Name) == false)
                        {
                            AxisPts.Add(axis_pts.Name, axis_pts);
                        }
                        else
                        {
                            System.Diagnostics.Trace.WriteLine("AXIS_PTS " + axis_pts.Name + " duplicated.");
                            ret = false;
                        }
                    }
                    else
                    {
                        ret = false;
                    }
                }

                // =================================
                // 8. RECORD_LAYOUT
                datalist = data.GetDataList("RECORD_LAYOUT");

                // Layouts keep their raw subnodes, so nothing else in this method depends on their
                // content.
                foreach (Asap2Data d in datalist)
                {
                    Asap2RecordLayout record_layout = new Asap2RecordLayout();
                    if (record_layout.TryParse(d))
                    {
                        if (RecordLayout.ContainsKey(record_layout.Name) == false)
                        {
                            RecordLayout.Add(record_layout.Name, record_layout);
                        }
                        else
                        {
                            System.Diagnostics.Trace.WriteLine("RECORD_LAYOUT " + record_layout.Name + " duplicated.");
                            ret = false;
                        }
                    }
                    else
                    {
                        ret = false;
                    }
                }

            }

            return ret;
        }

        /// <summary>
        /// XCP wins when both XCP and CCP entries exist; no IF_DATA or no known key gives Unknown.
        /// Keys are matched with the dictionary's default case-sensitive comparer.
        /// </summary>
        public Asap2ProtocolType FindProtocolType()
        {
            if ((IFData != null) && (IFData.Count > 0))
            {
                if (IFData.ContainsKey("XCP") || IFData.ContainsKey("XCPplus"))
                    return Asap2ProtocolType.XCP;
                else if (IFData.ContainsKey("ASAP1B_CCP"))
                    return Asap2ProtocolType.CCP;
            }
            return Asap2ProtocolType.Unknown;
        }

        /// <summary>
        /// Lists every detected protocol in a fixed order, XCP before CCP, so an IF_DATA set with
        /// XCPplus and ASAP1B_CCP yields [XCP, CCP]; the list is never empty because Unknown is
        /// added when nothing matched.
        /// </summary>
        public ObservableCollection<Asap2ProtocolType> ProtocolTypeList()
        {
            ObservableCollection<Asap2ProtocolType> rtn = new ObservableCollection<Asap2ProtocolType>();

            if ((IFData != null) && (IFData.Count > 0))
            {
                if (IFData.ContainsKey("XCP") || IFData.ContainsKey("XCPplus"))
                {
                    rtn.Add(Asap2ProtocolType.XCP);
                }

                if (IFData.ContainsKey("ASAP1B_CCP"))
                {
                    rtn.Add(Asap2ProtocolType.CCP);
                }
            }

            if (rtn.Count == 0)
            {
                rtn.Add(Asap2ProtocolType.Unknown);
            }

            return rtn;
        }
    }

    /// <summary>
    /// Keeps only the layout name and the node's subnode list, without interpreting the entries.
    /// </summary>
    [Serializable]
    public class Asap2RecordLayout
    {
        public string Name;
        public List<Asap2Data> Data;

        /// <summary>
        /// Requires a RECORD_LAYOUT node with exactly one value; on any failure Name is empty and
        /// Data is null. Data refers to the node's own list object, so later changes to that list
        /// are seen here.
        /// </summary>
        public bool TryParse(Asap2Data data)
        {
            this.Name = "";
            this.Data = null;

            if (string.Equals(data.Name, "RECORD_LAYOUT"))
            {
                if (data.Values.Count == 1)
                {
                    this.Name = data.Values[0].Value;
                    this.Data = data.Data;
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

            return true;
        }
    }

	/// <summary>
	/// One MEASUREMENT: eight positional values, optional subnode settings, and derived helpers
	/// used to size and place the value in memory.
	/// </summary>
	[Serializable]
    public class Asap2Measurement
    {
        public string Name;
        public string LongIdentifier;
        public Asap2DataType Datatype;
        public string ConversionName;
        /// <summary>
        /// Not set by TryParse; Asap2Module fills it by looking up ConversionName after parsing.
        /// </summary>
        public Asap2CompuMethod Conversion;
        /// <summary>
        /// Positional values 4 to 7 of the MEASUREMENT node, read in that order.
        /// </summary>
        public uint Resolution;
        public double Accuracy;
        public double LowerLimit;
        public double UpperLimit;

        // ASAP2 4.5.1 MEASUREMENT
        public uint BIT_MASK;
        /// <summary>
        /// Not reset by TryParse, so the value given to the constructor stays unless a BYTE_ORDER
        /// subnode replaces it.
        /// </summary>
        public Asap2ByteOrder BYTE_ORDER;
        public string DISPLAY_IDENTIFIER;
        public uint ECU_ADDRESS;
        public uint ECU_ADDRESS_EXTENSION;
        public uint ERROR_MASK;
        public string FORMAT;
        public string PHYS_UNIT;
        /// <summary>
        /// Always three dimensions after construction or TryParse; their product is ARRAY_SIZE.
        /// </summary>
        public int[] MATRIX_DIM;

        // Helpers (utilities)
        public int ARRAY_SIZE
        {
            // Product of the three dimensions, e.g. MATRIX_DIM 4 2 1 gives 8.
            get
            {
                return MATRIX_DIM[0] * MATRIX_DIM[1] * MATRIX_DIM[2];
            }

            // Stores the size as a one-dimensional shape, e.g. setting 5 leaves MATRIX_DIM as 5 1
            // 1 and drops any earlier second or third dimension.
            set
            {
                MATRIX_DIM[0] = value;
                MATRIX_DIM[1] = 1;
                MATRIX_DIM[2] = 1;
            }
        }

        /// <summary>
        /// Bytes per element for the numeric types; ASCII and any other type fall back to 1.
        /// </summary>
        public int ElementSize
        {
            get
            {
                int rtn;
                if ((Datatype == Asap2DataType.UBYTE) || (Datatype == Asap2DataType.SBYTE))
                    rtn = 1;
                else if ((Datatype == Asap2DataType.UWORD) || (Datatype == Asap2DataType.SWORD))
                    rtn = 2;
                else if ((Datatype == Asap2DataType.ULONG) || (Datatype == Asap2DataType.SLONG) || (Datatype == Asap2DataType.FLOAT32_IEEE))
                    rtn = 4;
                else if ((Datatype == Asap2DataType.A_INT64) || (Datatype == Asap2DataType.A_UINT64) || (Datatype == Asap2DataType.FLOAT64_IEEE))
                    rtn = 8;
                else
                    rtn = 1;  // Invalid Data Type
                return rtn;
            }
        }

        /// <summary>
        /// For a single element, the index of the lowest set BIT_MASK bit within the element's
        /// width, e.g. mask 0x0F0 on a UBYTE gives 4; if no bit in that width is set the loop runs
        /// out and returns the width itself (8 for a UBYTE). Arrays always give 0.
        /// </summary>
        public int BitOffset
        {
            get
            {
                int rtn = 0;
                if (ARRAY_SIZE == 1)
                {
                    rtn = 0;
                    for (; rtn < ElementSize * 8; rtn++)
                    {
                        if ((BIT_MASK & (1 << rtn)) != 0)
                        {
                            break;
                        }
                    }
                }
                return rtn;
            }
        }

        /// <summary>
        /// For one element or fewer, counts BIT_MASK bits inside the element width, so the all-ones
        /// default on a UWORD gives 16 and mask 0x0F0 gives 4. Arrays ignore the mask and give the
        /// full size, e.g. UWORD with ARRAY_SIZE 10 gives 2 * 10 * 8 = 160.
        /// </summary>
        public int BitLength
        {
            get
            {
                int rtn = 0;
                if (ARRAY_SIZE <= 1)
                {
                    for (int i = 0; i < ElementSize * 8; i++)
                    {
                        if ((BIT_MASK & (1L << i)) != 0)
                        {
                            rtn = rtn + 1;
                        }
                    }
                }
                else
                {
                    rtn = ElementSize * ARRAY_SIZE * 8;
                }
                return rtn;
            }
        }

        /// <summary>
        /// For a single element, unsigned, signed, 32-bit float and 64-bit float map to 0 to 3,
        /// with 9 added for big-endian, e.g. big-endian SWORD gives 1 + 9 = 10. ASCII gives 7 and
        /// any other type 8 whatever the byte order; arrays give 7 for ASCII and 8 otherwise.
        /// </summary>
        public uint MdfDataType
        {
            get
            {
                uint rtn;
                if (ARRAY_SIZE == 1)
                {
                    uint IsBigEndian = 0;
                    if (BYTE_ORDER == Asap2ByteOrder.BIG_ENDIAN)
                        IsBigEndian = 9;

                    switch (Datatype)
                    {
                        case Asap2DataType.UBYTE:
                        case Asap2DataType.UWORD:
                        case Asap2DataType.ULONG:
                        case Asap2DataType.A_UINT64:
                            rtn = 0u + IsBigEndian;
                            break;
                        case Asap2DataType.SBYTE:
                        case Asap2DataType.SWORD:
                        case Asap2DataType.SLONG:
                        case Asap2DataType.A_INT64:
                            rtn = 1u + IsBigEndian;
                            break;
                        case Asap2DataType.FLOAT32_IEEE:
                            rtn = 2u + IsBigEndian;
                            break;
                        case Asap2DataType.FLOAT64_IEEE:
                            rtn = 3u + IsBigEndian;
                            break;
                        case Asap2DataType.ASCII:
                            rtn = 7u;
                            break;
                        default:
                            rtn = 8u;
                            break;
                    }
                }
                else
                {
                    if (Datatype == Asap2DataType.ASCII)
                        rtn = 7u;
                    else
                        rtn = 8u;
                }
                return rtn;
            }
        }


        /// <summary>
        /// Defaults to little-endian byte order, an all-ones bit mask and a single element.
        /// </summary>
        public Asap2Measurement()
        {
            Name = "";
            LongIdentifier = "";
            Datatype = Asap2DataType.UBYTE;
            ConversionName = "";
            Conversion = new Asap2CompuMethod();
            Resolution = 0;
            Accuracy = 0.0;
            LowerLimit = 0.0;
            UpperLimit = 0.0;
            MATRIX_DIM = new int[3] { 1, 1, 1 };  // valid array size = 1

            BIT_MASK = 0xFFFFFFFF;
            BYTE_ORDER = Asap2ByteOrder.LITTLE_ENDIAN;
            DISPLAY_IDENTIFIER = "";
            ECU_ADDRESS = 0;
            ECU_ADDRESS_EXTENSION = 0;
            ERROR_MASK = 0;
            FORMAT = "";
            PHYS_UNIT = "";
        }

        /// <summary>
        /// Used by Asap2Module so each measurement inherits the module's MOD_COMMON byte order
        /// before its own subnodes are read.
        /// </summary>
        public Asap2Measurement(Asap2ByteOrder default_byte_order)
        {
            Name = "";
            LongIdentifier = "";
            Datatype = Asap2DataType.UBYTE;
            ConversionName = "";
            Conversion = new Asap2CompuMethod();
            Resolution = 0;
            Accuracy = 0.0;
            LowerLimit = 0.0;
            UpperLimit = 0.0;

            BIT_MASK = 0xFFFFFFFF;
            BYTE_ORDER = default_byte_order;
            DISPLAY_IDENTIFIER = "";
            ECU_ADDRESS = 0;
            ECU_ADDRESS_EXTENSION = 0;
            ERROR_MASK = 0;
            FORMAT = "";
            PHYS_UNIT = "";

            MATRIX_DIM = new int[3] { 1, 1, 1 };  // valid array size = 1
        }

        /// <summary>
        /// Resets all parsed fields except BYTE_ORDER and Conversion, then accepts only a
        /// MEASUREMENT node with exactly eight values. An unknown data type or byte order name
        /// makes Enum.Parse throw, and nothing in this method catches it.
        /// </summary>
        public bool TryParse(Asap2Data data)
        {
            bool ret = false;

            Name = "";
            LongIdentifier = "";
            Datatype = Asap2DataType.UBYTE;
            ConversionName = "";
            Resolution = 0;
            Accuracy = 0.0;
            LowerLimit = 0.0;
            UpperLimit = 0.0;

            BIT_MASK = 0xFFFFFFFF;
            DISPLAY_IDENTIFIER = "";
            ECU_ADDRESS = 0;
            ECU_ADDRESS_EXTENSION = 0;
            ERROR_MASK = 0;
            FORMAT = "";
            PHYS_UNIT = "";

            // A fresh array each time, so the ARRAY_SIZE setter and MATRIX_DIM subnode write into
            // new storage instead of the previous parse's array.
            MATRIX_DIM = new int[3] { 1, 1, 1 };  // valid array size = 1

            if (string.Equals(data.Name, "MEASUREMENT") && (data.Values.Count == 8))
            {
                Name = data.Values[0].ToString();
                LongIdentifier = data.Values[1].ToString();
                Datatype = (Asap2DataType)Enum.Parse(typeof(Asap2DataType), data.Values[2].ToString());
                ConversionName = data.Values[3].ToString();
                Resolution = data.Values[4].ToUInt32();
                Accuracy = data.Values[5].ToDouble();
                LowerLimit = data.Values[6].ToDouble();
                UpperLimit = data.Values[7].ToDouble();

                // Check subdata
                foreach (Asap2Data d in data.Data)
                {
                    // ARRAY Size
                    if (d.Name.Equals("ARRAY_SIZE"))
                    {
                        // Subnodes are applied in file order, so a later MATRIX_DIM replaces this
                        // shape and a later ARRAY_SIZE replaces a MATRIX_DIM.
                        ARRAY_SIZE = d.Values[0].ToInt32();
                    }
                    // BIT_MASK
                    if (d.Name.Equals("BIT_MASK"))
                    {
                        // Changes what BitOffset and BitLength report for a single-element
                        // measurement.
                        BIT_MASK = d.Values[0].ToUInt32();
                    }
                    // BYTE_ORDER
                    if (d.Name.Equals("BYTE_ORDER"))
                    {
                        BYTE_ORDER = (Asap2ByteOrder)Enum.Parse(typeof(Asap2ByteOrder), d.Values[0].ToString());
                    }
                    // DISPLAY_IDENTIFIER
                    if (d.Name.Equals("DISPLAY_IDENTIFIER"))
                    {
                        DISPLAY_IDENTIFIER = d.Values[0].ToString();
                    }
                    // ECU_ADDRESS
                    if (d.Name.Equals("ECU_ADDRESS"))
                    {
                        ECU_ADDRESS = d.Values[0].ToUInt32();
                    }
                    // ECU_ADDRESS_EXTENSION
                    if (d.Name.Equals("ECU_ADDRESS_EXTENSION"))
                    {
                        ECU_ADDRESS_EXTENSION = d.Values[0].ToUInt32();
                    }
                    // ERROR_MASK
                    if (d.Name.Equals("ERROR_MASK"))
                    {
                        ERROR_MASK = d.Values[0].ToUInt32();
                    }
                    // FORMAT
                    if (d.Name.Equals("FORMAT"))
                    {
                        FORMAT = d.Values[0].ToString();
                    }
                    // PHYS_UNIT
                    if (d.Name.Equals("PHYS_UNIT"))
                    {
                        PHYS_UNIT = d.Values[0].ToString();
                    }
                    // MATRIX_DIM
                    if (d.Name.Equals("MATRIX_DIM") && (d.Values.Count == 3))
                    {
                        // Only a three-value MATRIX_DIM is read; any other count leaves the
                        // dimensions as they were.
                        for (int i = 0; i < MATRIX_DIM.Length; i++)
                        {
                            MATRIX_DIM[i] = d.Values[i].ToInt32();
                        }
                    }
                    // IF_DATA
                    if (d.Name.Equals("IF_DATA") && (d.Data != null))
                    {
                        // Set once an ASAP1B_CCP entry has been seen, so only a KP_BLOB listed
                        // after it in the same IF_DATA is used; a KP_BLOB that comes before
                        // ASAP1B_CCP is ignored.
                        bool ccp_address_flag = false;

                        foreach (Asap2Data iFData in d.Data)
                        {
                            // Check if this is ASAP1B_CCP data
                            if (iFData.Name.Equals("ASAP1B_CCP")) ccp_address_flag = true;

                            // Check KP_BLOB
                            if (ccp_address_flag == true)
                            {
                                if (iFData.Name.Equals("KP_BLOB"))
                                {
                                    // Overrides any ECU_ADDRESS_EXTENSION read from an earlier
                                    // subnode; an ECU_ADDRESS_EXTENSION subnode after this IF_DATA
                                    // would override it again.
                                    ECU_ADDRESS_EXTENSION = iFData.Values[0].ToUInt32();
                                    // Only the first qualifying KP_BLOB is used.
                                    break;
                                }
                            }
                        }
                    }

                }
                // Success depends only on the node name and value count; missing optional subnodes
                // leave their defaults.
                ret = true;
            }
            return ret;
        }
    }


}
