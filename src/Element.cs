/*
 * Holds one parsed markup element: its start offset, tag, raw text and attribute map, with helpers
 * that find its end offset and look up attributes.
 */
using System.Collections.Generic;
using System.Windows.Forms;

namespace quickBooker
{
    class Element
    {

        public const string CommentTag = "!--";

        public int position { get; set; }
        public string tag { get; set; }
        public string text { get; set; }

        Dictionary<string, string> attribute { get; set; }

        public Element(int pos, string tg, string txt, Dictionary<string, string> attDict)
        {
            position = pos;
            tag = tg;
            text = txt;
            attribute = attDict;
        }

        /// <summary>
        /// Gives the offset just past the element's text. For example, position 10 with a
        /// 5-character text gives 15.
        /// </summary>
        public int endPosition()
        {
            return position + text.Length;
        }

        public string getAttribute(string key)
        {
            // A missing key returns an empty string instead of throwing.
            if (!attribute.ContainsKey(key))
                return "";
            return attribute[key];
        }

    }

 
}
