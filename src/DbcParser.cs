/*
 * Reads and writes DBC text with regular expressions. ParseString first finds each message block,
 * a BO_ line with its SG_ lines, and builds a DbcMessage and its DbcSignals from it. Then, only if
 * a message was found, it scans the whole text for SIG_VALTYPE_, VAL_, CM_ SG_ and CM_ BO_ entries
 * and applies them to messages and signals matched by ID and name. GetMessageDict indexes the
 * result by ID. WriteFile runs the other way: it fills separate builders for the node header,
 * message bodies, comments, value tables and value types, and writes them in that order.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.IO;
using System.Diagnostics;
using System.Globalization;

namespace DalnoBex.StdLib
{
    [Serializable]
    public class DbcParser
    {
        /// <summary>
        /// Groups: 1 decimal ID, 2 name, 3 length in bytes, 4 transmitter.
        /// </summary>
        const string MsgReExp = @"BO_\s+(\d+)\s+(\w+)\s*:\s*(\d+)\s+(\w+)";
        /// <summary>
        /// Group 2 captures the multiplexer marker, groups 3 to 10 the layout and scaling, 11 the
        /// unit, 12 the first receiver and 13 each extra receiver, one capture per receiver.
        /// </summary>
        const string SigReExp = @"SG_\s+(\w+)(\s+|\s+M|\s+m\s*\d+)\s*:\s*(\d+)\s*\|(\d+)\s*@\s*([0-1])\s*([+-])\s*\(\s*([0-9eE.+-]+)\s*,\s*([0-9eE.+-]+)\s*\)\s*\[\s*([0-9eE.+-]+)\s*\|\s*([0-9eE.+-]+)\s*\]\s*""(.*)""\s*(\w+)(\s*,\s*\w+)*";
        /// <summary>
        /// Group 3 is the file's type code, 0 to 3, which ParseString maps to ValueTypeT by hand
        /// rather than casting.
        /// </summary>
        const string SigTypeExp = @"SIG_VALTYPE_\s+(\d+)\s+(\w+)\s*:\s*([0-3])\s*;";
        /// <summary>
        /// Group 3 holds all code and quoted label pairs at once; a label matches only if it
        /// consists of word characters, so it contains no spaces.
        /// </summary>
        const string ValTabExp = @"VAL_\s+(\d+)\s+(\w+)((\s+[0-9-]+\s+""\w+"")+)\s*;";
        /// <summary>
        /// Singleline lets a comment span lines; the lazy group ends at the first quote that is
        /// followed by optional whitespace and a semicolon.
        /// </summary>
        const string CmSgReExp = @"CM_\s+SG_\s+(\d+)\s+(\w+)\s+""(.*?)""\s*;";
        /// <summary>
        /// Same rule for message comments, with group 1 the ID and group 2 the text.
        /// </summary>
        const string CmBoReExp = @"CM_\s+BO_\s+(\d+)\s+""(.*?)""\s*;";
        private static Regex MsgRe = new Regex(MsgReExp, RegexOptions.Compiled);
        private static Regex SigRe = new Regex(SigReExp, RegexOptions.Compiled);
        private static Regex SigTypeRe = new Regex(SigTypeExp, RegexOptions.Compiled);
        /// <summary>
        /// A block is one BO_ line directly followed by its SG_ lines, so a SigRe search inside a
        /// block's text cannot pick up signals of another message.
        /// </summary>
        private static Regex MsgBlockRe = new Regex(MsgReExp + @"(\s*" + SigReExp + @"\s*)*", RegexOptions.Compiled);
        private static Regex ValTabRe = new Regex(ValTabExp, RegexOptions.Compiled);
        private static Regex CmSgRe = new Regex(CmSgReExp, RegexOptions.Compiled | RegexOptions.Singleline);
        private static Regex CmBoRe = new Regex(CmBoReExp, RegexOptions.Compiled | RegexOptions.Singleline);

        /// <summary>
        /// Reads the whole file into memory and leaves all parsing to ParseString.
        /// </summary>
        public static DbcMessage[] ParseFile(string file_name)
        {
            StreamReader sr = new StreamReader(file_name);
            string str = sr.ReadToEnd();
            sr.Close();
            return ParseString(str);
        }

        /// <summary>
        /// Returns messages in file order. Value types, value tables and comments are attached
        /// after every block has been read, by scanning the whole text, so their position in the
        /// file does not matter; entries naming an unknown ID or signal are ignored.
        /// </summary>
        public static DbcMessage[] ParseString(string str)
        {
            List<DbcMessage> msgs = new List<DbcMessage>();
            
            // Each block match continues after the previous one, so text between blocks, such as
            // other DBC sections, is skipped.
            Match msg_block_match = MsgBlockRe.Match(str);
            while (msg_block_match.Success)
            {
                // The block regex keeps only the last capture of each repeated signal group, so
                // the header and every signal are matched again inside the block's text.
                Match msg_match = MsgRe.Match(msg_block_match.Value);
                if (msg_match.Success)
                {
                    DbcMessage msg = new DbcMessage();
                    // The decimal ID is stored unchanged, so a value with bit 31 set, such as
                    // 2147484672 (0x80000400), is treated as extended by DbcMessage.
                    msg.Id = uint.Parse(msg_match.Groups[1].Value);
                    msg.Name = msg_match.Groups[2].Value;
                    msg.Length = int.Parse(msg_match.Groups[3].Value);
                    msg.Transmitter = msg_match.Groups[4].Value;

                    Match sig_match = SigRe.Match(msg_block_match.Value);
                    while (sig_match.Success)
                    {
                        DbcSignal sig = new DbcSignal();
                        sig.Name = sig_match.Groups[1].Value;
                        string multiplexer_str = sig_match.Groups[2].Value.Trim();
                        // Zero means plain signal and -1 the multiplexer switch; an "mN" signal is
                        // marked IsMultiplexed with N as its index, so "m0" differs from a plain one.
                        if (string.IsNullOrWhiteSpace(multiplexer_str))
                        {
                            sig.Multiplexer = 0;
                        }
                        else if (multiplexer_str.CompareTo("M") == 0)
                        {
                            sig.Multiplexer = -1;
                        }
                        else if (multiplexer_str.StartsWith("m"))
                        {
                            // For "m 3" or "m3", the text after m is trimmed and parsed, giving
                            // Multiplexer 3.
                            sig.Multiplexer = int.Parse(multiplexer_str.Substring(1).Trim());
                            sig.IsMultiplexed = true;
                        }
                        else
                        {
                            sig.Multiplexer = 0;
                        }
                        sig.StartBit = uint.Parse(sig_match.Groups[3].Value);
                        sig.SignalSize = uint.Parse(sig_match.Groups[4].Value);
                        // The digit is cast straight to ByteOrderT: 0 gives BIG_ENDIAN, 1
                        // LITTLE_ENDIAN.
                        sig.ByteOrder = (DbcSignal.ByteOrderT) int.Parse(sig_match.Groups[5].Value);
                        // A plus sign gives UNSIGNED_INT and a minus SIGNED_INT; float types come
                        // only from SIG_VALTYPE_ entries later.
                        if (sig_match.Groups[6].Value.CompareTo("+") == 0)
                        {
                            sig.ValueType = DbcSignal.ValueTypeT.UNSIGNED_INT;
                        }
                        else
                        {
                            sig.ValueType = DbcSignal.ValueTypeT.SIGNED_INT;
                        }
                        // Numbers are read with the invariant culture, as the file writes them.
                        sig.Factor = double.Parse(sig_match.Groups[7].Value, CultureInfo.InvariantCulture);
                        sig.Offset = double.Parse(sig_match.Groups[8].Value, CultureInfo.InvariantCulture);
                        sig.Min = double.Parse(sig_match.Groups[9].Value, CultureInfo.InvariantCulture);
                        sig.Max = double.Parse(sig_match.Groups[10].Value, CultureInfo.InvariantCulture);
                        sig.Unit = sig_match.Groups[11].Value;
                        sig.Receivers.Add(sig_match.Groups[12].Value);
                        // Group 13 repeats, so its captures are joined to collect every extra
                        // receiver.
                        if (sig_match.Groups.Count >= 14)
                        {
                            // Example: for "A, B, C", group 12 gives A, and the captures ", B" and
                            // ", C" join to ", B, C", which splits into "", " B" and " C". The
                            // empty part is skipped, and the others are stored with their leading
                            // space, which WriteFile trims on output.
                            string[] items = string.Join("", sig_match.Groups[13].Captures).Split(',');
                            if (items != null)
                            {
                                foreach (string item in items)
                                {
                                    if (!string.IsNullOrWhiteSpace(item))
                                    {
                                        sig.Receivers.Add(item);
                                    }
                                }
                            }
                        }
                        sig.Message = msg;
                        msg.Signals.Add(sig);
                        // Every signal stays in the list, but for a repeated name SignalDict keeps
                        // the first signal.
                        if (!msg.SignalDict.ContainsKey(sig.Name))
                        {
                            msg.SignalDict.Add(sig.Name, sig);
                        }
                        sig_match = sig_match.NextMatch();
                    }

                    msgs.Add(msg);
                }
                msg_block_match = msg_block_match.NextMatch();
            }

            // With no messages there is nothing to attach entries to, so the remaining sections
            // are not scanned.
            if (msgs.Count > 0)
            {
                Match match = SigTypeRe.Match(str);
                while (match.Success)
                {
                    uint id = uint.Parse(match.Groups[1].Value);
                    string name = match.Groups[2].Value;
                    int type_val = int.Parse(match.Groups[3].Value);
                    DbcSignal.ValueTypeT type;
                    // The file codes differ from ValueTypeT's numbers: 1 is float and 2 double.
                    // Codes 0 and 3 fall to UNSIGNED_INT, which the check below ignores, so such
                    // signals keep the sign read from their SG_ line.
                    switch (type_val)
                    {
                        case 1:
                            type = DbcSignal.ValueTypeT.IEEE_FLOAT;
                            break;
                        case 2:
                            type = DbcSignal.ValueTypeT.IEEE_DOUBLE;
                            break;
                        default:
                            type = DbcSignal.ValueTypeT.UNSIGNED_INT;
                            break;
                    }
                    // Every message with the ID and every signal with the name is updated, so
                    // duplicates all receive the entry.
                    foreach (DbcMessage msg in msgs)
                    {
                        if (msg.Id == id)
                        {
                            foreach (DbcSignal sig in msg.Signals)
                            {
                                if (sig.Name.CompareTo(name) == 0)
                                {
                                    // Going through the ValueType setter also forces SignalSize to
                                    // 32 or 64 and empties the signal's value table.
                                    if (type != DbcSignal.ValueTypeT.UNSIGNED_INT)
                                    {
                                        sig.ValueType = type;
                                    }
                                }
                            }
                        }
                    }
                    match = match.NextMatch();
                }

                // Value types are applied first, and AddValueTableItem accepts only integer types,
                // so VAL_ entries for float or double signals are dropped.
                match = ValTabRe.Match(str);
                while (match.Success)
                {
                    uint id = uint.Parse(match.Groups[1].Value);
                    string name = match.Groups[2].Value;
                    // Example: ' 0 "Off" 1 "On"' is trimmed and split into 0, "Off", 1, "On".
                    // Pairs are read two at a time, and each label loses its first and last
                    // character, the quotes, giving (0, Off) and (1, On). A code already in the
                    // table keeps its first label.
                    string[] items = Regex.Split(match.Groups[3].Value.Trim(), @"\s+");
                    foreach (DbcMessage msg in msgs)
                    {
                        if (msg.Id == id)
                        {
                            foreach (DbcSignal sig in msg.Signals)
                            {
                                if (sig.Name.CompareTo(name) == 0)
                                {
                                    for (int i = 0; i < items.Length; i += 2)
                                    {
                                        sig.AddValueTableItem(long.Parse(items[i].Trim()), items[i+1].Trim().Substring(1,items[i + 1].Trim().Length-2));
                                    }
                                }
                            }
                        }
                    }
                    match = match.NextMatch();
                }

                // A later comment for the same signal overwrites an earlier one.
                match = CmSgRe.Match(str);
                while (match.Success)
                {
                    uint id = uint.Parse(match.Groups[1].Value);
                    string name = match.Groups[2].Value;
                    foreach (DbcMessage msg in msgs)
                    {
                        if (msg.Id == id)
                        {
                            foreach (DbcSignal sig in msg.Signals)
                            {
                                if (sig.Name.CompareTo(name) == 0)
                                {
                                    sig.Comment = match.Groups[3].Value;
                                }
                            }
                        }
                    }
                    match = match.NextMatch();
                }

                // Message comments are matched by ID alone.
                match = CmBoRe.Match(str);
                while (match.Success)
                {
                    uint id = uint.Parse(match.Groups[1].Value);
                    foreach (DbcMessage msg in msgs)
                    {
                        if (msg.Id == id)
                        {
                            msg.Comment = match.Groups[2].Value;
                        }
                    }
                    match = match.NextMatch();
                }
            }

            return msgs.ToArray();
        }

        /// <summary>
        /// Null input gives an empty dictionary, and a repeated Id keeps the first message.
        /// </summary>
        public static Dictionary<uint,DbcMessage> GetMessageDict(DbcMessage[] msgs)
        {
            Dictionary<uint, DbcMessage> ret = new Dictionary<uint,DbcMessage>();
            if (msgs != null)
            {
                foreach (DbcMessage msg in msgs)
                {
                    if (!ret.ContainsKey(msg.Id))
                    {
                        ret.Add(msg.Id, msg);
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// Builds all text in memory and opens the file only at the end, so an exception while
        /// building leaves any existing file untouched. Any exception is traced and yields false,
        /// and null msgs writes nothing and returns false.
        /// </summary>
        public static bool WriteFile(string file_name, DbcMessage[] msgs)
        {
            bool ret = false;
            if (msgs != null)
            {
                StreamWriter sw = null;
                try
                {
                    // Node names are only known once every message has been visited, which is why
                    // the BU_ header and each later section get their own builder and are joined
                    // at the end.
                    HashSet<string> node_names = new HashSet<string>();
                    StringBuilder sb_file = new StringBuilder();
                    StringBuilder sb_body = new StringBuilder();
                    StringBuilder sb_val_tab = new StringBuilder();
                    StringBuilder sb_val_type = new StringBuilder();
                    StringBuilder sb_comments = new StringBuilder();
                    // The header sections are fixed; the BU_ line is left open so node names can
                    // be appended, each followed by a space.
                    sb_file.Append("VERSION \"\"\r\n\r\nNS_ :\r\n\r\nBS_:\r\n\r\nBU_: ");
                    foreach (DbcMessage msg in msgs)
                    {
                        string transmitter = msg.Transmitter;
                        if (!string.IsNullOrWhiteSpace(transmitter))
                        {
                            transmitter = transmitter.Trim();
                            // Each node is listed once; the placeholder "Vector__XXX" goes into
                            // the set but is never listed as a node.
                            if (!node_names.Contains(transmitter))
                            {
                                if (transmitter.CompareTo("Vector__XXX") != 0)
                                {
                                    sb_file.Append(transmitter + " ");
                                }
                                node_names.Add(transmitter);
                            }
                        }
                        else
                        {
                            // An empty transmitter is replaced in the caller's message object
                            // itself, not only in the output.
                            msg.Transmitter = "Vector__XXX";
                        }
                        sb_body.AppendFormat("BO_ {0} {1}: {2} {3}\r\n", msg.Id, msg.Name, msg.Length, msg.Transmitter);
                        if (!string.IsNullOrWhiteSpace(msg.Comment))
                        {
                            sb_comments.AppendFormat("CM_ BO_ {0} \"{1}\";\r\n", msg.Id, msg.Comment);
                        }
                        foreach (DbcSignal sig in msg.Signals)
                        {
                            string multiplexer_str;
                            // Inverse of the parse mapping: negative writes M, zero without
                            // IsMultiplexed nothing, anything else mN.
                            if (sig.Multiplexer < 0)
                            {
                                multiplexer_str = "M";
                            }
                            else if ((sig.Multiplexer == 0) && !sig.IsMultiplexed)
                            {
                                // This leaves a double space before the colon in the SG_ line,
                                // which SigRe still reads as a plain signal.
                                multiplexer_str = "";
                            }
                            else
                            {
                                multiplexer_str = string.Format("m{0}", sig.Multiplexer);
                            }
                            string value_type_str;
                            // Float and double signals also get a minus sign here; on reading, the
                            // SIG_VALTYPE_ line written below restores their type.
                            if (sig.ValueType == DbcSignal.ValueTypeT.UNSIGNED_INT)
                            {
                                value_type_str = "+";
                            }
                            else
                            {
                                value_type_str = "-";
                            }
                            // Factor, offset and limits are formatted with the invariant culture,
                            // so the file parses back whatever the current culture.
                            sb_body.AppendFormat(CultureInfo.InvariantCulture, " SG_ {0} {1} : {2}|{3}@{4}{5} ({6},{7}) [{8}|{9}] \"{10}\" ",
                                sig.Name, multiplexer_str, sig.StartBit, sig.SignalSize, (int) sig.ByteOrder,
                                value_type_str, sig.Factor, sig.Offset,
                                sig.Min, sig.Max, sig.Unit);
                            // A signal without receivers names the placeholder node.
                            if (sig.Receivers.Count == 0)
                            {
                                sb_body.Append("Vector__XXX");
                            }
                            // Receivers are trimmed, joined by commas without spaces, and added to
                            // the node list the first time they appear.
                            for (int i = 0; i < sig.Receivers.Count; i++)
                            {
                                string item = sig.Receivers[i].Trim();
                                if (!string.IsNullOrWhiteSpace(item) && !node_names.Contains(item))
                                {
                                    if (item.CompareTo("Vector__XXX") != 0)
                                    {
                                        sb_file.Append(item + " ");
                                    }
                                    node_names.Add(item);
                                }
                                sb_body.Append(item);
                                if (i != sig.Receivers.Count-1)
                                {
                                    sb_body.Append(",");
                                }
                            }
                            sb_body.Append("\r\n");
                            if (!string.IsNullOrWhiteSpace(sig.Comment))
                            {
                                sb_comments.AppendFormat("CM_ SG_ {0} {1} \"{2}\";\r\n", msg.Id, sig.Name, sig.Comment);
                            }
                            // Each value table becomes one VAL_ line of code and quoted label
                            // pairs closed by " ;", the form ValTabRe reads.
                            if (sig.ValueTable.Count > 0)
                            {
                                sb_val_tab.AppendFormat("VAL_ {0} {1}", msg.Id, sig.Name);
                                foreach (KeyValuePair<long, string> item in sig.ValueTable)
                                {
                                    sb_val_tab.AppendFormat(" {0} \"{1}\"", item.Key, item.Value);
                                }
                                sb_val_tab.Append(" ;\r\n");
                            }
                            // Only float types need a SIG_VALTYPE_ line; the enum is mapped back
                            // to the file codes 1 and 2 that ParseString expects.
                            if (sig.ValueType == DbcSignal.ValueTypeT.IEEE_FLOAT || sig.ValueType == DbcSignal.ValueTypeT.IEEE_DOUBLE)
                            {
                                int type_val;
                                if (sig.ValueType == DbcSignal.ValueTypeT.IEEE_FLOAT)
                                {
                                    type_val = 1;
                                }
                                else
                                {
                                    type_val = 2;
                                }
                                sb_val_type.AppendFormat("SIG_VALTYPE_ {0} {1} : {2};\r\n", msg.Id, sig.Name, type_val);
                            }
                        }
                        sb_body.Append("\r\n");
                    }
                    // Sections go out as header, message bodies, comments, value tables and value
                    // types. The parser scans everything but the bodies across the whole text, so
                    // reading back does not depend on this order.
                    sb_file.Append("\r\n\r\n");
                    // Passing false overwrites any existing file.
                    sw = new StreamWriter(file_name, false);
                    sw.Write(sb_file.ToString());
                    sw.Write(sb_body.ToString());
                    sw.Write(sb_comments.ToString());
                    sw.Write(sb_val_tab.ToString());
                    sw.Write(sb_val_type.ToString());
                    ret = true;
                }
                catch (Exception ex)
                {
                    Trace.Write(ex.ToString());
                }
                finally
                {
                    // The writer is closed even when a write fails, which releases the file.
                    if (sw != null)
                    {
                        sw.Close();
                    }
                }
            }
            return ret;
        }
    }
}
