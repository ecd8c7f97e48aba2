/*
 * Runs the command-line entry point through Stand.Cli for each platform key, "B", "Q" and "1", and
 * checks the exit code and the printed text. All platforms serve the same share: big.bin at the
 * root, and docs holding readme.txt and sub/mid.dat. Exit code 0 means success, 1 a service error
 * such as a wrong code, and 2 a usage error.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace YunXLite.Tests
{
    public class CliTests
    {
        [Theory, InlineData("B"), InlineData("Q"), InlineData("1")]
        public void Lists_the_share_tree(string platform)
        {
            string output;
            // The share link and its extraction code are passed as two separate arguments.
            Assert.Equal(0, Stand.Cli(out output, Stand.Link(platform), Stand.Code, "--recursive"));
            // Carriage returns are removed so the tree matches on any line ending. Each level
            // indents two spaces, and each folder's entries are listed under it.
            Assert.Contains("[DIR ] docs\n  [DIR ] sub\n    [FILE] mid.dat  (600 KB)\n  [FILE] readme.txt  (15 B)\n[FILE] big.bin  (1.5 MB)", output.Replace("\r", ""));
            // Five items: two folders and three files.
            Assert.Contains("共 5 项", output);
        }

        [Theory, InlineData("B"), InlineData("Q"), InlineData("1")]
        public void Downloads_every_file_into_the_share_layout_and_leaves_no_saved_copy(string platform)
        {
            string dir = Stand.NewDir(), output;
            // StubOutput is cleared under its lock, so the "copies" line read afterwards belongs
            // to this run.
            lock (Stand.StubOutput) Stand.StubOutput.Clear();
            Assert.Equal(0, Stand.Cli(out output, Stand.Link(platform), Stand.Code, "--recursive", "--download", "--out", dir, "--threads", "8"));
            Assert.Contains("完成：成功 3 个，失败 0 个", output);
            Stand.AssertHolds(dir, "", "big.bin", "docs/readme.txt", "docs/sub/mid.dat");
            // The last "copies" line must end in " 0" for the B and Q platforms; the 123 platform
            // skips this check.
            if (platform != "1") lock (Stand.StubOutput) Assert.EndsWith(" 0", Stand.StubOutput.Last(l => l.StartsWith("copies")));
        }

        [Fact]
        public void Downloads_in_a_single_stream_with_one_thread()
        {
            string dir = Stand.NewDir(), output;
            // Here the code travels as a ?pwd= query on the link instead of a separate argument,
            // and no --recursive flag is given, so only the root file is fetched.
            Assert.Equal(0, Stand.Cli(out output, Stand.Link("1") + "?pwd=" + Stand.Code, "--download", "--out", dir, "--threads", "1"));
            Stand.AssertHolds(dir, "", "big.bin");
            // After a one-thread download, no .part.meta file is left behind.
            Assert.False(File.Exists(Path.Combine(dir, "big.bin.part.meta")));
        }

        [Theory, InlineData("B"), InlineData("Q"), InlineData("1")]
        public void Prints_a_direct_link_that_serves_the_file(string platform)
        {
            string output;
            Assert.Equal(0, Stand.Cli(out output, Stand.Link(platform), Stand.Code, "--url"));
            string[] lines = output.Replace("\r", "").Trim().Split('\n');
            // The second-to-last output line names the file, and the last line is the link itself.
            Assert.Equal("直链（big.bin）：", lines[lines.Length - 2]);
            Dictionary<string, string> login = new Dictionary<string, string> { { "Cookie", "BDUSS=tester; __puus=tester" } };
            // The printed link is fetched with a login cookie header, and the bytes must equal the
            // fixture's big.bin.
            Assert.Equal(File.ReadAllBytes(Path.Combine(Stand.Share, "big.bin")), Stand.Fetch(Http.Create(lines[lines.Length - 1], login, false)));
        }

        [Theory, InlineData("B", "百度网盘：提取码错误"), InlineData("Q", "夸克网盘：提取码错误"), InlineData("1", "123 云盘：分享提取码错误")]
        public void A_wrong_code_exits_1_with_the_service_message(string platform, string message)
        {
            string output;
            // The wrong code "bad1" must exit with 1 and print the service's own message after
            // "ERROR: ".
            Assert.Equal(1, Stand.Cli(out output, Stand.Link(platform), "bad1"));
            Assert.Contains("ERROR: " + message, output);
        }

        [Fact]
        public void Check_reports_each_account()
        {
            string output;
            // --check needs no link and reports one line per account.
            Assert.Equal(0, Stand.Cli(out output, "--check"));
            Assert.Contains("百度：OK（baidu_tester）", output);
            Assert.Contains("夸克：OK（quark_tester）", output);
            Assert.Contains("123：OK（u123_tester）", output);
        }

        [Fact]
        public void Usage_errors_exit_2()
        {
            string output;
            Assert.Equal(2, Stand.Cli(out output));
            Assert.Contains("用法：", output);
            // An unknown option, a thread count of 1025, and a link the program cannot recognize
            // must each exit with 2.
            Assert.Equal(2, Stand.Cli(out output, Stand.Link("1"), "--bogus"));
            Assert.Equal(2, Stand.Cli(out output, Stand.Link("1"), "--threads", "1025"));
            Assert.Equal(2, Stand.Cli(out output, "https://example.com/s/abc"));
            Assert.Contains("无法识别分享链接", output);
        }
    }
}
