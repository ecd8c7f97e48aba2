/*
 * Drives the main Window through the Window helper, after seeding settings with Stand.Config. The
 * tests cover startup state, parsing, browsing, downloads, cancel and resume, a failed update
 * check, save-folder persistence, thread choice, the account dialog and the banner. Most steps
 * wait on the status text or the listed names, because parsing and downloading finish after the
 * click returns. Window.Do is used both to touch controls and to wait for posted work.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace YunXLite.Tests
{
    public class GuiTests
    {
        [Fact]
        public void Start_shows_the_last_link_save_folder_threads_banner_and_accounts()
        {
            // Settings are given as key=value strings. AdSlides holds slides separated by ";;",
            // each written as text|link, and the banner starts on the first slide.
            Stand.Config(false, "LastLink=https://pan.quark.cn/s/s1", "SaveDir=/tmp/yunx-save", "DownloadThreads=64", "AdSlides=甲|https://a.example;;乙|https://b.example");
            using (Window w = new Window())
            {
                Assert.Equal("https://pan.quark.cn/s/s1", w.Text("linkBox"));
                Assert.Equal("/tmp/yunx-save", w.Text("dirBox"));
                Assert.Equal("64", w.Text("threadsBox"));
                Assert.Equal("甲", Window.Field<Label>(w.Get<AdBanner>("adBanner"), "textLabel").Text);
                // The default seeded settings have all three logins configured.
                Assert.Equal("账户  百度：已配置   夸克：已配置   123：已配置", w.Text("accountLabel"));
            }
        }

        /// <summary>
        /// The Quark case presses Enter in the link box instead of clicking the button. The
        /// expected status title differs per platform.
        /// </summary>
        [Theory, InlineData("B", false, "百度网盘", "/docs"), InlineData("Q", true, "夸克网盘", "s1"), InlineData("1", false, "123 云盘", "docs")]
        public void Parse_lists_the_share_root(string platform, bool enter, string name, string title)
        {
            Stand.Config(false);
            using (Window w = new Window())
            {
                w.SetText("linkBox", Stand.Link(platform) + " 提取码：" + Stand.Code);
                if (enter) Window.Raise(w.Get<Control>("linkBox"), "OnKeyDown", new KeyEventArgs(Keys.Enter));
                else w.Click("parseBtn");
                // The two items are the docs folder and big.bin.
                w.WaitStatus("解析成功：" + title + "（2 项）");
                Assert.Equal("平台：" + name, w.Text("platformLabel"));
                // Folders carry a trailing backslash and are listed before files.
                Assert.Equal(new[] { "docs\\", "big.bin" }, w.Names());
            }
        }

        [Fact]
        public void Parse_errors_leave_the_previous_share_browsable()
        {
            Stand.Config(false);
            using (Window w = new Window())
            {
                // An empty link only sets the status. An unrecognized link opens a "提示" message
                // box instead.
                w.SetText("linkBox", "");
                w.Click("parseBtn");
                w.WaitStatus("请先粘贴分享链接");
                w.SetText("linkBox", "https://example.com/s/abc");
                w.Click("parseBtn");
                Window.Close(Window.Dialog("提示"));

                w.Parse(Stand.Link("1"), Stand.Code);
                // A wrong code after a successful parse shows a failure dialog. The earlier
                // listing must stay browsable.
                w.SetText("pwdBox", "bad1");
                w.Click("parseBtn");
                Window.Close(Window.Dialog("解析失败"));
                Assert.Equal("解析失败：123 云盘：分享提取码错误", w.Status);
                w.DoubleClick("docs\\");
                w.WaitNames("sub\\", "readme.txt");
            }
        }

        [Fact]
        public void Browse_enters_folders_goes_up_and_refreshes()
        {
            Stand.Config(false);
            using (Window w = new Window())
            {
                w.Parse(Stand.Link("B"), Stand.Code);
                w.DoubleClick("docs\\");
                w.WaitNames("sub\\", "readme.txt");
                w.DoubleClick("sub\\");
                w.WaitNames("mid.dat");
                Assert.Equal("根目录 / docs / sub", w.Text("crumbLabel"));
                // The status is cleared first, so the wait sees the refresh's own message rather
                // than an older one.
                w.SetText("statusLabel", "");
                w.Click("refreshBtn");
                w.WaitStatus("共 1 项");
                w.Click("backBtn");
                w.WaitNames("sub\\", "readme.txt");
                Assert.Equal("根目录 / docs", w.Text("crumbLabel"));
                w.Click("backBtn");
                w.WaitNames("docs\\", "big.bin");
                w.Click("backBtn");
                // Going back from the share root reports this status instead of moving.
                w.WaitStatus("已在分享根目录");

                // A folder gone by the time it is opened leaves the shown folder the current one.
                Directory.CreateDirectory(Path.Combine(Stand.Shares, "gone", "docs", "sub"));
                File.WriteAllText(Path.Combine(Stand.Shares, "gone", "docs", "a.txt"), "a");
                w.Parse(Stand.Link("1").Replace("s1", "gone"), "");
                w.DoubleClick("docs\\");
                w.WaitNames("sub\\", "a.txt");
                Directory.Delete(Path.Combine(Stand.Shares, "gone", "docs", "sub"));
                w.DoubleClick("sub\\");
                Window.Close(Window.Dialog("读取目录失败"));
                w.Click("refreshBtn");
                w.WaitNames("a.txt");
            }
        }

        [Theory, InlineData("B"), InlineData("Q"), InlineData("1")]
        public void Download_checked_files_and_folders_keeps_the_layout(string platform)
        {
            // Config returns the save folder that the downloads below write into.
            string save = Stand.Config(false);
            using (Window w = new Window())
            {
                w.Parse(Stand.Link(platform), Stand.Code);
                // A checked folder plus a checked file come to three files, and the folder layout
                // is kept under the save folder.
                w.Check("docs\\");
                w.Check("big.bin");
                w.Click("downloadBtn");
                w.WaitStatus("下载完成：3 个文件");
                Stand.AssertHolds(save, "", "big.bin", "docs/readme.txt", "docs/sub/mid.dat");
            }
        }

        [Fact]
        public void Download_a_highlighted_row_and_a_double_clicked_file()
        {
            string save = Stand.Config(false);
            using (Window w = new Window())
            {
                w.Parse(Stand.Link("1"), Stand.Code);
                // A highlighted row without a checkbox also counts. Double-clicking a file
                // downloads it on its own, so docs/sub is never created.
                w.Select("big.bin");
                w.Click("downloadBtn");
                w.WaitStatus("下载完成：1 个文件");
                w.DoubleClick("docs\\");
                w.WaitNames("sub\\", "readme.txt");
                w.DoubleClick("readme.txt");
                w.WaitStatus("下载完成：1 个文件");
                Stand.AssertHolds(save, "", "big.bin", "docs/readme.txt");
                Assert.False(Directory.Exists(Path.Combine(save, "docs", "sub")));
            }
        }

        [Fact]
        public void Download_all_takes_every_item_of_the_current_folder()
        {
            string save = Stand.Config(false);
            using (Window w = new Window())
            {
                w.Parse(Stand.Link("Q"), Stand.Code);
                w.DoubleClick("docs\\");
                w.WaitNames("sub\\", "readme.txt");
                // allBtn takes only the current folder's items, but keeps their docs/ prefix on
                // disk.
                w.Click("allBtn");
                w.WaitStatus("下载完成：2 个文件");
                Stand.AssertHolds(save, "", "docs/readme.txt", "docs/sub/mid.dat");
                Assert.False(File.Exists(Path.Combine(save, "big.bin")));
            }
        }

        [Fact]
        public void Cancel_stops_the_transfer_and_a_second_run_completes()
        {
            string save = Stand.Config(true, "DownloadThreads=4");
            using (Window w = new Window())
            {
                w.Parse(Stand.Link("1"), Stand.Code);
                w.Check("big.bin");
                w.Click("downloadBtn");
                // The test waits until the speed label shows a percent, so the cancel lands
                // mid-transfer.
                Stand.WaitFor(delegate { return w.Text("speedLabel").Contains("%"); }, "progress");
                w.Click("cancelBtn");
                w.WaitStatus("已取消下载");
                string part = Path.Combine(save, "big.bin.part");
                // A cancelled run leaves the .part.meta file and no final file. The second run
                // finishes and removes the .part file.
                Assert.True(File.Exists(part + ".meta"));
                Assert.False(File.Exists(Path.Combine(save, "big.bin")));
                w.Click("downloadBtn");
                w.WaitStatus("下载完成：1 个文件");
                Stand.AssertHolds(save, "", "big.bin");
                Assert.False(File.Exists(part));
            }
        }

        [Fact]
        public void A_failed_update_check_names_the_configured_site()
        {
            // A free port has nothing listening, so the check fails with the no-connection
            // message. The dialog puts the message and the configured site on separate lines.
            string site = "http://127.0.0.1:" + Stand.FreePort() + "/";
            Stand.Config(false, "UpdateUrl=" + site);
            using (Window w = new Window())
            {
                w.Click("updateLink");
                Form box = Window.Dialog("检查更新");
                Assert.Equal("检查更新失败：无法连接更新服务器\r\n更新目录：" + site, Window.Field<string>(box, "msgbox_text"));
                Window.Close(box);
            }
        }

        [Fact]
        public void Save_folder_is_kept_on_leave_and_close_and_opened_in_explorer()
        {
            Stand.Config(false);
            string typed = Path.Combine(Stand.NewDir(), "typed"), closing = Path.Combine(Stand.NewDir(), "closing");
            // The repository's stubs folder goes first on PATH, using the ':' separator, so the
            // folder-open command is looked up there first.
            Environment.SetEnvironmentVariable("PATH", Path.Combine(Stand.Repo, "stubs") + ":" + Environment.GetEnvironmentVariable("PATH"));
            using (Window w = new Window())
            {
                w.SetText("dirBox", typed);
                // Leave is raised directly to save the typed folder without moving focus.
                Window.Raise(w.Get<Control>("dirBox"), "OnLeave", EventArgs.Empty);
                // Read once the posted Leave has run: a read while the form writes the file makes that write fail.
                Window.Do(delegate { return 0; });
                Assert.Equal(typed, AppConfig.Load().SaveDir);
                // Opening a folder that does not exist must create it, and the topmost form's
                // title must not be the open-failure message.
                w.Click("openDirBtn");
                Stand.WaitFor(delegate { return Directory.Exists(typed); }, "folder made for explorer");
                Assert.DoesNotContain("打开目录失败", Window.Do(delegate { return Application.OpenForms[Application.OpenForms.Count - 1].Text; }));
                // The last typed folder is never confirmed with Leave. It must still be saved when
                // the window is disposed.
                w.SetText("dirBox", closing);
            }
            Assert.Equal(closing, AppConfig.Load().SaveDir);
        }

        [Fact]
        public void Thread_choice_is_saved_and_used_by_the_next_download()
        {
            Stand.Config(false);
            using (Window w = new Window())
            {
                ComboBox threads = w.Get<ComboBox>("threadsBox");
                // Index 1 maps to 4 threads, and the choice is saved as soon as it changes.
                Window.Do(delegate { threads.SelectedIndex = 1; return 0; });
                Assert.Equal(4, AppConfig.Load().DownloadThreads);
                w.Parse(Stand.Link("1"), Stand.Code);
                w.Check("big.bin");
                w.Click("downloadBtn");
                w.WaitStatus("下载完成");
                // Statuses is read under its lock and must include the start message with the
                // chosen thread count.
                lock (w.Statuses) Assert.Contains("开始下载（4 线程）：big.bin", w.Statuses);
            }
        }

        [Fact]
        public void Account_dialog_saves_the_logins_and_updates_the_account_line()
        {
            // All three logins are emptied first, so the account line starts as not logged in.
            Stand.Config(false, "BaiduCookie=", "QuarkCookie=", "Pan123Token=");
            using (Window w = new Window())
            {
                Assert.Equal("账户  百度：未登录   夸克：未登录   123：未登录", w.Text("accountLabel"));
                w.Click("accountBtn");
                Form dlg = Window.Dialog("账号 / 登录");
                Window.Do(delegate
                {
                    Window.Field<TextBox>(dlg, "baiduBox").Text = "BDUSS=me";
                    Window.Field<TextBox>(dlg, "quarkBox").Text = "__puus=me";
                    Window.Field<TextBox>(dlg, "tokenBox").Text = "tok";
                    return 0;
                });
                // The dialog's accept button is clicked by raising OnClick on it.
                Window.Raise((Control)dlg.AcceptButton, "OnClick", EventArgs.Empty);
                Stand.WaitFor(delegate { return w.Text("accountLabel") == "账户  百度：已配置   夸克：已配置   123：已配置"; }, "account line");
                AppConfig cfg = AppConfig.Load();
                Assert.Equal(new[] { "BDUSS=me", "__puus=me", "tok" }, new[] { cfg.BaiduCookie, cfg.QuarkCookie, cfg.Pan123Token });
            }
        }

        [Fact]
        public void Banner_rotates_its_slides_and_a_click_opens_the_link()
        {
            Stand.Config(false, "AdSlides=甲|https://a.example;;乙|https://b.example");
            using (Window w = new Window())
            {
                Label text = Window.Field<Label>(w.Get<AdBanner>("adBanner"), "textLabel");
                // The test waits until the banner has rotated to its second slide, then clicks
                // that slide's text.
                Stand.WaitFor(delegate { return Window.Do(delegate { return text.Text; }) == "乙"; }, "second slide");
                Window.Raise(text, "OnClick", EventArgs.Empty);
                // Mono has no browser to hand the link to: the banner's own message box is the end.
                Window.Close(Window.Dialog("提示"));
            }
        }
    }
}
