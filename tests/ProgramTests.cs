/*
 * Runs the program's Main in a fresh temporary folder with console output captured, and checks the
 * messages and files it leaves behind. The WikiStandIn listener either serves the build output's
 * wiki folder on one free port or is absent. The static constructor points http_proxy at that port
 * before any test runs. Run restores the current folder and console in finally and closes the
 * listener, so each run starts from the same state.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace alvedor.Tests
{
    // One class, so that the tests, which share the console, the current folder and the proxy, run one at a time.
    public class ProgramTests
    {
        /// <summary>
        /// Chosen once for the whole test run, so every Run call and the proxy setting agree on one
        /// port.
        /// </summary>
        private static readonly int proxyPort = FreePort();
        private const string csvHeader = "XMLファイル名,ダウンロード元URL,string要素数\r\n";
        private const string pages = "http://www31.atwiki.jp/stalker_cs/pages/";

        static ProgramTests()
        {
            // Read once, at the first download: every run goes through this port.
            Environment.SetEnvironmentVariable("http_proxy", "http://127.0.0.1:" + proxyPort);
        }
        private static int FreePort()
        {
            // Binding port 0 lets the operating system pick an unused port, which is read back and
            // then released for the listener.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }
        // Runs the program in a fresh folder, with the wiki stand-in serving stubs/wiki on the proxy port, or nothing listening there.
        private static string Run(bool wikiUp, out string folder)
        {
            folder = Directory.CreateTempSubdirectory("alvedor").FullName;
            string startFolder = Environment.CurrentDirectory;
            TextWriter startOut = Console.Out;
            StringWriter output = new StringWriter();
            // With wikiUp false nothing listens on the port, so every download through the proxy
            // fails.
            HttpListener wiki = wikiUp ? WikiStandIn.Program.Start(proxyPort, Path.Combine(AppContext.BaseDirectory, "wiki")) : null;
            try
            {
                Environment.CurrentDirectory = folder;
                Console.SetOut(output);
                Program.Main(new string[0]);
            }
            finally
            {
                // Closing the listener makes GetContext throw in Serve, which ends its loop.
                Console.SetOut(startOut);
                Environment.CurrentDirectory = startFolder;
                wiki?.Close();
            }
            return output.ToString();
        }

        [Fact]
        public void WritesTranslatedStringTables()
        {
            string output = Run(true, out string folder);
            // Single requires exactly one console line ending in the file name.
            Assert.Single(output.Split(Environment.NewLine), line => line.EndsWith("(st_items.xml)"));
            Assert.Equal("<?xml version=\"1.0\" encoding=\"UTF-8\" ?>\r\n<string_table>\r\n"
                + "\t<string id=\"wpn_knife\">\r\n\t\t<text>ナイフ</text>\r\n\t</string>\r\n"
                + "\t<string id=\"wpn_knife_descr\">\r\n\t\t<text>頼れるナイフ。 いつでも役に立つ。</text>\r\n\t</string>\r\n"
                + "\t<string id=\"wpn_binoc\">\r\n\t\t<text>Binoculars</text>\r\n\t</string>\r\n"
                + "</string_table>\r\n",
                File.ReadAllText(Path.Combine(folder, "eng_new", "st_items.xml")));
        }

        [Fact]
        public void WritesSummary()
        {
            Run(true, out string folder);
            // Pages that failed to download or held no strings are still listed, with a count of
            // 0.
            Assert.Equal(csvHeader
                + "st_items.xml," + pages + "15.html,3\r\n"
                + "ui_st_mm.xml," + pages + "16.html,2\r\n"
                + "st_empty.xml," + pages + "17.html,0\r\n"
                + "st_missing.xml," + pages + "99.html,0\r\n"
                + "a.xml/../../b," + pages + "16.html,2\r\n",
                File.ReadAllText(Path.Combine(folder, "DownloadedPages.csv")));
        }

        [Fact]
        public void ReportsEachProblemAndGoesOn()
        {
            string output = Run(true, out string folder);
            Assert.Contains("＊エラー：「" + pages + "99.html」をダウンロードできません。", output);
            Assert.Contains("(st_empty.xml)" + Environment.NewLine + "＊エラー：Wikiウェブページを解析できないか（問題あり）、string要素が存在しません（問題なし）。", output);
            Assert.Contains("＊エラー：「eng_new/a.xml/../../b」を保存できません。", output);
            // eng_new/a.xml/../../b would resolve to b in the run folder, so these checks show
            // that no such file and no extra folder were made.
            Assert.Equal(new[] { Path.Combine(folder, "DownloadedPages.csv") }, Directory.GetFiles(folder));
            Assert.Equal(new[] { Path.Combine(folder, "eng_new") }, Directory.GetDirectories(folder));

            // A second run with nothing listening fails at the index page, leaving only the header
            // in the CSV.
            output = Run(false, out folder);
            Assert.Contains("＊エラー：「" + pages + "14.html」をダウンロードできません。", output);
            Assert.Contains("＊エラー：Wikiインデックスページを解析できません。", output);
            Assert.Equal(csvHeader, File.ReadAllText(Path.Combine(folder, "DownloadedPages.csv")));
        }
    }
}
