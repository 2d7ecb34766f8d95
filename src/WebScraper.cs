/*
 * Holds one HTML string and cuts it down in place: text is fetched over HTTP, read from a file or
 * passed in, trimmed by the string-search methods, and written back out. The parser is layered.
 * getNextElement reads one text, comment or tag element at a position, and getNextTag skips text
 * and comments. getCloseTag recurses over nested children to find the matching close tag, and
 * topLevelToArray and findTag walk the content using those positions. Positions returned by the
 * parsing methods index into the current content and are stale once a trimming method replaces it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using System.Text.RegularExpressions;

namespace quickBooker
{
    class WebScraper
    {
        /// <summary>
        /// Null until the string constructor, fetch or load sets it; the trimming and parsing
        /// methods dereference it, so calling them before that throws NullReferenceException.
        /// </summary>
        string content;

        public WebScraper()
        {
        }

        public WebScraper(string str)
        {
            this.content = str;
        }
        public string getContent()
        {
            return this.content;
        }

        /// <summary>
        /// Creates or overwrites the file with the current content, using StreamWriter's default
        /// UTF-8 encoding.
        /// </summary>
        public void saveToFile(string filePath)
        {
            StreamWriter writer = new StreamWriter( filePath );
            writer.Write( content );
            writer.Close();
        }

        /// <summary>
        /// A new HttpClient is created and disposed for each call; a non-success status makes
        /// GetStringAsync throw, and content keeps its previous value.
        /// </summary>
        public async Task fetch( string url )
        {
            using (var http = new HttpClient())
            {
                content = await http.GetStringAsync(url);
            }
        }
        /// <summary>
        /// Replaces content with the whole file.
        /// </summary>
        public void load( string filePath )
        {
            using (StreamReader reader = new StreamReader( filePath ))
            {
                content = reader.ReadToEnd();
            }
        }
        /// <summary>
        /// Keeps from the first startStr through the end of the first endStr found after it; the
        /// endStr search starts one character past startStr, so the two may overlap. If either is
        /// missing, content is unchanged. Example: "a&lt;b&gt;x&lt;/b&gt;c" with "&lt;b&gt;" and
        /// "&lt;/b&gt;" gives startPos 1, endPos 5, length 5-1+4=8, so "&lt;b&gt;x&lt;/b&gt;".
        /// </summary>
        public void clipOut( string startStr, String endStr )
        {
            int  startPos = content.IndexOf( startStr );
            if( startPos >= 0 )
            {
                int endPos = content.IndexOf( endStr, startPos+1 );
                if( endPos >= 0 )
                {
                    content = content.Substring( startPos, endPos - startPos + endStr.Length);
                }
            }
        }
        /// <summary>
        /// Drops everything up to and including the first toStr; unchanged when toStr is absent.
        /// </summary>
        public void removeHeadTo( string toStr )
        {
            int  startPos = content.IndexOf( toStr );
            if( startPos >= 0 )
            {
                content = content.Substring( startPos + toStr.Length);
            }
        }        
        /// <summary>
        /// Keeps only the text before the first fromStr; unchanged when it is absent.
        /// </summary>
        public void removeTailFrom( string fromStr )
        {
            int  endPos = content.IndexOf( fromStr );
            if( endPos >= 0 )
            {
                content = content.Substring( 0, endPos );
            }
        }        
        /// <summary>
        /// Drops the text before the first startStr but keeps startStr itself; unchanged when it is
        /// absent.
        /// </summary>
        public void cutOffBefore( string startStr )
        {
            int  startPos = content.IndexOf( startStr );
            if( startPos >= 0 )
            {
                content = content.Substring( startPos );
            }
        }
        public void cutOffAfter( string startStr )
        {
        }
        
        /// <summary>
        /// Returns the name of the first tag with a space inside, or an empty string when none
        /// matches, and narrows content according to the kind of that tag.
        /// </summary>
        public string removeTopLevelTag()
        {
            string tag = "";
            // Only a tag with a space inside matches. Group 2 is the tag name, which ends at the
            // first space.
            Regex rTag = new Regex(@"[^<]*(<([^ >]*) [^>]*>)", RegexOptions.IgnoreCase);
            Match m = rTag.Match(content);
            if (m.Success)
            {
                string aTag = m.Groups[1].Value;
                tag = m.Groups[2].Value;

                // comment 
                if( aTag.Substring(1,3) == Element.CommentTag )
                {
                    // The comment tag and the text before it are dropped, and CommentTag is
                    // returned instead of the group name.
                    content = content.Substring(m.Groups[0].Length);
                    tag = Element.CommentTag;
                }
                // close tag "..../>" 
                else if( aTag.EndsWith("/>"))
                {
                    // Drops the leading text together with the tag.
                    content = content.Substring(m.Groups[0].Length);
                }
                // open tag 
                else
                {
                    string token = m.Groups[2].Value;
                    string csTag = "</" + token + ">";
                    string tmpStr = content.Substring( m.Groups[0].Length );
                    // The tag and its close are both removed: content becomes what lies between
                    // the end of the match and the last close tag of the same name, compared
                    // without case. Example: "<div class=a><p>x</p></div>" gives tmpStr
                    // "<p>x</p></div>", iEndTag 8, content "<p>x</p>" and the result "div". With
                    // no close tag, content stays as it is.
                    int iEndTag = tmpStr.LastIndexOf(csTag, StringComparison.OrdinalIgnoreCase );
                    if (iEndTag != -1)
                    {
                        content = tmpStr.Substring(0, iEndTag);
                    }
                }
            }            
            return tag;
	    }

        /// <summary>
        /// Removes every &lt;...&gt; span and returns the rest; content itself is not changed. Text
        /// inside script or style elements is kept, because only the markup is removed.
        /// </summary>
        public string getText()
        {
            return Regex.Replace(this.content, "<[^>]*>", "");
        }

        /// <summary>
        /// Splits content into consecutive chunks, each running from the end of the previous chunk
        /// to the end of the next top-level element, trimmed. Text before the first tag belongs to
        /// the first chunk. Text after the last complete element is not returned, and the walk
        /// stops at the first element whose close tag cannot be found.
        /// </summary>
        public List<string>  topLevelToArray()
        {
            List<string> ary = new List<string>();

            int startPos = 0;
            int endPos = getTopLevelTagClosePosition(startPos);
            while (endPos > 0)
            {
                string str = content.Substring(startPos, endPos-startPos);
                ary.Add( str.Trim() );
                startPos = endPos;
                endPos = getTopLevelTagClosePosition(startPos);
            }
            return ary;
        }
 
        /// <summary>
        /// Returns the endPosition of the close tag matching the first tag at or after currentPos,
        /// the open tag's own endPosition for a void or self-closing tag, or -1 when there is no
        /// tag or its close is missing.
        /// </summary>
        public int getTopLevelTagClosePosition(int currentPos)
        {
            Element opnElem = this.getNextTag(currentPos);
            if (opnElem != null)
            {
                opnElem = this.getCloseTag(opnElem);
            }
            if( opnElem == null )
            {
                return -1;
            }
            return opnElem.endPosition();

        }
        public Element getCloseTag(Element openElem)
        {
            // not open tag (xxxx />) or no close tag (img)
            if( openElem.text.Substring(openElem.text.Length-2) == "/>" ||
                string.Compare( openElem.tag , "img", true ) == 0  || string.Compare( openElem.tag , "br", true ) == 0 || string.Compare( openElem.tag , "hr",  true ) == 0 ||string.Compare( openElem.tag , "meta",  true ) == 0 ||
                string.Compare( openElem.tag , "input", true ) == 0  || string.Compare( openElem.tag , "embed", true ) == 0 || string.Compare( openElem.tag , "area",  true ) == 0 ||string.Compare( openElem.tag , "base",  true ) == 0 ||
                string.Compare( openElem.tag , "col",   true ) == 0  || string.Compare( openElem.tag , "keygen", true ) == 0 || string.Compare( openElem.tag , "link",  true ) == 0 ||string.Compare( openElem.tag , "param",  true ) == 0 ||
                string.Compare( openElem.tag , "source",true ) == 0  )
            {
                return openElem;
            }

            // Walks the following tags as siblings: each one that is not the close tag is resolved
            // recursively, and the search resumes after its own close, so nested elements of the
            // same name are skipped over. The close tag must match the open tag's name with the
            // same case. Example: in "<div><div></div></div>" the inner div is consumed by the
            // recursive call, so the outer one pairs with the last "</div>".
            int nextStartPos = openElem.endPosition();
            Element ele = this.getNextTag(nextStartPos);
            while (ele != null && ele.tag != "/" + openElem.tag )
            {
                Element closeElem = this.getCloseTag(ele);
                // A child without a close makes the whole match fail, and null propagates up.
                if (closeElem == null)
                {
                    return null;
                }
                nextStartPos = closeElem.endPosition();
                ele = this.getNextTag(nextStartPos);
            }

            // Null here means the content ran out before the close tag.
            return ele;
        }
        /// <summary>
        /// Advances startPos by each element's text length, skipping text nodes and comments. Tags
        /// with an empty name, such as "&lt;!DOCTYPE html&gt;" which has no letter right after
        /// '&lt;', are skipped the same way. A comment's text stops before "--&gt;", so the
        /// "--&gt;" is then read as a text node and skipped too.
        /// </summary>
        public Element getNextTag(int startPos)
        {
            Element ele; 

            do
            {
                ele = this.getNextElement(startPos);
                if( ele == null )
                {
                    return null;
                }
                startPos += ele.text.Length;
            }
            // ignore text node & comment node
            while( ele.tag.Length == 0 || ele.tag == Element.CommentTag);

            return ele;
        }
        
        /// <summary>
        /// Returns the text, comment or tag element at startPos, or null at or past the end and
        /// when the content ends inside a tag.
        /// </summary>
        public Element getNextElement(int startPos)
        {
            if (startPos >= content.Length)
            {
                return null;
            }

            int curPos = startPos;

            // *** text node ***
            if( content[curPos] != '<')
            {
                // A text node runs to the next '<' or to the end of content.
                while( curPos < content.Length && content[curPos] != '<')
                {
                    curPos++; 
                }
                return new Element( startPos, "", content.Substring( startPos, curPos - startPos ), null );
            }

            // *** comment node ***
            if( curPos+3 < content.Length && content[curPos] == '<' && content[curPos+1] == '!' && content[curPos+2] == '-' && content[curPos+3] == '-')
            {
                // Stops with curPos on the first '-' of "-->", so the returned text excludes the
                // terminator; an unterminated comment stops two characters before the end.
                while( curPos+2 < content.Length && ( content[curPos] != '-' || content[curPos+1] != '-' || content[curPos+2] != '>') )
                {
                    curPos++;
                }
                return new Element( startPos, Element.CommentTag, content.Substring( startPos, curPos - startPos ), null );
            }

            // *** tag node ***
            // <,/
            curPos++;

            int tagStartPos;
            // The tag name includes a leading '/' for close tags, followed by ASCII letters and
            // digits only.
            tagStartPos = curPos;
            if( curPos < content.Length && content[curPos] == '/' )
            {
                curPos++;
            }
            // <a , <div
            while( curPos < content.Length && ( content[curPos]>='a' && content[curPos] <= 'z' || content[curPos]>='A' && content[curPos] <= 'Z' || content[curPos]>='0' && content[curPos] <= '9' ) )
            {
                curPos++;
            }
            // A name starting with any other character, such as '!' or '?', comes out empty.
            string tag = content.Substring( tagStartPos, curPos-tagStartPos);

            // Split Attirbutes
            List<string> ary = new List<string>();
            Dictionary<string, string> attrbs = new Dictionary<string, string>();
            int  curStart = curPos;
            while( curPos < content.Length && content[curPos] != '>' )
            {
                // A quoted value runs to the matching quote, so spaces, '=' and '>' inside it
                // neither split the token nor end the tag; the quotes are trimmed off.
                if( content[curPos] == '"' )
                {
                    do
                    {
                        curPos++;
                    }
                    while( curPos < content.Length && content[curPos] != '"');
                    // Math.Min keeps Substring in range when the closing quote is missing.
                    string str = content.Substring( curStart, Math.Min(curPos+1, content.Length)-curStart );
                    str = str.Trim('"');
                    ary.Add( str );
                    curStart = curPos + 1; 
                }
                else if( content[curPos] == '\'' )
                {
                    do
                    {
                        curPos++;
                    }
                    while( curPos < content.Length && content[curPos] != '\'');
                    string str = content.Substring( curStart, Math.Min(curPos+1, content.Length)-curStart );
                    str = str.Trim('\'');
                    ary.Add( str );
                    curStart = curPos + 1; 
                }
                else if( content[curPos] == ' ' )
                {
                    string str = content.Substring( curStart, curPos-curStart).Trim();
                    if (str.Length > 0)
                    {
                        ary.Add(str);
                    }
                    curStart = curPos + 1; 
                }
                else if( content[curPos] == '=' )
                {
                    string str = content.Substring( curStart, curPos-curStart).Trim();
                    if (str.Length > 0)
                    {
                        ary.Add(str);
                    }
                    ary.Add( "=" );
                    curStart = curPos + 1; 
                }
                // After a quote branch curPos is on the closing quote, and this shared step moves
                // past it.
                curPos++;
            }
            // Reaching the end without '>' means the tag is unfinished, and null is returned; an
            // unclosed quote ends up here too.
            if (curPos >= content.Length)
            {
                return null;
            }
            string lastStr = content.Substring( curStart, curPos-curStart).Trim();
            if (lastStr.Length > 0)
            {
                ary.Add(lastStr);
            }

            // Make keyValue array from splitted attributes
            int aryPos = ary.Count-1;
            // Pairs each "=" with its neighbours, working from the end backwards, and restarts at
            // the new end after removing the three tokens. Example: tokens [href, =, x, id, =, y]
            // give id=y first, then href=x, leaving none.
            while( aryPos >= 0 )
            {
                if( ary[aryPos] == "=" )
                {
                    if( aryPos+1 < ary.Count && aryPos-1 >= 0)
                    {
                        attrbs.Add( ary[aryPos-1], ary[aryPos+1] );
                        for( int i = aryPos+1; i>=aryPos-1; i-- )
                        {
                            ary.RemoveAt(i);
                        }
                        aryPos = ary.Count-1;
                    }
                    else
                    {
                        // An '=' with nothing on one side stays as an attribute name.
                        aryPos--;
                    }
                }
                else
                {
                    aryPos--;
                }
            }
            // Leftover tokens become attributes with empty values, such as "disabled" or the "/"
            // of "<br />". Keys are case-sensitive, and Add throws ArgumentException when a name
            // repeats.
            foreach( string str in ary )
            {
                attrbs.Add( str, "" );
            }

            // Steps past '>' so nodeStr includes it.
            curPos++;
            string nodeStr = content.Substring( startPos, curPos-startPos );
            return new Element( startPos, tag, nodeStr, attrbs );
        }

        /// <summary>
        /// Scans every tag after startPos, nested or not, and returns the first whose name equals
        /// tag without regard to case, or null. Close tags carry a leading '/', so passing "/div"
        /// finds a close tag.
        /// </summary>
        public Element findTag(int startPos, string tag)
        {
            Element       ele = this.getNextTag(startPos);
            while (ele != null && string.Compare(ele.tag,tag, true) != 0)
            {
                startPos = ele.endPosition();
                ele      = this.getNextTag(startPos);
            }

            return ele;
        }
    }
}
