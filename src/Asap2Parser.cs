/*
 * Turns ASAP2 description text into a tree of Asap2Data nodes using a flat tokenizer. Asap2Parser
 * fills two lookup tables, one for keywords and one for enums, from a built-in list, the caller's
 * ExtraTokens, a default A2ML block and any A2ML blocks in the input. It then swaps quoted strings
 * for placeholder names, strips comments, splits the text on whitespace and classifies each piece
 * with GetToken. Each classified token goes to the current Asap2Data node, and the node that call
 * returns receives the next token. The tables, the string table and the replace cursor are
 * instance state that every ParseString call resets, so one instance cannot serve overlapping
 * parses. Asap2Value converts token text to numbers and to unquoted strings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using DalnoBex.StdLib.A2lParser;

namespace DalnoBex.StdLib
{
	/// <summary>
	/// Holds the tables and the temporary cursor state for one parse at a time. The instance can be
	/// reused for later files, because ParseString clears and refills everything except
	/// ExtraTokens.
	/// </summary>
	[Serializable]
	public class Asap2Parser
	{
		/// <summary>
		/// Only allocates the tables. They stay empty until ParseString fills them.
		/// </summary>
		public Asap2Parser()
		{
			KeywordDictionary = new Dictionary<string, Asap2Token>();
			EnumDictionary = new Dictionary<string, Asap2Token>();
			StringDictionary = new Dictionary<string, string>();
			_ExtraTokens = new List<Asap2Token>();
			A2ML = "";
			ParseProgressCallback = null;

			// ParseString resets both of these again and sets the index to -1.
			ReplaceStrIndex = 0;
			ReplaceStrKey = null;
		}

		/// <summary>
		/// Reads the whole file into memory and hands it to ParseString. Any read error, such as a
		/// missing file, is written to Trace and returns null instead of throwing, so callers must
		/// check for null. Errors raised while parsing still propagate.
		/// </summary>
		public Asap2Data ParseFile(string file_name)
		{
			string str_to_parse;
			try
			{
				StreamReader sr = new StreamReader(file_name);
				str_to_parse = sr.ReadToEnd();
				sr.Close();
			}
			catch (System.Exception e)
			{
				System.Diagnostics.Trace.WriteLine(e.ToString());
				return null;
			}
			return ParseString(str_to_parse);
		}

		/// <summary>
		/// Match evaluator for StringRe.Replace. Each quoted string becomes a placeholder
		/// identifier padded with spaces, and its quoted text is stored in StringDictionary under
		/// that name. A match that starts exactly where the previous one ended is merged into the
		/// previous entry instead, which rejoins strings written with doubled quotes. Example: for
		/// "a""b", StringRe finds "a" at index 0 and "b" at index 3. The second match starts at
		/// ReplaceStrIndex 3, so the table holds "a""b" under one key and the text becomes one
		/// placeholder plus a space.
		/// </summary>
		private string StringReMatchEval(Match m)
		{
			string sub;
			if (ReplaceStrIndex != m.Index)
			{
				// The padding spaces keep the placeholder a separate piece when the text is split
				// on whitespace. The trimmed key is fully matched by IdentRe, which lets GetToken
				// find it again.
				sub = string.Format(" __string_token_{0}{1} ", m.GetHashCode(), m.Index);
				ReplaceStrKey = sub.Trim();
				StringDictionary.Add(ReplaceStrKey, m.Value);
			}
			else
			{
				// A continuation piece emits no new placeholder. Its text is appended to the entry
				// named by ReplaceStrKey, which the preceding call set.
				sub = " ";
				StringDictionary[ReplaceStrKey] = StringDictionary[ReplaceStrKey] + m.Value;
			}
			// Records where this match ends, so the next call can tell whether it is adjacent.
			ReplaceStrIndex = m.Index + m.Length;
			return sub;

		}


		/// <summary>
		/// Runs the whole pipeline and returns the root node. The order of steps matters. The
		/// tables are built before any token is looked up. A2ML blocks are cut out before strings
		/// are replaced, so their quoted keyword names are not turned into placeholders. Strings
		/// are replaced before comments are stripped, so comment markers inside quotes survive.
		/// ReplaceStrIndex starts at -1 so that a string at index 0 is never taken as a
		/// continuation.
		/// </summary>
		public Asap2Data ParseString(string str)
		{
			Asap2Data rootData = new Asap2Data("",0, null, true);
			Asap2Data curData = rootData;

			//clear dictionary
			KeywordDictionary.Clear();
			EnumDictionary.Clear();
			// All three tables are emptied so that names from a previous parse do not carry into
			// this one.
			StringDictionary.Clear();

			//reset temp vars
			ReplaceStrIndex = -1;
			ReplaceStrKey = null;
			// Collects the raw text of every A2ML block read during this parse, starting with the
			// default block.
			A2ML = "";

			// Standard tokens are added before ExtraTokens and A2ML names. AddToken keeps the
			// first entry for a name, so a later token with the same name cannot replace a
			// standard one.
			AddStdTokens();

			//add extra tokens
			foreach (Asap2Token extra_token in _ExtraTokens)
			{
				// Extra tokens are copied into the fresh tables on every parse, because the tables
				// were cleared above.
				AddToken(extra_token.Name, extra_token.Type, extra_token.Value);
			}

			//parse the default A2ML block
			ParseA2MlBlock(A2lParser.Asap2Resource.DefaultA2ML);

			//parse and remove A2ML blocks
			foreach (Match m in A2MlBlockRe.Matches(str))
				ParseA2MlBlock(m.Groups[1].Value);
			// Each block was already parsed above. Replacing it with a space drops its contents
			// from the token stream while keeping the surrounding words apart.
			str = A2MlBlockRe.Replace(str, " ");

			//get all strings
			str = StringRe.Replace(str, StringReMatchEval);

			//remove all comments
			str = CommentRe.Replace(str, " ");
			// Line comments run only to the end of their line, because LineCommentRe uses
			// Multiline mode.
			str = LineCommentRe.Replace(str, " ");

			//split by white space
			string[] tokens = WhiteSpaceRe.Split(str);

			if (tokens != null)
			{
				// The split can yield empty pieces, for example when the text starts with
				// whitespace. GetToken returns null for these unless an empty name was registered,
				// and that null is still passed to ParseToken.
				int total = tokens.Length;
				Asap2Token t = null;
				for (int i = 0; i < total; i++)
				{
					t = GetToken(tokens[i]);
					// ParseToken returns the node that should receive the next token. curData
					// therefore moves through the tree as tokens arrive, while rootData keeps the
					// top.
					curData = curData.ParseToken(t);
					// Called after each token with a zero-based index. For 500 pieces the calls
					// run from (0, 500) to (499, 500), so finished never reaches total.
					if (ParseProgressCallback != null)
						ParseProgressCallback(i, total);
				}
			}

			return rootData;
		}

		/// <summary>
		/// Match evaluator for enum definitions inside A2ML. Every quoted name in the body is
		/// registered as an ENUM token with value 0, whatever number follows it. The whole
		/// definition is then replaced by a space, so ParseA2MlBlock does not also register these
		/// names as keywords. Example: enum { "ON" = 1, "OFF" = 0 } adds ON and OFF, both with
		/// value 0.
		/// </summary>
		private string A2MlEnumDefReMatchEval(Match m)
		{
			MatchCollection mc = StringRe.Matches(m.Value);
			foreach (Match item in mc)
			{
				// Substring drops the first and last characters, which are the quotes. For the
				// empty string "" this gives an empty name.
				AddToken(item.Value.Trim().Substring(1, item.Value.Length - 2), TokenType.ENUM, 0);
			}
			return " ";
		}

		/// <summary>
		/// Registers the names declared in an A2ML block. Enum members become ENUM tokens, and
		/// every other quoted name becomes a KEYWORD token with value -1. AddToken ignores names
		/// already present, so a name listed in AddStdTokens keeps its standard entry.
		/// </summary>
		private void ParseA2MlBlock(string a2ml_str)
		{
			// The raw block, comments included, is appended before any stripping, so A2ML holds
			// the text as written.
			A2ML += a2ml_str;
			// Comments are removed first so that quoted text inside them is not registered.
			a2ml_str = CommentRe.Replace(a2ml_str, " ");
			a2ml_str = LineCommentRe.Replace(a2ml_str, " ");

			// replace enum def
			a2ml_str = A2MlEnumDefRe.Replace(a2ml_str, A2MlEnumDefReMatchEval);

			MatchCollection mc = StringRe.Matches(a2ml_str);
			foreach (Match m in mc)
			{
				AddToken(m.Value.Trim().Substring(1, m.Value.Length - 2), TokenType.KEYWORD, -1);
			}
		}


		//Keywords
		private void AddStdTokens()
		{
			// Each number is stored unchanged in Asap2Token.Value. Enum numbers are counted within
			// each commented group, so names from different groups can share a number; UBYTE and
			// BYTE both use 0.
			AddToken("/begin",            TokenType.BEGIN, 0);
			AddToken("/end",              TokenType.END, 0);
			AddToken("/include",          TokenType.KEYWORD, 1);
			AddToken("ASAP2_VERSION",     TokenType.KEYWORD, 2);
			AddToken("A2ML_VERSION",      TokenType.KEYWORD, 2);
			AddToken("PROJECT",           TokenType.KEYWORD, 2);
			AddToken("HEADER",            TokenType.KEYWORD, 1);
			AddToken("PROJECT_NO",        TokenType.KEYWORD, 1);
			AddToken("VERSION",           TokenType.KEYWORD, 1);
			AddToken("MODULE",            TokenType.KEYWORD, 2);	
			// -1 is also the value given to every keyword found in an A2ML block.
			AddToken("A2ML",              TokenType.KEYWORD, -1);
			AddToken("AXIS_PTS",          TokenType.KEYWORD, 10);	
			AddToken("ANNOTATION",        TokenType.KEYWORD, 0);
			AddToken("ANNOTATION_LABEL",  TokenType.KEYWORD, 1);
			AddToken("ANNOTATION_ORIGIN", TokenType.KEYWORD, 1);
			AddToken("ANNOTATION_TEXT",   TokenType.KEYWORD, -1);
			AddToken("BYTE_ORDER",        TokenType.KEYWORD, 1);
			AddToken("CALIBRATION_ACCESS", TokenType.KEYWORD, 1);
			AddToken("DEPOSIT",           TokenType.KEYWORD, 1);
			AddToken("DISPLAY_IDENTIFIER", TokenType.KEYWORD, 1);
			AddToken("ECU_ADDRESS_EXTENSION", TokenType.KEYWORD, 1);
			AddToken("EXTENDED_LIMITS",   TokenType.KEYWORD, 2);
			AddToken("FORMAT",            TokenType.KEYWORD, 1);
			AddToken("FUNCTION_LIST",     TokenType.KEYWORD, -1);
			AddToken("GUARD_RAILS",       TokenType.KEYWORD, 0);
			AddToken("IF_DATA",           TokenType.KEYWORD, -1);
			AddToken("MONOTONY",          TokenType.KEYWORD, 1);
			AddToken("PHYS_UNIT",         TokenType.KEYWORD, 1);
			AddToken("READ_ONLY",         TokenType.KEYWORD, 0);
			AddToken("REF_MEMORY_SEGMENT", TokenType.KEYWORD, 1);
			AddToken("STEP_SIZE",         TokenType.KEYWORD, 1);
			AddToken("SYMBOL_LINK",       TokenType.KEYWORD, 2);
			//CHARACTERISTIC
			AddToken("CHARACTERISTIC",    TokenType.KEYWORD, 9);
			AddToken("AXIS_DESCR",        TokenType.KEYWORD, 6);
			AddToken("AXIS_PTS_REF",      TokenType.KEYWORD, 1);
			AddToken("CURVE_AXIS_REF",    TokenType.KEYWORD, 1);
			AddToken("FIX_AXIS_PAR",      TokenType.KEYWORD, 3);
			AddToken("FIX_AXIS_PAR_DIST", TokenType.KEYWORD, 3);
			AddToken("FIX_AXIS_PAR_LIST", TokenType.KEYWORD, -1);
			AddToken("MAX_GRAD",          TokenType.KEYWORD, 1);
			AddToken("BIT_MASK",          TokenType.KEYWORD, 1);
			AddToken("COMPARISON_QUANTITY", TokenType.KEYWORD, 1);
			AddToken("DEPENDENT_CHARACTERISTIC", TokenType.KEYWORD, -1);
			AddToken("DISCRETE",          TokenType.KEYWORD, 0);
			AddToken("MAP_LIST",          TokenType.KEYWORD, -1);
			AddToken("MATRIX_DIM",        TokenType.KEYWORD, 3);
			AddToken("MAX_REFRESH",       TokenType.KEYWORD, 2);
			AddToken("NUMBER",            TokenType.KEYWORD, 1);
			AddToken("VIRTUAL_CHARACTERISTIC", TokenType.KEYWORD, -1);

			//COMPU_METHOD
			AddToken("COMPU_METHOD",      TokenType.KEYWORD, 5);
			AddToken("COEFFS",            TokenType.KEYWORD, 6);
			AddToken("COEFFS_LINEAR",     TokenType.KEYWORD, 2);
			AddToken("COMPU_TAB_REF",     TokenType.KEYWORD, 1);
			AddToken("FORMULA",           TokenType.KEYWORD, 1);
			AddToken("FORMULA_INV",       TokenType.KEYWORD, 1);
			AddToken("REF_UNIT",          TokenType.KEYWORD, 1);
			AddToken("STATUS_STRING_REF", TokenType.KEYWORD, 1);
            //COMPU_TAB
			AddToken("COMPU_TAB",         TokenType.KEYWORD, -1);
			AddToken("DEFAULT_VALUE",     TokenType.KEYWORD, 1);
			AddToken("DEFAULT_VALUE_NUMERIC", TokenType.KEYWORD, 1);
			AddToken("COMPU_VTAB",        TokenType.KEYWORD, -1);
			AddToken("COMPU_VTAB_RANGE",  TokenType.KEYWORD, -1);
		    //FRAME
			AddToken("FRAME",             TokenType.KEYWORD, 4);
			AddToken("FRAME_MEASUREMENT", TokenType.KEYWORD, -1);
            //FUNCTION	
			AddToken("FUNCTION",          TokenType.KEYWORD, 2);
			AddToken("DEF_CHARACTERISTIC", TokenType.KEYWORD, -1);
			AddToken("FUNCTION_VERSION",   TokenType.KEYWORD, 1);
			AddToken("IN_MEASUREMENT",     TokenType.KEYWORD, -1);
			AddToken("LOC_MEASUREMENT",    TokenType.KEYWORD, -1);
			AddToken("OUT_MEASUREMENT",    TokenType.KEYWORD, -1);
			AddToken("REF_CHARACTERISTIC", TokenType.KEYWORD, -1);
			AddToken("SUB_FUNCTION",       TokenType.KEYWORD, -1);
		    //GROUP
			AddToken("GROUP",             TokenType.KEYWORD, 2);
			AddToken("REF_MEASUREMENT",   TokenType.KEYWORD, -1);
			AddToken("ROOT",              TokenType.KEYWORD, 0);
			AddToken("SUB_GROUP",         TokenType.KEYWORD, -1);
		    //MEASUREMENT
			AddToken("MEASUREMENT",       TokenType.KEYWORD, 8);
			AddToken("ARRAY_SIZE",        TokenType.KEYWORD, 1);
			AddToken("BIT_OPERATION",     TokenType.KEYWORD, 0);
			AddToken("LEFT_SHIFT",        TokenType.KEYWORD, 1);
			AddToken("RIGHT_SHIFT",       TokenType.KEYWORD, 1);
			AddToken("SIGN_EXTEND",       TokenType.KEYWORD, 0);
			AddToken("ECU_ADDRESS",       TokenType.KEYWORD, 1);
			AddToken("ERROR_MASK",        TokenType.KEYWORD, 1);
			AddToken("LAYOUT",            TokenType.KEYWORD, 1);
			AddToken("READ_WRITE",        TokenType.KEYWORD, 0);
			AddToken("VIRTUAL",           TokenType.KEYWORD, -1);
			

			//MOD_COMMON
			AddToken("MOD_COMMON",            TokenType.KEYWORD, 1);
			AddToken("ALIGNMENT_BYTE",        TokenType.KEYWORD, 1);
			AddToken("ALIGNMENT_FLOAT32_IEEE",TokenType.KEYWORD, 1);
			AddToken("ALIGNMENT_FLOAT64_IEEE",TokenType.KEYWORD, 1);
			AddToken("ALIGNMENT_INT64",       TokenType.KEYWORD, 1);
			AddToken("ALIGNMENT_LONG",        TokenType.KEYWORD, 1);
			AddToken("ALIGNMENT_WORD",        TokenType.KEYWORD, 1);
			AddToken("DATA_SIZE",             TokenType.KEYWORD, 1);
			AddToken("MOD_PAR",               TokenType.KEYWORD, 1);
			AddToken("ADDR_EPK",              TokenType.KEYWORD, 1);
			AddToken("CALIBRATION_METHOD",    TokenType.KEYWORD, 2);
			AddToken("CALIBRATION_HANDLE",    TokenType.KEYWORD, -1);
			AddToken("CALIBRATION_HANDLE_TEXT",TokenType.KEYWORD, 1);
			AddToken("CPU_TYPE",              TokenType.KEYWORD, 1);
			AddToken("CUSTOMER",              TokenType.KEYWORD, 1);
			AddToken("CUSTOMER_NO",           TokenType.KEYWORD, 1);
			AddToken("ECU",                   TokenType.KEYWORD, 1);
			AddToken("ECU_CALIBRATION_OFFSET",TokenType.KEYWORD, 1);
			AddToken("EPK",                   TokenType.KEYWORD, 1);
			AddToken("MEMORY_LAYOUT",         TokenType.KEYWORD, 8);
			AddToken("MEMORY_SEGMENT",        TokenType.KEYWORD, 12);
			AddToken("NO_OF_INTERFACES",      TokenType.KEYWORD, 1);
			AddToken("PHONE_NO",              TokenType.KEYWORD, 1);
			AddToken("SUPPLIER",              TokenType.KEYWORD, 1);
			AddToken("SYSTEM_CONSTANT",       TokenType.KEYWORD, 2);
			AddToken("USER",                  TokenType.KEYWORD, 1);
			//RECORD_LAYOUT
			AddToken("RECORD_LAYOUT",   TokenType.KEYWORD, 1);
			AddToken("AXIS_PTS_X",      TokenType.KEYWORD, 4);
			AddToken("AXIS_PTS_Y",      TokenType.KEYWORD, 4);
			AddToken("AXIS_PTS_Z",      TokenType.KEYWORD, 4);
			AddToken("AXIS_PTS_4",      TokenType.KEYWORD, 4);
			AddToken("AXIS_PTS_5",      TokenType.KEYWORD, 4);
			AddToken("AXIS_RESCALE_X",  TokenType.KEYWORD, 5);
			AddToken("DIST_OP_X",       TokenType.KEYWORD, 2);
			AddToken("DIST_OP_Y",       TokenType.KEYWORD, 2);
			AddToken("DIST_OP_Z",       TokenType.KEYWORD, 2);
			AddToken("DIST_OP_4",       TokenType.KEYWORD, 2);
			AddToken("DIST_OP_5",       TokenType.KEYWORD, 2);
			AddToken("FIX_NO_AXIS_PTS_X",TokenType.KEYWORD, 1);
			AddToken("FIX_NO_AXIS_PTS_Y",TokenType.KEYWORD, 1);
			AddToken("FIX_NO_AXIS_PTS_Z",TokenType.KEYWORD, 1);
			AddToken("FIX_NO_AXIS_PTS_4",TokenType.KEYWORD, 1);
			AddToken("FIX_NO_AXIS_PTS_5",TokenType.KEYWORD, 1);
			AddToken("FNC_VALUES",      TokenType.KEYWORD, 4);
			AddToken("IDENTIFICATION",  TokenType.KEYWORD, 2);
			AddToken("NO_AXIS_PTS_X",   TokenType.KEYWORD, 2);
			AddToken("NO_AXIS_PTS_Y",   TokenType.KEYWORD, 2);
			AddToken("NO_AXIS_PTS_Z",   TokenType.KEYWORD, 2);
			AddToken("NO_AXIS_PTS_4",   TokenType.KEYWORD, 2);
			AddToken("NO_AXIS_PTS_5",   TokenType.KEYWORD, 2);
			AddToken("NO_RESCALE_X",    TokenType.KEYWORD, 2);
			AddToken("OFFSET_X",        TokenType.KEYWORD, 2);
			AddToken("OFFSET_Y",        TokenType.KEYWORD, 2);
			AddToken("OFFSET_Z",        TokenType.KEYWORD, 2);
			AddToken("OFFSET_4",        TokenType.KEYWORD, 2);
			AddToken("OFFSET_5",        TokenType.KEYWORD, 2);
			// RESERVED is added here as a KEYWORD and again below as an ENUM. It therefore sits in
			// both tables, and GetToken merges the two flags.
			AddToken("RESERVED",        TokenType.KEYWORD, 2);
			AddToken("RIP_ADDR_W",      TokenType.KEYWORD, 2);
			AddToken("RIP_ADDR_X",      TokenType.KEYWORD, 2);
			AddToken("RIP_ADDR_Y",      TokenType.KEYWORD, 2);
			AddToken("RIP_ADDR_Z",      TokenType.KEYWORD, 2);
			AddToken("RIP_ADDR_4",      TokenType.KEYWORD, 2);
			AddToken("RIP_ADDR_5",      TokenType.KEYWORD, 2);
			AddToken("SHIFT_OP_X",      TokenType.KEYWORD, 2);
			AddToken("SHIFT_OP_Y",      TokenType.KEYWORD, 2);
			AddToken("SHIFT_OP_Z",      TokenType.KEYWORD, 2);
			AddToken("SHIFT_OP_4",      TokenType.KEYWORD, 2);
			AddToken("SHIFT_OP_5",      TokenType.KEYWORD, 2);
			AddToken("SRC_ADDR_X",      TokenType.KEYWORD, 2);
			AddToken("SRC_ADDR_Y",      TokenType.KEYWORD, 2);
			AddToken("SRC_ADDR_Z",      TokenType.KEYWORD, 2);
			AddToken("SRC_ADDR_4",      TokenType.KEYWORD, 2);
			AddToken("SRC_ADDR_5",      TokenType.KEYWORD, 2);
			AddToken("STATIC_RECORD_LAYOUT", TokenType.KEYWORD, 0);
			//UNIT
			AddToken("UNIT",            TokenType.KEYWORD, 4);
			AddToken("SI_EXPONENTS",    TokenType.KEYWORD, 7);
			AddToken("UNIT_CONVERSION", TokenType.KEYWORD, 2);
			AddToken("USER_RIGHTS",     TokenType.KEYWORD, 1);
			AddToken("REF_GROUP",       TokenType.KEYWORD, -1);
			//VARIANT_CODING
			AddToken("VARIANT_CODING",  TokenType.KEYWORD, 0);
			AddToken("VAR_CHARACTERISTIC", TokenType.KEYWORD, -1);
			AddToken("VAR_ADDRESS",      TokenType.KEYWORD, -1);
			AddToken("VAR_CRITERION",    TokenType.KEYWORD, -1);
			AddToken("VAR_MEASUREMENT",  TokenType.KEYWORD, 1);
			AddToken("VAR_SELECTION_CHARACTERISTIC", TokenType.KEYWORD, 1);
			AddToken("VAR_FORBIDDEN_COMB", TokenType.KEYWORD, -1);
			AddToken("VAR_NAMING",       TokenType.KEYWORD, 1);
			AddToken("VAR_SEPERATOR",    TokenType.KEYWORD, 1);
			// Both spellings are registered, so either one is accepted as a keyword.
			AddToken("VAR_SEPARATOR",    TokenType.KEYWORD, 1);

			//MEMORY_REGION
			AddToken("MEMORY_REGION",          TokenType.KEYWORD, -1);
			AddToken("FLASH_COPY",             TokenType.KEYWORD, -1);
			AddToken("UPLOAD",                 TokenType.KEYWORD, -1);

			//TP_BLOB_SEGMENT
			AddToken("XCPplus",                TokenType.KEYWORD, -1);
			AddToken("EVENT_CAN_ID_LIST",      TokenType.KEYWORD, -1);
			AddToken("MAX_BUS_LOAD",           TokenType.KEYWORD, -1);
			AddToken("TRANSPORT_LAYER_INSTANCE", TokenType.KEYWORD, -1);

			//DATATYPE
			AddToken("UBYTE",         TokenType.ENUM, 0);
			AddToken("SBYTE",         TokenType.ENUM, 1);
			AddToken("UWORD",         TokenType.ENUM, 2);
			AddToken("SWORD",         TokenType.ENUM, 3);
			AddToken("ULONG",         TokenType.ENUM, 4);
			AddToken("SLONG",         TokenType.ENUM, 5);
			AddToken("A_UINT64",      TokenType.ENUM, 6);
			AddToken("A_INT64",       TokenType.ENUM, 7);
			AddToken("FLOAT32_IEEE",  TokenType.ENUM, 8);
			AddToken("FLOAT64_IEEE",  TokenType.ENUM, 9);
			AddToken("BYTE",          TokenType.ENUM, 0);
			AddToken("WORD",          TokenType.ENUM, 1);
			AddToken("LONG",          TokenType.ENUM, 2);

			//INDEXORDER
			AddToken("PBYTE",         TokenType.ENUM, 0);
			AddToken("PWORD",         TokenType.ENUM, 1);
			AddToken("PLONG",         TokenType.ENUM, 2);
			AddToken("DIRECT",        TokenType.ENUM, 3);

			//BYTE_ORDER_TYPE
			AddToken("LITTLE_ENDIAN", TokenType.ENUM, 0);
			AddToken("BIG_ENDIAN",    TokenType.ENUM, 1);
			AddToken("MSB_LAST",      TokenType.ENUM, 2);
			AddToken("MSB_FIRST",     TokenType.ENUM, 3);

			//STEPSIZE_TYPE
			AddToken("INDEX_INCR",    TokenType.ENUM, 0);
			AddToken("INDEX_DECR",    TokenType.ENUM, 1);

			//AXIS_TYPE
			AddToken("CURVE_AXIS",    TokenType.ENUM, 0);
			AddToken("COM_AXIS",      TokenType.ENUM, 1);
			AddToken("FIX_AXIS",      TokenType.ENUM, 2);
			AddToken("RES_AXIS",      TokenType.ENUM, 3);
			AddToken("STD_AXIS",      TokenType.ENUM, 4);
		    //CALIBRATION get in_mcd
			AddToken("CALIBRATION",   TokenType.ENUM, 0);
			AddToken("NO_CALIBRATION", TokenType.ENUM, 1);
			AddToken("NOT_IN_MCD_SYSTEM", TokenType.ENUM, 2);
			AddToken("OFFLINE_CALIBRATION", TokenType.ENUM, 3);

		    //CHAR_FORMAT
			AddToken("ASCII",        TokenType.ENUM, 0);

		    //CHAR_TYPE
			AddToken("CURVE",        TokenType.ENUM, 1);
			AddToken("MAP",          TokenType.ENUM, 2);
			AddToken("CUBOID",       TokenType.ENUM, 3);
			AddToken("CUBE_4",       TokenType.ENUM, 4);
			AddToken("CUBE_5",       TokenType.ENUM, 5);
			AddToken("VAL_BLK",      TokenType.ENUM, 6);
			AddToken("VALUE",        TokenType.ENUM, 7);

			//COMPUTATIONMETHOD_TYPE
			AddToken("IDENTICAL",     TokenType.ENUM, 0);
			AddToken("FORM",          TokenType.ENUM, 1);
			AddToken("LINEAR",        TokenType.ENUM, 2);
			AddToken("RAT_FUNC",      TokenType.ENUM, 3);
			AddToken("TAB_INTP",      TokenType.ENUM, 4);
			AddToken("TAB_NOINTP",    TokenType.ENUM, 5);
			AddToken("TAB_VERB",      TokenType.ENUM, 6);
			
			//DEPOSITMODE_TYPE
			AddToken("ABSOLUTE",      TokenType.ENUM, 0);
			AddToken("DIFFERENCE",    TokenType.ENUM, 1);
			
			//GROUP_TYPE
			AddToken("ALTERNATE_CURVES", TokenType.ENUM, 0);
			AddToken("ALTERNATE_WITH_X", TokenType.ENUM, 1);
			AddToken("ALTERNATE_WITH_Y", TokenType.ENUM, 2);

			//MAP_LIST
			AddToken("COLUMN_DIR",    TokenType.ENUM, 3);
			AddToken("ROW_DIR",       TokenType.ENUM, 4);
			
			//MEMORY_SEGMENT_TYPE
			AddToken("CALIBRATION_VARIABLES", TokenType.ENUM, 0);
			AddToken("CODE",          TokenType.ENUM, 1);
			AddToken("DATA",          TokenType.ENUM, 2);
			AddToken("EXCLUDE_FROM_FLASH", TokenType.ENUM, 3);
			AddToken("OFFLINE_DATA",  TokenType.ENUM, 4);
			AddToken("RESERVED",      TokenType.ENUM, 5);
			AddToken("SERAM",         TokenType.ENUM, 6);
			AddToken("VARIABLES",     TokenType.ENUM, 7);

		    //PROGRAM_TYPE
			AddToken("EEPROM",        TokenType.ENUM, 0);
			AddToken("EPROM",         TokenType.ENUM, 1);
			AddToken("FLASH",         TokenType.ENUM, 2);
			AddToken("RAM",           TokenType.ENUM, 3);
			AddToken("ROM",           TokenType.ENUM, 4);
			AddToken("REGISTER",      TokenType.ENUM, 5);

			//WRITE_ACCESS
			AddToken("INTERN",        TokenType.ENUM, 0);
			AddToken("EXTERN",        TokenType.ENUM, 1);
			
			//MONOTONY_TYPE
			AddToken("MON_DECREASE",  TokenType.ENUM, 0);
			AddToken("MON_INCREASE",  TokenType.ENUM, 1);
			AddToken("STRICT_DECREASE", TokenType.ENUM, 2);
			AddToken("STRICT_INCREASE", TokenType.ENUM, 3);
			AddToken("MONOTONOUS",    TokenType.ENUM, 4);
			AddToken("STRICT_MON",    TokenType.ENUM, 5);
			AddToken("NOT_MON",       TokenType.ENUM, 6);

		    //SI_EXPONENTS
			AddToken("DERIVED",       TokenType.ENUM, 0);
			AddToken("EXTENDED_SI",   TokenType.ENUM, 1);
			AddToken("NUMERIC",       TokenType.ENUM, 0);
			AddToken("ALPHA",         TokenType.ENUM, 1);
			
		    //UNSIGNED_TYPE
			AddToken("NOFLASHBACK",   TokenType.ENUM, 0);
			AddToken("AUTOFLASHBACK", TokenType.ENUM, 64);
			AddToken("TOOLFLASHBACK", TokenType.ENUM, 128);		
		}




		/// <summary>
		/// Classifies one whitespace-separated piece. Table entries come first, and a name found in
		/// both tables returns the keyword token with ENUM added to its flags. Anything else is
		/// guessed from its shape, in the order identifier, quoted string, integer, hex, float. The
		/// order matters: "12" fits both IntRe and FloatRe and is taken as INT. A placeholder from
		/// StringReMatchEval matches IdentRe and is turned back into a STRING token carrying the
		/// original quoted text. Empty input with no table entry gives null.
		/// </summary>
		private Asap2Token GetToken(string name)
		{
			Asap2Token token = null;
			Asap2Token enumToken = null;
			if (KeywordDictionary.ContainsKey(name))
			{
				token = KeywordDictionary[name];
			}
			if (EnumDictionary.ContainsKey(name))
			{
				enumToken = EnumDictionary[name];
			}

			if (token == null)
			{
				token = enumToken;
			}
			else
			{
				// This changes the token object stored in KeywordDictionary. The flag therefore
				// stays for the rest of the parse, and every occurrence of the name gets the same
				// shared instance.
				if (enumToken != null)
					token.Type = token.Type | TokenType.ENUM;
			}

			//give a guess
			if ((token == null) && (!string.IsNullOrEmpty(name)))
			{
				// Comparing lengths checks that the first match covers the whole piece. A partial
				// match is rejected, and the piece falls through to the next test.
				if (IdentRe.Match(name).Length == name.Length)
				{
					//is a string buffered 
					if (StringDictionary.ContainsKey(name))
					{
						//a valid string
						token = new Asap2Token(StringDictionary[name], TokenType.STRING, 0);
					}
					else
					{
						//is an ident
						token = new Asap2Token(name, TokenType.IDENT, 0);
					}
				}
				else if (StringRe.Match(name).Length == name.Length)
				{
					token = new Asap2Token(name, TokenType.STRING, 0);
				}
				else if (IntRe.Match(name).Length == name.Length)
				{
					// For "1.5", IntRe's first match is "1", which is shorter than the piece, so
					// it falls through to HexRe and then to FloatRe, which matches all of it. For
					// "0x1F", IntRe's first match is just "0", so HexRe takes it.
					token = new Asap2Token(name, TokenType.INT, 0);
				}
				else if (HexRe.Match(name).Length == name.Length)
				{
					token = new Asap2Token(name, TokenType.HEX, 0);
				}
				else if (FloatRe.Match(name).Length == name.Length)
				{
					token = new Asap2Token(name, TokenType.FLOAT, 0);
				}
				else
				{
					// Pieces that fit no pattern are logged and kept as IDENT, so the parse
					// continues.
					System.Diagnostics.Trace.WriteLine("Invalid token: " + name);
					token = new Asap2Token(name, TokenType.IDENT, 0);
				}

			}
			return token;
		}


		/// <summary>
		/// Adds a token to KeywordDictionary when its type has the BEGIN, END or KEYWORD flag, and
		/// to EnumDictionary when it has ENUM. A single call with combined flags puts the same
		/// object in both tables. An existing name is left as it is, so the first registration wins
		/// and duplicates raise no error.
		/// </summary>
		private void AddToken(string name, TokenType type, int val)
		{
			Asap2Token t = new Asap2Token(name, type, val);
			if ((type & TokenType.BEGIN) != 0 || (type & TokenType.END) != 0 || (type & TokenType.KEYWORD) != 0)
			{
				if (!KeywordDictionary.ContainsKey(name)) KeywordDictionary.Add(name, t);
			}
			if ((type & TokenType.ENUM) != 0) if (!EnumDictionary.ContainsKey(name)) EnumDictionary.Add(name, t);
		}


		/// <summary>
		/// Tokens listed here are added to the tables at the start of every ParseString call, after
		/// the standard ones. Only their name, type and value are read.
		/// </summary>
		public List<Asap2Token> ExtraTokens{ get { return _ExtraTokens; } }

		/// <summary>
		/// Receives the zero-based index of the token just handled and the total number of pieces.
		/// </summary>
		public delegate void ParseProgressDelegate(int finished, int total);

		/// <summary>
		/// Maps text to tokens whose type has BEGIN, END or KEYWORD. Its entries are shared objects
		/// whose Type GetToken may widen.
		/// </summary>
		private Dictionary<string, Asap2Token> KeywordDictionary;
		private Dictionary<string, Asap2Token> EnumDictionary;
		private List<Asap2Token> _ExtraTokens;
		/// <summary>
		/// Maps placeholder names to the quoted text they replaced, quotes included. Adjacent
		/// strings are stored joined.
		/// </summary>
		private Dictionary<string, string> StringDictionary;

		/// <summary>
		/// The raw text of the default A2ML block and of each A2ML block in the last parsed input,
		/// concatenated with no separator.
		/// </summary>
		public string A2ML;

		/// <summary>
		/// Optional. When it is null, no progress is reported.
		/// </summary>
		public ParseProgressDelegate ParseProgressCallback;

		/// <summary>
		/// RE matche
		/// </summary>
		private static Regex CommentRe = new Regex(@"/\*.*?\*/", RegexOptions.Compiled | RegexOptions.Singleline);
		/// <summary>
		/// Without Singleline, '.' stops at a newline, so a match ends at the end of its line and
		/// the line break itself stays.
		/// </summary>
		private static Regex LineCommentRe = new Regex(@"//.*$", RegexOptions.Multiline | RegexOptions.Compiled);
		/// <summary>
		/// Group 1 is the block body between the keywords. The lazy .*? pairs each /begin A2ML with
		/// the nearest following /end A2ML.
		/// </summary>
		private static Regex A2MlBlockRe = new Regex(@"/begin\s+A2ML(.*?)/end\s+A2ML", RegexOptions.Compiled | RegexOptions.Singleline);
		/// <summary>
		/// Besides letters, digits and underscores, an identifier may contain brackets,
		/// parentheses, dots and the listed symbols, so a name like a.b[0] forms one IDENT.
		/// </summary>
		private static Regex IdentRe = new Regex(@"[a-zA-Z_][a-zA-Z_0-9\[\]\(\)\.\^\+\-\|\':#%/]*", RegexOptions.Compiled);
		/// <summary>
		/// The alternatives are tried in order. First comes the empty string. Next is the shortest
		/// quoted run on one line whose closing quote has no backslash before it, so "a\"b" stays
		/// whole. Last is a run of non-quote characters, which can span lines because [^""] also
		/// matches newlines.
		/// </summary>
		private static Regex StringRe = new Regex(@"("""")|("".*?[^\\]"")|(""[^""]+"")", RegexOptions.Compiled);
		private static Regex IntRe = new Regex(@"[+-]?\d+", RegexOptions.Compiled);
		/// <summary>
		/// Every part is optional, so on its own this pattern can match an empty string. Only the
		/// length check in GetToken stops it from accepting any text. It allows a leading minus but
		/// not a plus.
		/// </summary>
		private static Regex FloatRe = new Regex(@"-?\d*\.?\d*([Ee][+-]?\d+)?", RegexOptions.Compiled);
		private static Regex HexRe = new Regex(@"0x[0-9a-fA-F]+", RegexOptions.Compiled);
		private static Regex WhiteSpaceRe = new Regex(@"[\s\r\n]+", RegexOptions.Compiled);
		/// <summary>
		/// Matches from enum to the first closing brace, across lines. The name part may hold only
		/// letters, digits, underscores and whitespace.
		/// </summary>
		private static Regex A2MlEnumDefRe = new Regex(@"enum[\sa-zA-Z0-9_\s]*\{.*?\}", RegexOptions.Compiled | RegexOptions.Singleline);

		// replace strings methods
		private int ReplaceStrIndex;
		/// <summary>
		/// Key of the most recent StringDictionary entry, which later adjacent matches extend.
		/// </summary>
		private string ReplaceStrKey;
	}


	/// <summary>
	/// A name, a flag set and an integer, either registered or guessed. The fields are public and
	/// mutable, and GetToken widens Type on shared keyword entries.
	/// </summary>
	[Serializable]
	public class Asap2Token
	{
		public Asap2Token(string name, TokenType type, int val)
		{
			Name = name;
			Type = type;
			Value = val;
		}

		public string Name;
		public TokenType Type;
		public int Value;

	}

	/// <summary>
	/// Asap2 Value class
	/// </summary>
	[Serializable]
	public class Asap2Value
    {
        /// <summary>
        /// Holds the token text as read. The conversions parse it on demand and never throw; on
        /// failure they write a Trace message and return 0.
        /// </summary>
        public Asap2Value(TokenType type, string val)
        {
            Type = type;
            Value = val;
        }

        public TokenType Type { get; }
        public string Value { get; }

        public UInt64 ToUInt64()
        {
            UInt64 val = 0;
            try
            {
                // HEX text is read in base 16. Convert accepts the 0x prefix, so "0x1F" gives 31.
                if (Type == TokenType.HEX)
                   val = Convert.ToUInt64(Value, 16);
                else
                    val = Convert.ToUInt64(Value);
            }
            catch
            {
                Trace.WriteLine("Fail to convert " + Value + " to UInt64");
            }
            return val;
        }

        /// <summary>
        /// In base 16 the text is read as a two's-complement bit pattern, so "0xFFFFFFFFFFFFFFFF"
        /// gives -1 rather than failing. Other types go through Convert without an explicit
        /// culture.
        /// </summary>
        public Int64 ToInt64()
        {
            Int64 val = 0;
            try
            {
                if (Type == TokenType.HEX)
                    val = Convert.ToInt64(Value, 16);
                else
                    val = Convert.ToInt64(Value);
            }
            catch
            {
                Trace.WriteLine("Fail to convert " + Value + " to Int64");
            }
            return val;
        }

        /// <summary>
        /// Parses the text as a double with the invariant culture, so '.' is the decimal point,
        /// then rounds to the nearest float. HEX text is not handled here: "0x10" fails to parse
        /// and yields 0.
        /// </summary>
        public float ToFloat()
        {
            float val = 0;
            try
            {
                val = (float)Convert.ToDouble(Value, CultureInfo.InvariantCulture);
            }
            catch
            {
                Trace.WriteLine("Fail to convert " + Value + " to Float");
            }
            return val;
        }

        /// <summary>
        /// Same parsing as ToFloat, without the narrowing to float. Non-numeric text, such as an
        /// IDENT, gives 0.
        /// </summary>
        public double ToDouble()
        {
            double val = 0;
            try
            {
                val = Convert.ToDouble(Value, CultureInfo.InvariantCulture);
            }
            catch
            {
                Trace.WriteLine("Fail to convert " + Value + " to Double");
            }
            return val;
        }


        /// <summary>
        /// As with ToInt64, base 16 reads a bit pattern, so "0xFFFFFFFF" gives -1. Decimal text
        /// outside the Int32 range, such as "3000000000", overflows and yields 0.
        /// </summary>
        public Int32 ToInt32()
        {
            Int32 val = 0;
            try
            {
                if (Type == TokenType.HEX)
                    val = Convert.ToInt32(Value, 16);
                else
                    val = Convert.ToInt32(Value);
            }
            catch
            {
                Trace.WriteLine("Fail to convert " + Value + " to Int32");
            }
            return val;
        }

        /// <summary>
        /// Negative decimal text such as "-1" cannot be converted and yields 0.
        /// </summary>
        public UInt32 ToUInt32()
        {
            UInt32 val = 0;
            try
            {
                if (Type == TokenType.HEX)
                    val = Convert.ToUInt32(Value, 16);
                else
                    val = Convert.ToUInt32(Value);
            }
            catch
            {
                Trace.WriteLine("Fail to convert " + Value + " to UInt32");

            }
            return val;
        }

        //to string
        public override string ToString()
        {
            // Only STRING values are unquoted and unescaped. Every other type returns its text
            // unchanged.
            string str = null;
            if (Type == TokenType.STRING)
            {
                // This strips the enclosing quotes and then undoes backslash escapes and doubled
                // quotes in one pass, so "\\\\n" becomes a backslash and an n.
                str = Value.Trim().Substring(1, Value.Length - 2);
                // Besides the cases in the comment above, \\, \' and \" lose their backslash, and
                // a doubled quote becomes a single quote. Stored text "a""b" therefore gives a"b.
                str = Regex.Replace(str, @"\\[\\'""nrt]|""""", m => m.Value == "\"\"" ? "\"" :
                    m.Value[1] == 'n' ? "\n" : m.Value[1] == 'r' ? "\r" : m.Value[1] == 't' ? "\t" : m.Value.Substring(1));
            }
            else
            {
                str = Value;
            }
            return str;
        }
    }
}
