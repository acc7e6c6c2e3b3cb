/*
 * Loads localized strings from an XML file into a dictionary keyed by id. TextRec and TextDB
 * describe the XML shape for XmlSerializer. Records flagged XBox are skipped, and text is trimmed.
 * The indexer returns "[id]" for unknown ids. ReplaceSpecialChars rewrites bracketed tokens into
 * single characters, and must run after ReadFromXMLFile because it walks text_db.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
using System;


namespace At
{
    public class TextRec
    {
        [XmlAttribute("ID")]
        public string Name;

        [XmlAttribute("XBox")]
        public bool XBox;

        [XmlAttribute("PC")]
        public bool PC;

        [XmlText]
        public string Text;
    }

    [XmlRoot("Texts")]
    public class TextDB
    {
        [XmlElement("Text")]
        public List<TextRec> texts;
    }

    public class Texts
    {
        // generic, platform independent access
        Dictionary<string, string> text_db;
        public bool IsValidId(string id)
        {
            return text_db.ContainsKey(id);
        }
        /// <summary>
        /// An unknown id returns the id in brackets, for example "[Title]", instead of throwing.
        /// </summary>
        public string this[string id]
        {
            get
            {
                if (text_db.ContainsKey(id))
                {
                    return text_db[id];
                }
                else
                {
                    return "[" + id + "]";
                }
            }
        }

        /// <summary>
        /// Copies text between tokens and swaps each [token] for its replacement; the token is
        /// lowercased, so only lowercase dictionary keys match. For example, "Press [A]!" with "a"
        /// mapped to X gives "Press X!". Unknown tokens are logged and dropped, and an unmatched
        /// '[' returns s unchanged.
        /// </summary>
        public string ReplaceSpecialChars(string s, Dictionary<string, string> replace_dict)
        {
            int pos = 0;
            string res = "";
            while (true)
            {
                int b = s.IndexOf('[', pos);
                if (b == -1)
                {
                    res += s.Substring(pos);
                    break;
                }
                else
                {
                    res += s.Substring(pos, b - pos);
                }
                int e = s.IndexOf(']', b + 1);
                if (e == -1)
                {
                    Log.Out("ReplaceSpecialChars: matching ']' not found in '{0}', scope starts at {1}\n", s, b);
                    return s;
                }
                pos = e + 1;
                string scope_str = s.Substring(b + 1, e - b - 1).ToLower();

                if (replace_dict.ContainsKey(scope_str))
                {
                    res += replace_dict[scope_str];
                }
                else
                {
                    Log.Out("ReplaceSpecialChars: unknown special char '{0}'\n", scope_str);
                }
            }
            return res;
        }

        public void ReplaceSpecialChars()
        {
            // build dictionary of readable strings -> replace chars
            Dictionary<string, string> replace_dict = new Dictionary<string, string>();
            for (int i = 0; i < ButtonStrings.ReadableStrings.Length; i++)
            {
                // Each readable string maps to one character counted up from 0xF000 by index:
                // index 2 becomes char 0xF002.
                replace_dict.Add(ButtonStrings.ReadableStrings[i], ((char)(0xF000 + i)).ToString());
            }
            Dictionary<string, string> new_text_db = new Dictionary<string, string>();
            foreach (KeyValuePair<string, string> kv in text_db)
            {
                new_text_db[kv.Key] = ReplaceSpecialChars(kv.Value, replace_dict);
            }
            text_db = new_text_db;
        }


        // PC
        public void ReadFromXMLFile(string path)
        {
            // If reading or deserializing fails, the exception message is printed and text_db
            // stays null.
            text_db = null;

            XmlSerializer xs = Helpers.CreateXmlSerializer(typeof(TextDB));
            try
            {
                using var fs = new System.IO.FileStream(path, System.IO.FileMode.Open, System.IO.FileAccess.Read);
                TextDB texts = xs.Deserialize(fs) as TextDB;
                
                text_db = new Dictionary<string, string>();
                foreach (TextRec rec in texts.texts)
                {
                    // Only records without the XBox flag are kept; for duplicate ids, the later
                    // record overwrites the earlier.
                    if (!rec.XBox)
                    {
                        text_db[rec.Name] = rec.Text.Trim();
                    }
                }
            }
            catch (System.Exception e)
            {
                Console.WriteLine(e.Message);
            }
        }
    }
}
