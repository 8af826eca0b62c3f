using AppKit;
using CoreGraphics;
using Foundation;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace C4Updater
{
		/// <summary>
		/// Dictionary loaded from an XML property list. Nested dicts become PList values, arrays
		/// become object lists, and every other value is stored as its element text.
		/// </summary>
		public class PList : Dictionary<string, object>
    {

        // The dictionary that holds this one, directly or through an array; null at the top.
        public PList parent;

        public PList() : base()
        {
        }

        public PList(XDocument doc)
        {
            // Load throws ArgumentNullException on a null document. A document without a plist or
            // dict element fails with a NullReferenceException.
            Load(doc);
        }

        public void Load(XDocument doc)
        {
            if (doc == null)
            {
                throw new ArgumentNullException("doc");
            }

            XElement plist = doc.Element("plist");
            XElement dict = plist.Element("dict");

            // Only the top-level dict is read. Keys already in this instance are overwritten,
            // never cleared first.
            Parse(this, dict.Elements());
        }

        /// <summary>
        /// Parses the specified plist dictionary.
        /// </summary>
        /// <param name="dict">The plist dictionary into which the parsed objects should
        /// be stored.</param>
        /// <param name="elements">The elements of the dictionary from which to parse.  This
        /// must not include the enclosing &lt;dict&gt; tags.</param>
        private void Parse(PList dict, IEnumerable<XElement> elements)
        {
            XElement current = null;
            var enumerator = elements.GetEnumerator();

            // The loop also continues while current is non-null, but current is reset to null at
            // the end of each pass, so in practice each pass starts with MoveNext.
            while ((current != null) || enumerator.MoveNext())
            {
                // Values are done below.  Since we might have already moved the enumerator
                // forward, we need to check to see whether we're continuing a value,
                // before moving to the next element.
                if (current == null)
                {
                    current = enumerator.Current;
                }

                // The plist format is overly verbose.  Every element is explicitly named.
                if (current.Name.LocalName != "key")
                {
                    // Keys and values must strictly alternate. Any stray element where a key is
                    // expected aborts the whole parse.
                    throw new FormatException("Expected <key> tag.");
                }

                string key = current.Value;

                // Move to the value
                current = null;
                if (!enumerator.MoveNext())
                {
                    // A trailing key with no value is treated as malformed rather than skipped.
                    throw new FormatException("Expected a value following a key.");
                }

                current = enumerator.Current;


                // Convert according to the value type.  We need special checks for arrays and dicts.
                switch (current.Name.LocalName)
                {
                    case "array":
                        {
                            // Are there any child elements
                            if (current.Elements().Count() == 0)
                            {
                                // An empty array is stored as object[0], while a non-empty one is
                                // a List<object>. Readers that cast must handle both types, though
                                // both are IEnumerable<object>.
                                dict[key] = new object[0];
                            }
                            else
                            {

                                List<object> items = new List<object>();
                                var e2 = current.Elements().GetEnumerator();
                                while (e2.MoveNext())
                                {
                                    XElement typeElem = e2.Current;
                                    object value = null;
                                    // Only dicts nested in arrays are parsed recursively. Nested
                                    // arrays and all other item types are flattened to their
                                    // concatenated text.
                                    if (typeElem.Name.LocalName == "dict")
                                    {
                                        PList itemDict = new PList();
                                        itemDict.parent = dict;
                                        Parse(itemDict, typeElem.Elements());
                                        items.Add(itemDict);
                                    }
                                    else
                                    {
                                        value = typeElem.Value;
                                        items.Add(value);
                                    }
                                }
                                dict[key] = items;
                            }
                            break;
                        }

                    case "dict":
                        PList subDict = new PList();
                        subDict.parent = dict;
                        Parse(subDict, current.Elements());
                        dict[key] = subDict;
                        break;
                    default:
                        // Scalar types such as integer, true or data keep their raw text. A
                        // self-closing <true/> therefore stores an empty string, and a duplicate
                        // key keeps the last value.
                        dict[key] = current.Value;
                        break;
                }

                current = null;
            }
        }

        /// <summary>
        /// The nearest dictionary above this one whose key holds exactly the given string, or null.
        /// </summary>
        public PList findParentByContent(string key, string value)
        {
            for (PList p = parent; p != null; p = p.parent)
            {
                if (p.ContainsKey(key) && p[key] as string == value)
                {
                    return p;
                }
            }
            return null;
        }

        /// <summary>
        /// Depth-first search of the whole tree. Every node whose key holds exactly the given
        /// string is added, parents before children.
        /// </summary>
        public void searchIORegistry(ref List<PList> list, string key, string value)
        {
            // The cast throws InvalidCastException if the key holds a nested dict or a list
            // instead of a string.
            if(this.ContainsKey(key) && (string)this[key]== value)
            {
                list.Add(this);
            }

            if (this.ContainsKey("IORegistryEntryChildren"))
            {
                IEnumerable<object> children = this["IORegistryEntryChildren"] as IEnumerable<object>;
                if (children == null)
                {
                    return;
                }
            
                // OfType skips non-dict children, so string items in the children array are
                // ignored.
                foreach( PList pl in children.OfType<PList>())
                {
                    pl.searchIORegistry( ref list, key, value );
                }
            }
        }
    }
}
