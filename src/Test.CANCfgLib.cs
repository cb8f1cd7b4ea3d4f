/*
 * Parses each A2L file named on the command line with Asap2DataModel and prints the version and
 * project name. It then checks the parse by counting raw "/begin" keywords in the file text with
 * regular expressions and printing them beside the object counts of each parsed module. Each
 * IF_DATA block the module holds is also read through its typed getter and reported as OK or
 * failed. The process exit code comes from the parse results alone.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.IO.MemoryMappedFiles;
using System.CodeDom;
using Microsoft.CSharp;
using System.Xml.Serialization;

using System.Linq;

using DalnoBex.StdLib.A2lParser;
using DalnoBex.StdLib;


namespace DalnoBex.StdLib
{
	internal class Test
	{
		/// <summary>
		/// Checks each A2L file named on the command line. Returns 0 only when every one parsed.
		/// </summary>
		static int Main(string[] args)
		{
			// With no arguments the loop never runs, so is_ok stays false and the exit code is 1.
			bool is_ok = (args.Length > 0);

			foreach (string a2l_file_name in args)
			{
				// TestA2lParser is evaluated before the && so that every file is still parsed and
				// printed after an earlier one fails.
				is_ok = TestA2lParser(a2l_file_name) && is_ok;
			}

			return is_ok ? 0 : 1;
		}

		static bool TestA2lParser(string a2l_file_name)
		{
			bool is_ok = false;

			Console.WriteLine(a2l_file_name);

			Asap2DataModel asap2 = new Asap2DataModel();

			is_ok = asap2.ParseFile(a2l_file_name, null);
			if (is_ok)
			{
				Console.WriteLine("ASAP2_VERSION {0} {1}", asap2.ASAP2_VERSION[0], asap2.ASAP2_VERSION[1]);
				Console.WriteLine("PROJECT: {0}", asap2.Project.Name);

				// The file is read a second time as plain text, independent of the parser, to get
				// expected totals.
				StreamReader sr = new StreamReader(a2l_file_name);
				string a2l_text = sr.ReadToEnd();
				sr.Close();

				// The trailing \s in each pattern keeps keywords apart: "/begin COMPU_VTAB_RANGE"
				// is not counted by the COMPU_VTAB pattern because "_" follows "COMPU_VTAB" there.
				int measurement_number = GetPatternNumber(a2l_text, @"/begin\s+MEASUREMENT\s");
				int characteristic_number = GetPatternNumber(a2l_text, @"/begin\s+CHARACTERISTIC\s");
				int compu_method_number = GetPatternNumber(a2l_text, @"/begin\s+COMPU_METHOD\s");
				int compu_tab_number = GetPatternNumber(a2l_text, @"/begin\s+COMPU_TAB\s");
				int compu_vtab_number = GetPatternNumber(a2l_text, @"/begin\s+COMPU_VTAB\s");
				int compu_vtab_range_number = GetPatternNumber(a2l_text, @"/begin\s+COMPU_VTAB_RANGE\s");
				int function_number = GetPatternNumber(a2l_text, @"/begin\s+FUNCTION\s");


				// The expected numbers are file-wide totals, so with two modules each module's
				// count is printed against the same total.
				foreach (var module in asap2.Project.Modules)
				{
					Console.WriteLine("MODULE: {0}", module.Name);

					Console.WriteLine("CHARACTERISTIC: {0}/{1}", module.Characteristics.Count, characteristic_number);
					Console.WriteLine("MEASUREMENT: {0}/{1}", module.Measurements.Count, measurement_number);
					Console.WriteLine("COMPU_METHOD: {0}/{1}", module.CompuMethods.Count, compu_method_number);
					Console.WriteLine("COMPU_TAB: {0}/{1}", module.CompuTabs.Count, compu_tab_number);
					Console.WriteLine("COMPU_VTAB: {0}/{1}", module.CompuVTabs.Count, compu_vtab_number);
					Console.WriteLine("COMPU_VTAB_RANGE: {0}/{1}", module.CompuVTabRanges.Count, compu_vtab_range_number);
					Console.WriteLine("Functions: {0}/{1}", module.Functions.Count, function_number);

					// A null from a getter is only printed as a failure and does not change is_ok
					// or the exit code.
					if (module.IFData.ContainsKey("ASAP1B_CCP"))
					{
						if (module.IFData["ASAP1B_CCP"].GetIfDataCCP() == null)
						{
							Console.WriteLine("IF_DATA ASAP1B_CCP fail.");
						}
						else
						{
							Console.WriteLine("IF_DATA ASAP1B_CCP OK.");
						}
					}

					if (module.IFData.ContainsKey("XCP"))
					{
						if (module.IFData["XCP"].GetIfDataXCP() == null)
						{
							Console.WriteLine("IF_DATA XCP fail.");
						}
						else
						{
							Console.WriteLine("IF_DATA XCP OK.");
						}
					}

					if (module.IFData.ContainsKey("ASAP1B_KWP2000"))
					{
						if (module.IFData["ASAP1B_KWP2000"].GetIfDataKWP2000() == null)
						{
							Console.WriteLine("IF_DATA ASAP1B_KWP2000 fail.");
						}
						else
						{
							Console.WriteLine("IF_DATA ASAP1B_KWP2000 OK.");
						}
					}

					if (module.IFData.ContainsKey("ASAP1B_DIAGNOSTIC_SERVICES"))
					{
						if (module.IFData["ASAP1B_DIAGNOSTIC_SERVICES"].GetIfDataUDS() == null)
						{
							Console.WriteLine("IF_DATA ASAP1B_DIAGNOSTIC_SERVICES fail.");
						}
						else
						{
							Console.WriteLine("IF_DATA ASAP1B_DIAGNOSTIC_SERVICES OK.");
						}
					}

					if (module.IFData.ContainsKey("VISION"))
					{
						if (module.IFData["VISION"].GetIfDataVISION() == null)
						{
							Console.WriteLine("IF_DATA VISION fail.");
						}
						else
						{
							Console.WriteLine("IF_DATA VISION OK.");
						}
					}

					if (module.IFData.ContainsKey("ASAP1B_MCMESS"))
					{
						if (module.IFData["ASAP1B_MCMESS"].GetIfDataMCMESS() == null)
						{
							Console.WriteLine("IF_DATA ASAP1B_MCMESS fail.");
						}
						else
						{
							Console.WriteLine("IF_DATA ASAP1B_MCMESS OK.");
						}
					}
				}
			}
			else
			{
				Console.WriteLine("Parse A2l File fail.");
			}
			Console.WriteLine("");

			// Reflects ParseFile alone; count mismatches and IF_DATA failures only appear in the
			// console output.
			return is_ok;
		}

		static int GetPatternNumber(string file_str, string re_str)
		{
			Regex my_regex = new Regex(re_str, RegexOptions.Compiled);

			// Matches are counted anywhere in the text, so the total is a plain textual count, not
			// a parsed one.
			MatchCollection matchs = my_regex.Matches(file_str);

			return matchs.Count;

		}

	}
}
