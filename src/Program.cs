/*
 * Downloads an index page, collects links whose text names an .xml file, then downloads each
 * linked page, strips its markup and extracts string entries with an id, a source text and a
 * following translated text. For each page it builds a string_table XML document, preferring the
 * translated text and falling back to the source text, and writes it under eng_new with the link
 * text as file name. Main runs everything in sequence and ends by writing a CSV of file name,
 * source URL and entry count. The helpers report failures on the console instead of throwing, so
 * processing continues.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace alvedor
{
    public class Program
    {
        public static string wikiIndexURL = "http://www31.atwiki.jp/stalker_cs/pages/14.html";
        /// <summary>
        /// Group 2 is the page URL and group 3 the link text, which must contain a word followed by
        /// .xml; the backreference \1 makes the closing quote match the opening one.
        /// </summary>
        public static Regex wikiIndexRE = new Regex("<a[^><]+?href\\s*=\\s*(\"|\')(http://www31\\.atwiki\\.jp/stalker_cs/pages/\\d+\\.html)\\1[^<]*?>(\\w+?\\.xml[^>]*?)</a>",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline);
        /// <summary>
        /// Group 2 is the id, group 3 the contents of text, and group 4 everything after text up to
        /// the closing string, taken as the translation; lazy quantifiers with Singleline keep each
        /// match to one string element across line breaks.
        /// </summary>
        public static Regex wikiPageRE = new Regex("<string.+?id\\s*=\\s*(\"|\')(.+?)\\1.*?>.*?<text.*?>(.*?)</text>(.*?)</string>",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline);
        public static string xmlEncoding = "UTF-8";
        public static string xmlHeader = "<?xml version=\"1.0\" encoding=\"UTF-8\" ?>\r\n<string_table>\r\n";
        public static string xmlFooter = "</string_table>\r\n";
        /// <summary>
        /// Lazy, so each tag is removed on its own rather than everything from the first &lt; to
        /// the last &gt;.
        /// </summary>
        public static Regex tagRE = new Regex("<.*?>", RegexOptions.Compiled | RegexOptions.Singleline);
        /// <summary>
        /// Group 1 captures the last character of a whitespace run, so a run of two or more
        /// collapses to that one character.
        /// </summary>
        public static Regex spacesRE = new Regex("(\\s){2,}", RegexOptions.Compiled | RegexOptions.Singleline);
        public static void Main(string[] args)
        {
            Console.WriteLine("処理を開始します。完了メッセージが表示されるまでお待ちください。");
            string buffer = DownloadAsString(wikiIndexURL);
            Dictionary<string, string> xmlFiles = new Dictionary<string, string>();
            MatchCollection matches = wikiIndexRE.Matches(buffer);
            if (matches.Count == 0)
            {
                Console.WriteLine("＊エラー：Wikiインデックスページを解析できません。");
            }
            foreach (Match m in matches)
            {
                // Only the first URL seen for a file name is kept; later links with the same text
                // are ignored.
                if (!xmlFiles.ContainsKey(m.Groups[3].Value))
                {
                    xmlFiles.Add(m.Groups[3].Value, m.Groups[2].Value);
                }
            }
            string xmlPageCsv = "XMLファイル名,ダウンロード元URL,string要素数\r\n";
            foreach (KeyValuePair<string, string> kvp in xmlFiles)
            {
                Console.WriteLine(kvp.Value + " (" + kvp.Key + ")");
                string htmlPage = DownloadAsString(kvp.Value);
                // Tags are removed before entities are decoded, so only markup escaped as &lt; and
                // &gt; survives and becomes the tags wikiPageRE looks for.
                htmlPage = tagRE.Replace(htmlPage, "");
                htmlPage = htmlPage.Replace("&lt;", "<");
                htmlPage = htmlPage.Replace("&gt;", ">");
                htmlPage = htmlPage.Replace("&nbsp;", " ");
                htmlPage = htmlPage.Replace("&quot;", "\"");
                string xmlBuffer = xmlHeader;
                MatchCollection stringMatches = wikiPageRE.Matches(htmlPage);
                if (stringMatches.Count == 0)
                {
                    Console.WriteLine("＊エラー：Wikiウェブページを解析できないか（問題あり）、string要素が存在しません（問題なし）。");
                }
                foreach (Match m in stringMatches)
                {
                    string id = m.Groups[2].Value;
                    string eng = AdjustText(m.Groups[3].Value);
                    string jpn = AdjustText(m.Groups[4].Value);
                    // Example: an entry whose text is Hello with nothing after it gives jpn "", so
                    // Hello is written.
                    if (jpn == "")
                    {
                        jpn = eng;
                    }
                    xmlBuffer += "\t<string id=\"" + id + "\">\r\n\t\t<text>" + jpn + "</text>\r\n\t</string>\r\n";
                }
                xmlBuffer += xmlFooter;
                if (!Directory.Exists("eng_new"))
                {
                    Directory.CreateDirectory("eng_new");
                }

                // The link text becomes the file name, so it must resolve inside eng_new; a name
                // such as ../x.xml is reported and not written.
                if (IsInsideFolder("eng_new", kvp.Key))
                {
                    WriteFile("eng_new/" + kvp.Key, xmlBuffer, xmlEncoding);
                }
                else
                {
                    Console.WriteLine("＊エラー：「" + "eng_new/" + kvp.Key + "」を保存できません。");
                }
                // The count is the number of matched entries even when saving failed.
                xmlPageCsv += kvp.Key + "," + kvp.Value + "," + stringMatches.Count + "\r\n";
            }
            WriteFile("DownloadedPages.csv", xmlPageCsv, "UTF-8");
            Console.WriteLine("処理を完了しました。和訳XMLファイルは「eng_new」フォルダに格納されています。");
        }
        /// <summary>
        /// Comment markers are removed before tags so commented-out text is kept. Example: " a\r\n
        /// b " trims to "a\r\n  b", becomes "a   b", then collapses to "a b".
        /// </summary>
        public static string AdjustText(string text)
        {
            text = text.Replace("<!--", "");
            text = text.Replace("-->", "");
            text = tagRE.Replace(text, "");
            text = text.Trim();
            text = text.Replace("\r\n", " ");
            text = text.Replace("\r", " ");
            text = text.Replace("\n", " ");
            text = spacesRE.Replace(text, "$1");
            return text;
        }
        private static bool IsInsideFolder(string folder, string name)
        {
            try
            {
                // Exactly one separator is appended so a sibling folder sharing the prefix, such
                // as eng_new2, is not accepted; any exception from an invalid path gives false.
                string basePath = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                string fullPath = Path.GetFullPath(Path.Combine(folder, name));
                return fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }
        public static void WriteFile(string FilePath, string Buffer, string BufferEncoding)
        {
            try
            {
                File.WriteAllText(FilePath, Buffer, Encoding.GetEncoding(BufferEncoding));
            }
            catch
            {
                // Write errors are swallowed after printing, so Main goes on with the next file.
                Console.WriteLine("＊エラー：「" + FilePath + "」を保存できません。");
            }
        }
        public static string DownloadAsString(string URL)
        {
            try
            {
                // The response is always read as UTF-8; on any failure an empty string is
                // returned, which gives the caller zero matches.
                WebRequest wr = WebRequest.Create(URL);
                WebResponse ws = wr.GetResponse();
                Stream st = ws.GetResponseStream();
                Encoding en = Encoding.GetEncoding("UTF-8");
                StreamReader sr = new StreamReader(st, en);
                string rd = sr.ReadToEnd();
                sr.Dispose();
                ws.Close();
                return rd;
            }
            catch
            {
                Console.WriteLine("＊エラー：「" + URL + "」をダウンロードできません。");
                return "";
            }
        }

    }
}
