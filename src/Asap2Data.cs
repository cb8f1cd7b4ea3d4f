/*
 * Holds one node of the tree that a token stream becomes: either a block with a child list, or a
 * keyword leaf that has only values. ParseToken returns the node that the next token should be
 * given to. It moves down into new blocks, across to sibling keywords and back up after /end.
 * BeginFlag and EndFlag record whether the previous token was /begin or /end. Dump writes the tree
 * back as text, and GetDataList and GetDataDict look up children along a slash-separated path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Serialization;

namespace DalnoBex.StdLib
{
    [Serializable]
    public class Asap2Data
    {
        /// <summary>
        /// Element is a block or a member of parent group
        /// </summary>
        public bool IsRoot
        {
            get
            {
                bool result;

                // The root is the only node built without a parent.
                if (Parent == null)
                    result = true;
                else
                    result = false;
                return result;
            }
        }

        /// <summary>
        /// Element it's a block or a member of parent group
        /// </summary>
        public bool IsBlock
        {
            get
            {
                bool result;

                if (Data == null)
                    result = false;
                else
                    result = true;
                return result;
            }
        }

        /// <summary>
        /// Parameter list of Node
        /// </summary>
        public List<Asap2Value> Values;
        /// <summary>
        /// List of children
        /// </summary>
        public List<Asap2Data> Data;
        /// <summary>
        /// Number of Values attached to key name
        /// </summary>
        private int ValuesNumber;
        /// <summary>
        /// Node name(block or keyword)
        /// </summary>
        public string Name;
        /// <summary>
        /// Root node is null
        /// </summary>
        public Asap2Data Parent;
        /// <summary>
        /// Assert "Begin" had been set
        /// </summary>
        private bool BeginFlag;
        /// <summary>
        /// Assert "End" had been set
        /// </summary>
        private bool EndFlag;

        /// <summary>
        /// Initialize element
        /// </summary>
        /// <param name="name"></param>
        /// <param name="val_num"></param>
        /// <param name="parent"></param>
        /// <param name="is_block"></param>
        public Asap2Data(string name, int val_num, Asap2Data parent, bool is_block)
        {
            this.Name = name;
            this.ValuesNumber = val_num;
            this.Parent = parent;
            this.Values = new List<Asap2Value>();
            // Only block nodes get a child list, and IsBlock reports exactly whether that list
            // exists.
            if (is_block)
            {
                this.Data = new List<Asap2Data>();
            }
            else
            {
                this.Data = null;
            }
            BeginFlag = false;
            EndFlag = false;
        }

        /// <summary>
        /// Parse input tokens
        /// </summary>
        /// <param name="token">TokenType Enum</param>
        /// <returns></returns>
        public Asap2Data ParseToken(Asap2Token token)
        {
            Asap2Data next = this;
            if (token == null) return next;

            if (token.Type == TokenType.BEGIN)
            {
                // A /begin read while a keyword leaf is current belongs to the enclosing block, so
                // the flag is set on the parent and the parent is returned.
                if (!this.IsBlock)
                {
                    next = this.Parent;
                }
                next.EndFlag = false;
                next.BeginFlag = true;
            }
            /* store block attribute */
            else if (token.Type == TokenType.END)
            {
                // Likewise, an /end read after a leaf closes the enclosing block, not the leaf.
                if (!this.IsBlock)
                {
                    next = this.Parent;
                }
                next.EndFlag = true;
                next.BeginFlag = false;
            }
            /* store keyword attribute */
            else if (token.Type == TokenType.KEYWORD
                ||(token.Type == TokenType.UNKNOWN && (BeginFlag || EndFlag)))
            {
                // After /end, the keyword is the repeated block name, so nothing is created and
                // the cursor moves up. For example, at /end CHARACTERISTIC the CHARACTERISTIC node
                // hands back the block that contains it.
                if (!EndFlag)
                {
                    // A keyword seen while a block is current becomes its child. A keyword seen
                    // while a leaf is current becomes that leaf's sibling, so consecutive keyword
                    // lines stay at one level. The new node is a block only when this node's
                    // BeginFlag is set, that is, when the keyword came right after /begin.
                    if (this.IsBlock)
                    {
                        /*is not parameter */
                        next = new Asap2Data(token.Name, token.Value, this,BeginFlag);
                        Data.Add(next);
                    }
                    else
                    {
                        next = new Asap2Data(token.Name, token.Value, this.Parent,BeginFlag);
                        Parent.Data.Add(next);
                    }
                }
                else
                {
                    next = this.Parent;
                }
                // Clearing both flags makes later UNKNOWN tokens count as values rather than
                // names.
                EndFlag = false;
                BeginFlag = false;
            }
            /* ENUM Parameter */
            else if (token.Type == TokenType.ENUM
                || token.Type == TokenType.UNKNOWN && !BeginFlag && !EndFlag)
            {
                // An ENUM token, or an UNKNOWN token that does not follow /begin or /end, is
                // stored as an ENUM value on the current node.
                Asap2Value val = new Asap2Value(TokenType.ENUM, token.Name);
                next = this.ParseValue(val);
            }
            /* other Normal parameter */
            else  
            {
           
                // Any other token type is kept as a value of its own type. Clearing the flags
                // makes a following UNKNOWN token count as a value.
                EndFlag = false;
                BeginFlag = false;
                Asap2Value val = new Asap2Value(token.Type, token.Name);
                next = this.ParseValue(val);
            }
            return next;
        }

        /// <summary>
        /// Show all data
        /// </summary>
        /// <param name="indent">Indent level of tab</param>
        /// <returns></returns>
        public string Dump(int indent = 0)
        {
            StringBuilder sb = new StringBuilder();

            sb.Append( '\t', indent);
            // block node 
            if (IsBlock)
            {
                // The root is written as its bare name, with no /begin or /end lines around its
                // children.
                if (!IsRoot) sb.Append("/begin ");
                sb.Append(Name);
                sb.Append("\r\n");         
                
                // block attributs
                foreach (Asap2Value v in Values)
                {
                    // Block values go one per line, one tab deeper than the block name. Leaf
                    // values follow the name on one line, separated by spaces.
                    sb.Append('\t', indent + 1);
                    sb.Append(v.Value);
                    sb.Append("\r\n");
                }
            }   // node key with a parameter group
            else
            {
                sb.Append(Name);
                foreach (Asap2Value v in Values)
                {
                    sb.Append(" ");
                    sb.Append(v.Value);
                }
                sb.Append("\r\n");
            }

            // children node
            if (Data != null)
            {
                foreach (Asap2Data d in Data)
                {
                    // Children are written one tab deeper, so indentation in the output follows
                    // depth in the tree.
                    sb.Append(d.Dump(indent + 1));
                }
            }
            if (IsBlock && IsRoot == false)
            {
                sb.Append( '\t', indent);
                sb.Append("/end ");
                sb.Append(Name);
                sb.Append("\r\n");
            }
            return sb.ToString();
        }

        /// <summary>
        /// Query data according to a path
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public List<Asap2Data> GetDataList(string path)
        {
            bool bRet = true;
            Asap2Data data = this;
            List<Asap2Data> list = new List<Asap2Data>();
            
            if (path != null)
            {
                // Every segment but the last names one step down. With "PROJECT/MODULE", the walk
                // enters the first child named PROJECT and returns all of that child's children
                // named MODULE.
                string[] sp = path.Split(new char[] { '/' });
                if (sp != null && sp.Length > 0)
                {
                    for (int pos = 0; pos < sp.Length - 1; pos++)
                    {
                        bRet = false;

                        // Only the first child with a matching name is followed. Each segment
                        // before the last must name a block, because its Data list is enumerated.
                        foreach (Asap2Data t in data.Data)
                        {
                            if (t.Name.CompareTo(sp[pos]) == 0)
                            {
                                data = t;
                                bRet = true;
                                break;
                            }
                        }
                        // A missing segment stops the walk with bRet false, so the result is an
                        // empty list rather than a partial one.
                        if (!bRet) break;
                    }

                    if (bRet == true)
                    {
                        foreach (Asap2Data t in data.Data)
                        {
                            if (t.Name.CompareTo(sp[sp.Length - 1]) == 0)
                            {
                                list.Add(t);
                            }
                        }
                    }

                }
            }

            return list;
        }
        /// <summary>
        /// Query data according to a path
        /// Key is the first value or block name
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public Dictionary<string, Asap2Data> GetDataDict(string path)
        {
            bool bRet = true;
            Asap2Data data = this;
            Dictionary<string, Asap2Data> list = new Dictionary<string, Asap2Data>();
            
            if (path != null)
            {
                string[] sp = path.Split(new char[] { '/' });
                if (sp != null && sp.Length > 0)
                {                  
                    for (int pos = 0; pos < sp.Length - 1; pos++)
                    {
                        bRet = false;

                        foreach (Asap2Data t in data.Data)
                        {
                            if (t.Name.CompareTo(sp[pos]) == 0)
                            {
                                data = t;
                                bRet = true;
                                break;
                            }
                        }
                        if (!bRet) break;
                    }

                    if (bRet == true)
                    {
                        foreach (Asap2Data t in data.Data)
                        {
                            // Each match is keyed by the text of its first value or, for a block
                            // without values, by the name of its first child. When two matches
                            // share a key, only the first is kept.
                            if (t.Name.CompareTo(sp[sp.Length - 1]) == 0)
                            {
                                if (t.Values.Count > 0)
                                {
                                    if (!list.ContainsKey(t.Values[0].ToString()))
                                        list.Add(t.Values[0].ToString(), t);
                                }
                                else if (t.IsBlock && t.Data.Count > 0)
                                {
                                    if (!list.ContainsKey(t.Data[0].Name))
                                        list.Add(t.Data[0].Name, t);
                                }
                                else
                                {
                                    // A match with no values and no children has no key, and it
                                    // ends the whole call with an exception.
                                    throw new System.Exception("None key dictionay item, ignored.");
                                }
                            }
                        }
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// Parse a value in a block of data of ASAP2
        /// </summary>
        /// <param name="val"></param>
        /// <returns></returns>
        private Asap2Data ParseValue(Asap2Value val)
        {
            // The value is appended to this node, which stays the current node.
            Asap2Data next = this;
            Values.Add(val);
            return next;
        }
    }
}
