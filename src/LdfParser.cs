/*
 * Builds the keyword table for a LIN description file parser. Each reserved word, unit and
 * punctuation mark of the format is mapped to an LdfTokenType, so the category of a piece of text
 * can be looked up directly. The table is filled once by the constructor and is private to the
 * parser.
 */
using System.Collections.Generic;
using System.IO;

namespace DalnoBex.StdLib
{
    /// <summary>
    /// LIN Description File の解析器
    /// </summary>
    public class LdfParser
    {
        /// <summary>
        /// Keys use the default string comparer, so lookups are case-sensitive: Signals matches but
        /// signals does not.
        /// </summary>
        private Dictionary<string, LdfTokenType> TokenDict;

        /// <summary>
        /// 初期化
        /// </summary>
        public LdfParser( )
        {
            // The table must exist before AddStdTokens fills it.
            this.TokenDict = new Dictionary<string, LdfTokenType>();
            AddStdTokens();
        }
        /// <summary>
        /// Standardの予約語を設定する
        /// </summary>
        private void AddStdTokens()
        {
            // Dictionary.Add throws on a duplicate key, so each word may appear only once in this
            // list; adding one that is already present makes the constructor throw.
            this.TokenDict.Add("LIN_description_file", LdfTokenType.PROPERTY);
            this.TokenDict.Add("LIN_protocol_version", LdfTokenType.PROPERTY);
            this.TokenDict.Add("LIN_language_version", LdfTokenType.PROPERTY);
            this.TokenDict.Add("LIN_speed", LdfTokenType.PROPERTY);
            // kbps and ms are stored as UNIT rather than PROPERTY, which lets a number's unit be
            // told apart from a keyword by category alone.
            this.TokenDict.Add("kbps", LdfTokenType.UNIT);
            this.TokenDict.Add("Channel_name", LdfTokenType.PROPERTY);
            this.TokenDict.Add("Nodes", LdfTokenType.PROPERTY);
            this.TokenDict.Add("Master", LdfTokenType.PROPERTY);
            this.TokenDict.Add("Slaves", LdfTokenType.PROPERTY);
            this.TokenDict.Add("ms", LdfTokenType.UNIT);
            this.TokenDict.Add("Node_attributes", LdfTokenType.PROPERTY);
            this.TokenDict.Add("LIN_protocol", LdfTokenType.PROPERTY);
            this.TokenDict.Add("configured_NAD", LdfTokenType.PROPERTY);
            this.TokenDict.Add("initial_NAD", LdfTokenType.PROPERTY);
            this.TokenDict.Add("product_id", LdfTokenType.PROPERTY);
            this.TokenDict.Add("response_error", LdfTokenType.PROPERTY);
            this.TokenDict.Add("fault_state_signals", LdfTokenType.PROPERTY);
            this.TokenDict.Add("P2_min", LdfTokenType.PROPERTY);
            this.TokenDict.Add("ST_min", LdfTokenType.PROPERTY);
            this.TokenDict.Add("N_As_timeout", LdfTokenType.PROPERTY);
            this.TokenDict.Add("N_Cr_timeout", LdfTokenType.PROPERTY);
            this.TokenDict.Add("configurable_frames", LdfTokenType.PROPERTY);
            this.TokenDict.Add("composite", LdfTokenType.PROPERTY);
            this.TokenDict.Add("configuration", LdfTokenType.PROPERTY);
            this.TokenDict.Add("Signals", LdfTokenType.PROPERTY);
            this.TokenDict.Add("Diagnostic_signals", LdfTokenType.PROPERTY);
            // Each indexed name from B0 to B7 is its own key; a lookup matches only the exact
            // text, with no pattern matching.
            this.TokenDict.Add("MasterReqB0", LdfTokenType.PROPERTY);
            this.TokenDict.Add("MasterReqB1", LdfTokenType.PROPERTY);
            this.TokenDict.Add("MasterReqB2", LdfTokenType.PROPERTY);
            this.TokenDict.Add("MasterReqB3", LdfTokenType.PROPERTY);
            this.TokenDict.Add("MasterReqB4", LdfTokenType.PROPERTY);
            this.TokenDict.Add("MasterReqB5", LdfTokenType.PROPERTY);
            this.TokenDict.Add("MasterReqB6", LdfTokenType.PROPERTY);
            this.TokenDict.Add("MasterReqB7", LdfTokenType.PROPERTY);
            this.TokenDict.Add("Signal_groups", LdfTokenType.PROPERTY);
            this.TokenDict.Add("Frames", LdfTokenType.PROPERTY);
            this.TokenDict.Add("Sporadic_frames", LdfTokenType.PROPERTY);
            this.TokenDict.Add("Event_triggered_frames", LdfTokenType.PROPERTY);
            this.TokenDict.Add("Diagnostic_frames", LdfTokenType.PROPERTY);
            this.TokenDict.Add("MasterReq", LdfTokenType.PROPERTY);
            this.TokenDict.Add("SlaveResp", LdfTokenType.PROPERTY);
            this.TokenDict.Add("SlaveRespB0", LdfTokenType.PROPERTY);
            this.TokenDict.Add("SlaveRespB1", LdfTokenType.PROPERTY);
            this.TokenDict.Add("SlaveRespB2", LdfTokenType.PROPERTY);
            this.TokenDict.Add("SlaveRespB3", LdfTokenType.PROPERTY);
            this.TokenDict.Add("SlaveRespB4", LdfTokenType.PROPERTY);
            this.TokenDict.Add("SlaveRespB5", LdfTokenType.PROPERTY);
            this.TokenDict.Add("SlaveRespB6", LdfTokenType.PROPERTY);
            this.TokenDict.Add("SlaveRespB7", LdfTokenType.PROPERTY);
            this.TokenDict.Add("Schedule_tables", LdfTokenType.PROPERTY);
            // delay is registered as PROPERTY like the section names; in this table words fall
            // only into the property and unit categories, and everything else is punctuation.
            this.TokenDict.Add("delay", LdfTokenType.PROPERTY);
            this.TokenDict.Add("AssignNAD", LdfTokenType.PROPERTY);
            this.TokenDict.Add("ConditionalChangeNAD", LdfTokenType.PROPERTY);
            this.TokenDict.Add("DataDump", LdfTokenType.PROPERTY);
            this.TokenDict.Add("SaveConfiguration", LdfTokenType.PROPERTY);
            this.TokenDict.Add("AssignFrameIdRange", LdfTokenType.PROPERTY);
            this.TokenDict.Add("FreeFormat", LdfTokenType.PROPERTY);
            this.TokenDict.Add("AssignFrameId", LdfTokenType.PROPERTY);
            this.TokenDict.Add("Signal_encoding_types", LdfTokenType.PROPERTY);
            this.TokenDict.Add("logical_value", LdfTokenType.PROPERTY);
            this.TokenDict.Add("physical_value", LdfTokenType.PROPERTY);
            this.TokenDict.Add("bcd_value", LdfTokenType.PROPERTY);
            this.TokenDict.Add("ascii_value", LdfTokenType.PROPERTY);
            this.TokenDict.Add("Signal_representation", LdfTokenType.PROPERTY);
            // Punctuation is stored as one-character strings, so text must be split into separate
            // tokens before lookup; an input like "{x" would not match.
            this.TokenDict.Add("{", LdfTokenType.BRACE_BEGIN);
            this.TokenDict.Add("}", LdfTokenType.BRACE_END);
            this.TokenDict.Add("=", LdfTokenType.EQUAL);
            this.TokenDict.Add(",", LdfTokenType.COMMA);
            this.TokenDict.Add(":", LdfTokenType.COLON);
            this.TokenDict.Add(";", LdfTokenType.SEMICOLON);
        }
    }
    /// <summary>
    /// Tokenの一ひとつ
    /// </summary>
    public class LdfToken
    {
        public LdfToken()
        {
        }
    }
}
