/*
 * A WinForms window for browsing cloud-drive share links and downloading their files. A parsed
 * link yields an IShareApi, and directories are listed through it on background threads started by
 * RunAsync. The nav stack tracks the open folder and listedNav restores it when a listing fails.
 * Downloads run one file at a time on a dedicated thread that a DownloadJob can abort, and an
 * update checker can download, stage and restart the program. The flags busy, downloadThread and
 * updateApplying keep listing, downloading and updating from overlapping. Every result from a
 * worker thread reaches the controls through BeginInvoke.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace YunXLite
{
    public sealed class MainForm : Form
    {
        /// <summary>
        /// Loaded once here. Each setting the user changes is written back at once through
        /// SaveQuiet.
        /// </summary>
        private readonly AppConfig cfg;
        /// <summary>
        /// Navigation stack. nav[0] is the share root and holds the root fid. Each later entry is a
        /// folder that was entered, and the last entry is the folder being listed. EnterDir and
        /// GoUp change it before the listing finishes.
        /// </summary>
        private readonly List<NavEntry> nav = new List<NavEntry>();
        /// <summary>The nav of the folder the list shows; a failed listing puts nav back to it.</summary>
        private List<NavEntry> listedNav = new List<NavEntry>();
        /// <summary>
        /// Stays null until a parse succeeds. LoadCurrentDir, GoUp and StartDownload all return
        /// early while it is null.
        /// </summary>
        private IShareApi api;
        /// <summary>
        /// Set by RunAsync on the UI thread and cleared only in its BeginInvoke callback, so only
        /// one parse or listing runs at a time.
        /// </summary>
        private bool busy;

        private Panel topPanel, bottomPanel, centerPanel;
        private TextBox linkBox, pwdBox, dirBox;
        private Button parseBtn, accountBtn, backBtn, refreshBtn, downloadBtn, allBtn, cancelBtn, browseBtn, openDirBtn;
        private LinkLabel updateLink;
        private Panel adHost;
        private AdBanner adBanner;
        private Label platformLabel, accountLabel, crumbLabel, statusLabel, speedLabel;
        private ListView listView;
        private ProgressBar progressBar;
        private ComboBox threadsBox;
        /// <summary>
        /// Non-null for the whole life of a download batch and reset only by UiFinish. Other
        /// actions test it to mean "a download is running".
        /// </summary>
        private Thread downloadThread;
        /// <summary>
        /// Written on the UI thread by the cancel button and by form closing. Read on the download
        /// thread between files and by the planner's cancel predicate, which is why it is volatile.
        /// </summary>
        private volatile bool downloadCancelAll;
        /// <summary>
        /// True from the start of an update check until its result is handled. It stays true while
        /// a found update is being applied.
        /// </summary>
        private volatile bool updateChecking;
        /// <summary>
        /// Set once a newer version starts downloading. It blocks parsing and downloading until the
        /// update fails.
        /// </summary>
        private volatile bool updateApplying;
        /// <summary>
        /// Guards activeJob, which the download thread swaps for each file while the UI thread may
        /// call Abort on it at any moment.
        /// </summary>
        private readonly object jobLock = new object();
        private DownloadJob activeJob;
        /// <summary>The save folder of the running batch, named in its completion message.</summary>
        private string downloadDir;

        /// <summary>
        /// Must list the same values in the same order as the threadsBox items, because
        /// ThreadsIndex turns a saved count into a combo index with it.
        /// </summary>
        private static readonly int[] ThreadOptions = { 1, 4, 8, 16, 32, 64, 128, 256, 512, 1024 };

        public MainForm()
        {
            cfg = AppConfig.Load();
            Text = "晨光网盘提速工具 v" + AppInfo.Version;
            Font = new Font("Microsoft YaHei UI", 9F);
            ClientSize = new Size(800, 350);
            MinimumSize = new Size(816, 389);
            StartPosition = FormStartPosition.CenterScreen;
            // If the icon cannot be extracted, the exception is swallowed and the window keeps its
            // default icon.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            // Layout is computed from the 800x350 design size in 96-DPI pixels. AutoScaleMode.Dpi
            // scales it afterwards, and anchors keep it right when the window is resized.
            int w = ClientSize.Width;
            int h = ClientSize.Height;

            topPanel = new Panel();
            topPanel.Dock = DockStyle.Top;
            topPanel.Height = 64;
            topPanel.BackColor = Color.FromArgb(250, 250, 250);
            topPanel.Size = new Size(w, 64);

            Label linkLbl = new Label();
            linkLbl.Text = "分享链接：";
            linkLbl.Location = new Point(12, 11);
            linkLbl.Size = new Size(76, 20);
            linkLbl.AutoSize = false;
            topPanel.Controls.Add(linkLbl);

            // Controls on the link row are placed right to left: 12 px margin, then a 6 px gap
            // between each pair. At w=800 the account button starts at 708, the parse button at
            // 638, the code box at 576 and its label at 522. The link box then gets 522-94-8 = 420
            // px.
            int accountBtnW = 80, parseBtnW = 64, pwdBoxW = 56, pwdLblW = 48;
            int accountBtnLeft = w - 12 - accountBtnW;
            int parseBtnLeft = accountBtnLeft - 6 - parseBtnW;
            int pwdBoxLeft = parseBtnLeft - 6 - pwdBoxW;
            int pwdLblLeft = pwdBoxLeft - 6 - pwdLblW;
            int linkBoxLeft = 94;
            linkBox = new TextBox();
            linkBox.BorderStyle = BorderStyle.FixedSingle;
            linkBox.Location = new Point(linkBoxLeft, 9);
            linkBox.Size = new Size(pwdLblLeft - linkBoxLeft - 8, 24);
            linkBox.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            topPanel.Controls.Add(linkBox);

            Label pwdLbl = new Label();
            pwdLbl.Text = "提取码";
            pwdLbl.Location = new Point(pwdLblLeft, 11);
            pwdLbl.Size = new Size(pwdLblW, 20);
            topPanel.Controls.Add(pwdLbl);

            pwdBox = new TextBox();
            pwdBox.BorderStyle = BorderStyle.FixedSingle;
            pwdBox.Location = new Point(pwdBoxLeft, 9);
            pwdBox.Size = new Size(pwdBoxW, 24);
            pwdBox.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            topPanel.Controls.Add(pwdBox);

            parseBtn = new Button();
            parseBtn.Text = "解析";
            parseBtn.Location = new Point(parseBtnLeft, 9);
            parseBtn.Size = new Size(parseBtnW, 24);
            parseBtn.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            MakePrimary(parseBtn);
            topPanel.Controls.Add(parseBtn);

            accountBtn = new Button();
            accountBtn.Text = "账号 / 登录";
            accountBtn.Location = new Point(accountBtnLeft, 9);
            accountBtn.Size = new Size(accountBtnW, 24);
            accountBtn.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            topPanel.Controls.Add(accountBtn);

            platformLabel = new Label();
            platformLabel.Text = "平台：未识别";
            platformLabel.Location = new Point(12, 38);
            platformLabel.AutoSize = true;
            platformLabel.Font = new Font(Font, FontStyle.Bold);
            topPanel.Controls.Add(platformLabel);

            int updLinkW = 84;
            // The update link is pinned 12 px from the right edge. The account label fills the
            // space before it: at w=800 it is 704-116-8 = 580 px wide, and AutoEllipsis cuts off
            // longer text.
            int updLinkLeft = w - 12 - updLinkW;
            accountLabel = new Label();
            accountLabel.Location = new Point(116, 38);
            accountLabel.Size = new Size(updLinkLeft - 116 - 8, 18);
            accountLabel.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            accountLabel.AutoSize = false;
            accountLabel.AutoEllipsis = true;
            accountLabel.ForeColor = Color.DimGray;
            topPanel.Controls.Add(accountLabel);

            updateLink = new LinkLabel();
            updateLink.Text = "检查更新";
            updateLink.Location = new Point(updLinkLeft, 37);
            updateLink.Size = new Size(updLinkW, 20);
            updateLink.TextAlign = ContentAlignment.MiddleRight;
            updateLink.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            updateLink.LinkBehavior = LinkBehavior.HoverUnderline;
            updateLink.LinkColor = Color.FromArgb(47, 111, 237);
            updateLink.Click += delegate { StartUpdateCheck(true); };
            topPanel.Controls.Add(updateLink);

            ToolTip updateTip = new ToolTip();
            updateTip.SetToolTip(updateLink, "自动检查并安装新版本（" + cfg.UpdateUrl + "）");
            updateTip.SetToolTip(platformLabel, "晨光网盘提速工具 v" + AppInfo.Version);

            // 底部区：控件 + 广告区
            Panel bottomHost = new Panel();
            // Its 150 px height is the 90 px control panel plus the 60 px banner placed under it.
            bottomHost.Dock = DockStyle.Bottom;
            bottomHost.Height = 150;
            bottomHost.Size = new Size(w, 150);

            bottomPanel = new Panel();
            bottomPanel.Location = new Point(0, 0);
            bottomPanel.Size = new Size(w, 90);
            bottomPanel.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            bottomPanel.BackColor = Color.FromArgb(250, 250, 250);
            bottomHost.Controls.Add(bottomPanel);

            Label dirLbl = new Label();
            dirLbl.Text = "保存目录：";
            dirLbl.Location = new Point(12, 7);
            dirLbl.Size = new Size(76, 20);
            dirLbl.AutoSize = false;
            bottomPanel.Controls.Add(dirLbl);

            int browseBtnW = 80, openDirBtnW = 70;
            // At w=800 the right slot starts at 708 and the left slot at 638, so the folder box is
            // 638-94-8 = 536 px wide. The browse button takes the 70 px left slot and the
            // open-folder button takes the 80 px right slot.
            int browseBtnLeft = w - 12 - browseBtnW;
            int openBtnLeft = browseBtnLeft - 6 - openDirBtnW;
            int dirBoxLeft = 94;
            dirBox = new TextBox();
            dirBox.BorderStyle = BorderStyle.FixedSingle;
            dirBox.Location = new Point(dirBoxLeft, 5);
            dirBox.Size = new Size(openBtnLeft - dirBoxLeft - 8, 24);
            dirBox.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            dirBox.Text = cfg.SaveDir;
            bottomPanel.Controls.Add(dirBox);

            browseBtn = new Button();
            browseBtn.Text = "浏览…";
            browseBtn.Location = new Point(openBtnLeft, 5);
            browseBtn.Size = new Size(openDirBtnW, 24);
            browseBtn.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            bottomPanel.Controls.Add(browseBtn);

            openDirBtn = new Button();
            openDirBtn.Text = "打开目录";
            openDirBtn.Location = new Point(browseBtnLeft, 5);
            openDirBtn.Size = new Size(browseBtnW, 24);
            openDirBtn.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            bottomPanel.Controls.Add(openDirBtn);

            downloadBtn = new Button();
            downloadBtn.Text = "下载选中";
            downloadBtn.Location = new Point(12, 36);
            downloadBtn.Size = new Size(88, 24);
            MakePrimary(downloadBtn);
            bottomPanel.Controls.Add(downloadBtn);

            allBtn = new Button();
            allBtn.Text = "全部下载";
            allBtn.Location = new Point(104, 36);
            allBtn.Size = new Size(80, 24);
            bottomPanel.Controls.Add(allBtn);

            cancelBtn = new Button();
            cancelBtn.Text = "取消";
            cancelBtn.Location = new Point(188, 36);
            cancelBtn.Size = new Size(56, 24);
            cancelBtn.Enabled = false;
            bottomPanel.Controls.Add(cancelBtn);

            int speedLblW = 150;
            int speedLblLeft = w - 12 - speedLblW;
            speedLabel = new Label();
            speedLabel.Location = new Point(speedLblLeft, 39);
            speedLabel.Size = new Size(speedLblW, 18);
            speedLabel.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            speedLabel.TextAlign = ContentAlignment.MiddleRight;
            speedLabel.ForeColor = Color.FromArgb(47, 111, 237);
            bottomPanel.Controls.Add(speedLabel);

            Label threadsLbl = new Label();
            threadsLbl.Text = "加速线程";
            threadsLbl.Location = new Point(252, 38);
            threadsLbl.AutoSize = true;
            bottomPanel.Controls.Add(threadsLbl);

            threadsBox = new ComboBox();
            threadsBox.DropDownStyle = ComboBoxStyle.DropDownList;
            threadsBox.Location = new Point(308, 38);
            threadsBox.Size = new Size(56, 24);
            threadsBox.Items.AddRange(new object[] { "1", "4", "8", "16", "32", "64", "128", "256", "512", "1024" });
            // If the saved thread count is not one of ThreadOptions, index 3 is selected, which is
            // 16.
            threadsBox.SelectedIndex = ThreadsIndex(cfg.DownloadThreads);
            bottomPanel.Controls.Add(threadsBox);
            // Attached only after SelectedIndex is set above, so the initial selection does not
            // save the config again.
            threadsBox.SelectedIndexChanged += delegate
            {
                cfg.DownloadThreads = ThreadsValue();
                cfg.SaveQuiet();
            };

            int progressLeft = 372;
            progressBar = new ProgressBar();
            progressBar.Location = new Point(progressLeft, 40);
            // Spans from x=372 to 8 px before the speed label. At w=800 the label starts at 638,
            // so the bar is 258 px wide.
            progressBar.Size = new Size(speedLblLeft - 8 - progressLeft, 16);
            progressBar.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            progressBar.Minimum = 0;
            // A range of 0..1000 gives tenth-of-a-percent resolution. The progress callbacks write
            // percent × 10.
            progressBar.Maximum = 1000;
            bottomPanel.Controls.Add(progressBar);

            statusLabel = new Label();
            statusLabel.Location = new Point(12, 67);
            statusLabel.Size = new Size(w - 24, 18);
            statusLabel.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            statusLabel.AutoEllipsis = true;
            statusLabel.ForeColor = Color.DimGray;
            bottomPanel.Controls.Add(statusLabel);

            // 广告横幅：底部 60px
            adHost = new Panel();
            adHost.Location = new Point(0, 90);
            adHost.Size = new Size(w, 60);
            adHost.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            adHost.BackColor = Color.FromArgb(26, 38, 58);
            bottomHost.Controls.Add(adHost);
            adBanner = new AdBanner();
            adBanner.Dock = DockStyle.Fill;
            adHost.Controls.Add(adBanner);
            adBanner.SetSlides(cfg.AdSlides);

            centerPanel = new Panel();
            centerPanel.Dock = DockStyle.Fill;
            centerPanel.Size = new Size(w, h - 64 - 150);

            Panel navBar = new Panel();
            navBar.Dock = DockStyle.Top;
            navBar.Height = 30;
            centerPanel.Controls.Add(navBar);

            backBtn = new Button();
            backBtn.Text = "← 上一级";
            backBtn.Location = new Point(12, 3);
            backBtn.Size = new Size(84, 24);
            navBar.Controls.Add(backBtn);

            crumbLabel = new Label();
            crumbLabel.Location = new Point(102, 6);
            crumbLabel.Size = new Size(w - 102 - 12 - 76, 18);
            crumbLabel.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            crumbLabel.AutoEllipsis = true;
            crumbLabel.ForeColor = Color.FromArgb(60, 60, 60);
            navBar.Controls.Add(crumbLabel);

            refreshBtn = new Button();
            refreshBtn.Text = "刷新";
            refreshBtn.Location = new Point(w - 12 - 76, 3);
            refreshBtn.Size = new Size(76, 24);
            refreshBtn.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            navBar.Controls.Add(refreshBtn);

            listView = new ListView();
            listView.Dock = DockStyle.Fill;
            listView.View = View.Details;
            listView.CheckBoxes = true;
            listView.FullRowSelect = true;
            listView.MultiSelect = true;
            listView.HideSelection = false;
            listView.GridLines = false;
            listView.BorderStyle = BorderStyle.FixedSingle;

            int nameW = w - 24 - 100 - 70 - 4;
            ColumnHeader nameCol = new ColumnHeader(); nameCol.Text = "名称"; nameCol.Width = nameW;
            ColumnHeader sizeCol = new ColumnHeader(); sizeCol.Text = "大小"; sizeCol.TextAlign = HorizontalAlignment.Right; sizeCol.Width = 100;
            ColumnHeader typeCol = new ColumnHeader(); typeCol.Text = "类型"; typeCol.Width = 70;
            listView.Columns.Add(nameCol);
            listView.Columns.Add(sizeCol);
            listView.Columns.Add(typeCol);
            centerPanel.Controls.Add(listView);

            // Brings the Fill-docked list in front of the Top-docked nav bar, so the bar is laid
            // out first and the list takes only the space under it.
            listView.BringToFront();

            // centerPanel is added first and so sits at the front of the z-order. Docking handles
            // the top and bottom panels before it, and the Fill panel gets what remains between
            // them.
            Controls.Add(centerPanel);
            Controls.Add(topPanel);
            Controls.Add(bottomHost);

            parseBtn.Click += delegate { DoParse(); };
            linkBox.KeyDown += delegate(object sender, KeyEventArgs e)
            {
                // SuppressKeyPress stops the Enter key from reaching the single-line box, which
                // would otherwise beep.
                if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; DoParse(); }
            };
            pwdBox.KeyDown += delegate(object sender, KeyEventArgs e)
            {
                if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; DoParse(); }
            };

            accountBtn.Click += delegate
            {
                // The dialog gets the shared cfg. After it closes, the label is rebuilt from
                // whatever credentials cfg now holds.
                using (LoginForm dlg = new LoginForm(cfg))
                {
                    dlg.ShowDialog(this);
                }
                RefreshAccountLabel();
            };

            backBtn.Click += delegate { GoUp(); };
            refreshBtn.Click += delegate { LoadCurrentDir(); };

            downloadBtn.Click += delegate { StartDownloadSelected(); };
            allBtn.Click += delegate { StartDownloadAll(); };
            cancelBtn.Click += delegate
            {
                // The flag stops the loop before the next file and makes the planner stop
                // scanning. Abort interrupts the file already downloading. Both are needed to stop
                // at once.
                downloadCancelAll = true;
                lock (jobLock) { if (activeJob != null) activeJob.Abort(); }
                SetStatus("正在取消下载…");
            };

            browseBtn.Click += delegate
            {
                FolderBrowserDialog dlg = new FolderBrowserDialog();
                dlg.Description = "选择下载保存目录";
                dlg.SelectedPath = dirBox.Text;
                if (dlg.ShowDialog(this) == DialogResult.OK && dlg.SelectedPath.Length > 0)
                {
                    dirBox.Text = dlg.SelectedPath;
                    cfg.SaveDir = dlg.SelectedPath;
                    cfg.SaveQuiet();
                }
            };
            openDirBtn.Click += delegate { OpenSaveDir(); };
            // Only non-empty text is saved. Clearing the box keeps the previous SaveDir in the
            // config.
            dirBox.Leave += delegate
            {
                string d = dirBox.Text.Trim();
                if (d.Length > 0) { cfg.SaveDir = d; cfg.SaveQuiet(); }
            };

            listView.DoubleClick += delegate { OnListDoubleClick(); };
            listView.Resize += delegate { ScaleColumns(); };

            FormClosing += delegate(object sender, FormClosingEventArgs e)
            {
                // Uses the same cancel path as the cancel button, then saves the folder box. The
                // worker threads are background threads, so they do not keep the process alive
                // after the form closes.
                downloadCancelAll = true;
                lock (jobLock) { if (activeJob != null) activeJob.Abort(); }
                dirBox_LeaveSave();
            };

            linkBox.Text = cfg.LastLink;
            RefreshAccountLabel();
            SetStatus("粘贴百度 / 夸克 / 123 分享链接，点「解析」；支持勾选文件夹，下载时保留原目录结构。");
            Load += delegate
            {
                // Runs after DPI scaling. The window can then not shrink below its scaled design
                // size.
                MinimumSize = Size;
                ScaleColumns();
                // Started in Load, so the window handle already exists when the delayed check
                // calls BeginInvoke.
                StartUpdateWorkers();
            };
            // Tells WinForms the layout was written for 96 DPI, so coordinates and sizes are
            // scaled to the screen's DPI.
            this.AutoScaleDimensions = new SizeF(96F, 96F);
            this.AutoScaleMode = AutoScaleMode.Dpi;
        }

        /// <summary>
        /// The size and type columns keep 100/800 and 70/800 of the list's client width, rounded to
        /// the nearest pixel by adding 400 before dividing. At cw=760 that gives 95 and 67, so the
        /// name column gets 760-95-67-4 = 594. The name column is left unchanged if it would be 120
        /// px or less.
        /// </summary>
        private void ScaleColumns()
        {
            if (listView == null) return;
            int cw = listView.ClientSize.Width;
            if (cw <= 0) return;
            int sizeW = (cw * 100 + 400) / 800;
            int typeW = (cw * 70 + 400) / 800;
            listView.Columns[1].Width = sizeW;
            listView.Columns[2].Width = typeW;
            int nameW = cw - sizeW - typeW - 4;
            if (nameW > 120) listView.Columns[0].Width = nameW;
        }

        private static void MakePrimary(Button b)
        {
            b.FlatStyle = FlatStyle.System;
            b.Font = new Font(b.Font, FontStyle.Bold);
        }

        /// <summary>
        /// Reads the displayed text rather than the index. Text that does not parse, or a value
        /// outside 1..1024, gives 16.
        /// </summary>
        private int ThreadsValue()
        {
            int v;
            if (threadsBox != null && int.TryParse(threadsBox.Text, out v) && v >= 1 && v <= 1024) return v;
            return 16;
        }

        private static int ThreadsIndex(int value)
        {
            for (int i = 0; i < ThreadOptions.Length; i++) if (ThreadOptions[i] == value) return i;
            return 3;   // 16 线程
        }

        /// <summary>
        /// Same rule as the folder box's Leave handler: only non-empty trimmed text is saved.
        /// </summary>
        private void dirBox_LeaveSave()
        {
            string d = dirBox.Text.Trim();
            if (d.Length > 0) { cfg.SaveDir = d; cfg.SaveQuiet(); }
        }

        private void SetStatus(string text)
        {
            statusLabel.Text = text;
        }

        /// <summary>
        /// A platform counts as configured when its cookie contains the BDUSS= or __puus= key, or
        /// when the 123 token is non-empty. No login is checked here.
        /// </summary>
        private void RefreshAccountLabel()
        {
            List<string> parts = new List<string>();
            parts.Add("百度：" + (cfg.BaiduCookie.IndexOf("BDUSS=", StringComparison.Ordinal) >= 0 ? "已配置" : "未登录"));
            parts.Add("夸克：" + (cfg.QuarkCookie.IndexOf("__puus=", StringComparison.Ordinal) >= 0 ? "已配置" : "未登录"));
            parts.Add("123：" + (cfg.Pan123Token.Length > 0 ? "已配置" : "未登录"));
            accountLabel.Text = "账户  " + string.Join("   ", parts.ToArray());
            accountLabel.ForeColor = Color.DimGray;
        }

        private void ShowError(string title, Exception ex)
        {
            MessageBox.Show(this, ex.Message, title, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        // ---------- 解析 ----------

        private void DoParse()
        {
            // Refused while a listing, a download or an update is running. The new api, nav and
            // LastLink are committed only in the success callback, so a failed parse leaves the
            // previous share browsable. The platform label is updated before the network work
            // starts.
            if (busy || downloadThread != null || updateApplying) return;
            string input = linkBox.Text.Trim();
            if (input.Length == 0) { SetStatus("请先粘贴分享链接"); return; }

            ParsedLink parsed = ShareLink.Parse(input, pwdBox.Text);
            if (parsed.Platform == PlatformType.Unknown)
            {
                MessageBox.Show(this, "无法识别分享链接（支持百度网盘 / 夸克网盘 / 123 云盘）", "提示",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            platformLabel.Text = "平台：" + Services.PlatformName(parsed.Platform);
            IShareApi newApi = Services.CreateApi(parsed, cfg);
            string root = Services.RootFid(parsed.Platform);

            List<FileItem> files = null;
            // Init and the root listing run on a worker thread. files is assigned by that closure
            // and read only in the callback, which BeginInvoke runs after the work has finished.
            RunAsync("正在解析分享链接… " + newApi.PlatformName, delegate
            {
                newApi.Init(parsed.Pwd);
                files = newApi.List(root);
            }, delegate(Exception ex)
            {
                if (ex != null)
                {
                    SetStatus("解析失败：" + ex.Message);
                    ShowError("解析失败", ex);
                    return;
                }
                // Reaching here means Init and List both succeeded. The navigation restarts at the
                // new root.
                api = newApi;
                nav.Clear();
                nav.Add(new NavEntry("根目录", root));
                cfg.LastLink = input;
                cfg.SaveQuiet();
                Populate(files);
                SetStatus("解析成功：" + newApi.Title + "（" + files.Count + " 项）");
            });
        }

        /// <summary>
        /// Each row's Tag holds its FileItem, which the collectors and the double-click handler
        /// read back. Folder names get a trailing backslash and blue text.
        /// </summary>
        private void Populate(List<FileItem> files)
        {
            listView.BeginUpdate();
            try
            {
                listView.Items.Clear();
                foreach (FileItem f in files)
                {
                    ListViewItem li = new ListViewItem(f.IsDir ? f.Name + "\\" : f.Name);
                    li.SubItems.Add(f.IsDir ? "-" : Fmt.Size(f.Size));
                    li.SubItems.Add(f.IsDir ? "文件夹" : "文件");
                    if (f.IsDir) li.ForeColor = Color.FromArgb(30, 70, 170);
                    li.Tag = f;
                    listView.Items.Add(li);
                }
            }
            finally
            {
                listView.EndUpdate();
            }
            // nav is copied only after the rows are on screen. listedNav therefore always matches
            // the visible list, and LoadCurrentDir restores it when a listing fails.
            listedNav = new List<NavEntry>(nav);
            UpdateCrumb();
            SetStatus("共 " + files.Count + " 项（可勾选文件或文件夹；勾选文件夹会连同子目录下载并保留原路径）");
        }

        private void UpdateCrumb()
        {
            List<string> names = new List<string>();
            foreach (NavEntry n in nav) names.Add(n.Name);
            crumbLabel.Text = string.Join(" / ", names.ToArray());
        }

        private void LoadCurrentDir()
        {
            // apiCapture and fid are read on the UI thread before the worker starts. The worker
            // never touches nav, which the UI thread keeps changing.
            if (api == null || nav.Count == 0 || busy || downloadThread != null) return;
            IShareApi apiCapture = api;
            string fid = nav[nav.Count - 1].Fid;

            List<FileItem> files = null;
            RunAsync("正在读取目录…", delegate
            {
                files = apiCapture.List(fid);
            }, delegate(Exception ex)
            {
                if (ex != null)
                {
                    // EnterDir and GoUp changed nav before this listing. For example, showing
                    // root/A and entering B makes nav root/A/B. If B fails to load, nav goes back
                    // to root/A to match the list still shown.
                    nav.Clear();
                    nav.AddRange(listedNav);
                    SetStatus("读取目录失败：" + ex.Message);
                    ShowError("读取目录失败", ex);
                    return;
                }
                Populate(files);
            });
        }

        private void EnterDir(FileItem dir)
        {
            // Needs a parsed share whose root entry is already on the stack.
            if (nav.Count == 0) return;
            nav.Add(new NavEntry(dir.Name, dir.Fid));
            LoadCurrentDir();
        }

        private void GoUp()
        {
            if (api == null) return;
            // Stops at the root entry, so nav never becomes empty after a parse.
            if (nav.Count <= 1) { SetStatus("已在分享根目录"); return; }
            nav.RemoveAt(nav.Count - 1);
            LoadCurrentDir();
        }

        private void OnListDoubleClick()
        {
            // Only the first selected row counts. A folder is opened. A file is checked and
            // downloaded, and because checked rows take priority, any rows already checked join
            // the same batch.
            if (listView.SelectedItems.Count == 0) return;
            ListViewItem li = listView.SelectedItems[0];
            FileItem f = li.Tag as FileItem;
            if (f == null) return;
            if (f.IsDir) { EnterDir(f); return; }
            li.Checked = true;
            StartDownloadSelected();
        }

        // ---------- 异步工具 ----------

        private void RunAsync(string statusText, Action work, Action<Exception> finished)
        {
            // The re-entry check relies on busy being read and written only on the UI thread. The
            // UI stays disabled until the callback runs.
            if (busy) return;
            busy = true;
            SetUiEnabled(false);
            SetStatus(statusText);
            new Thread(delegate()
            {
                Exception err = null;
                // Any exception from the work is caught and handed to finished as its argument.
                // finished gets null on success, and it is the only place results are applied.
                try { work(); }
                catch (Exception ex) { err = ex; }
                try
                {
                    // Moves the result back to the UI thread. If the form is already closed,
                    // BeginInvoke throws, the empty catch swallows it, and the result is dropped.
                    BeginInvoke((Action)delegate
                    {
                        busy = false;
                        SetUiEnabled(true);
                        if (finished != null) finished(err);
                    });
                }
                catch { }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// The cancel button is not covered here; StartDownload and UiFinish manage it separately.
        /// The text boxes also stay editable, so actions that read them check busy and
        /// downloadThread themselves.
        /// </summary>
        private void SetUiEnabled(bool enabled)
        {
            parseBtn.Enabled = enabled;
            accountBtn.Enabled = enabled;
            backBtn.Enabled = enabled;
            refreshBtn.Enabled = enabled;
            downloadBtn.Enabled = enabled;
            allBtn.Enabled = enabled;
            browseBtn.Enabled = enabled;
            openDirBtn.Enabled = enabled;
            listView.Enabled = enabled;
            threadsBox.Enabled = enabled;
            if (updateLink != null) updateLink.Enabled = enabled;
        }

        // ---------- 自动更新 ----------

        private void StartUpdateWorkers()
        {
            // Old-version cleanup runs on its own thread. It never touches the UI, so it needs no
            // marshalling.
            new Thread(delegate()
            {
                Updater.CleanupOld();
            }) { IsBackground = true }.Start();

            new Thread(delegate()
            {
                // Waits 1.5 s, then posts a silent check to the UI thread. StartUpdateCheck reads
                // busy and downloadThread and sets the status, so it must run there.
                Thread.Sleep(1500);
                try { BeginInvoke((Action)delegate { StartUpdateCheck(false); }); }
                catch { }
            }) { IsBackground = true }.Start();
        }

        private void StartUpdateCheck(bool manual)
        {
            // A manual click during a check or apply only repeats the status message. No second
            // check thread is started.
            if (updateChecking || updateApplying)
            {
                if (manual) SetStatus("正在检查更新…");
                return;
            }
            if (downloadThread != null || busy)
            {
                if (manual) SetStatus("请等当前任务完成后再检查更新");
                return;
            }

            // Set on the UI thread before the thread starts, so a quick second click is turned
            // away above.
            updateChecking = true;
            if (manual) SetStatus("正在检查更新…");
            new Thread(delegate() { RunUpdateCheck(manual); }) { IsBackground = true }.Start();
        }

        private void RunUpdateCheck(bool manual)
        {
            string err = null;
            UpdateInfo info = null;
            // A null result means either no newer version or an error, and err tells the two
            // apart. Exceptions thrown by Check are folded into err the same way.
            try { info = Updater.Check(cfg.UpdateUrl, out err); }
            catch (Exception ex) { err = ex.Message; }

            if (info == null)
            {
                UiUpdateCheckDone(manual, err);
                return;
            }

            // A found update is downloaded and staged at once, even for the silent check at
            // startup. The user is not asked first.
            UiUpdateBeginApply(info.Version);
            try
            {
                string newExe = Updater.DownloadAndStage(info, delegate(int pct, long recv, long total)
                {
                    UiUpdateProgress(pct, recv, total);
                });
                // Reached only when staging succeeded. newExe is the staged file handed to
                // ApplyAndRestart on the UI thread.
                UiUpdateRestart(newExe);
            }
            catch (Exception ex)
            {
                UiUpdateFailed(ex.Message, manual);
            }
        }

        private void UiUpdateCheckDone(bool manual, string error)
        {
            try
            {
                BeginInvoke((Action)delegate
                {
                    // The flag is cleared for both silent and manual checks. Only a manual check
                    // shows a result, either the error or an up-to-date message.
                    updateChecking = false;
                    if (!manual) return;
                    if (!string.IsNullOrEmpty(error))
                    {
                        SetStatus("检查更新失败：" + error);
                        MessageBox.Show(this, "检查更新失败：" + error + "\r\n更新目录：" + cfg.UpdateUrl,
                            "检查更新", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        return;
                    }
                    SetStatus("当前已是最新版本 v" + AppInfo.Version);
                    MessageBox.Show(this, "当前已是最新版本 v" + AppInfo.Version + "。", "检查更新",
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                });
            }
            catch { }
        }

        private void UiUpdateBeginApply(string version)
        {
            try
            {
                BeginInvoke((Action)delegate
                {
                    // Also disables the UI, so no parse or download can start while the new
                    // version is being downloaded.
                    updateApplying = true;
                    SetUiEnabled(false);
                    progressBar.Style = ProgressBarStyle.Continuous;
                    progressBar.Value = 0;
                    speedLabel.Text = "";
                    SetStatus("发现新版本 v" + version + "，正在下载更新…");
                });
            }
            catch { }
        }

        private void UiUpdateProgress(int pct, long recv, long total)
        {
            try
            {
                BeginInvoke((Action)delegate
                {
                    // A negative pct means the total size is unknown, so the bar switches to
                    // marquee. Otherwise pct 37 becomes 370 on the 0..1000 bar, clamped to that
                    // range.
                    if (pct >= 0)
                    {
                        progressBar.Style = ProgressBarStyle.Continuous;
                        int v = pct * 10;
                        if (v < 0) v = 0;
                        if (v > 1000) v = 1000;
                        progressBar.Value = v;
                        statusLabel.Text = "正在下载更新 " + pct + "%  " + Fmt.Size(recv) + (total > 0 ? " / " + Fmt.Size(total) : "");
                    }
                    else
                    {
                        progressBar.Style = ProgressBarStyle.Marquee;
                        statusLabel.Text = "正在下载更新… " + Fmt.Size(recv);
                    }
                });
            }
            catch { }
        }

        private void UiUpdateRestart(string newExe)
        {
            try
            {
                BeginInvoke((Action)delegate
                {
                    try
                    {
                        SetStatus("更新已下载，正在重启…");
                        // Settings are saved before ApplyAndRestart, so nothing is lost when the
                        // process exits.
                        cfg.SaveQuiet();
                        Updater.ApplyAndRestart(newExe);
                        Application.Exit();
                    }
                    catch (Exception ex)
                    {
                        // Restarting failed. Every update flag and progress control is reset, so
                        // the window can be used and a later check can run.
                        updateApplying = false;
                        updateChecking = false;
                        SetUiEnabled(true);
                        progressBar.Style = ProgressBarStyle.Continuous;
                        progressBar.Value = 0;
                        speedLabel.Text = "";
                        SetStatus("自动更新失败：" + ex.Message);
                        MessageBox.Show(this, "自动更新失败：" + ex.Message + "\r\n可稍后重试，或从更新目录手动下载：" + cfg.UpdateUrl,
                            "自动更新失败", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                });
            }
            catch { }
        }

        private void UiUpdateFailed(string message, bool manual)
        {
            try
            {
                BeginInvoke((Action)delegate
                {
                    // Same reset as a failed restart. A silent check reports the failure only in
                    // the status line, while a manual one also shows a message box.
                    updateApplying = false;
                    updateChecking = false;
                    SetUiEnabled(true);
                    progressBar.Style = ProgressBarStyle.Continuous;
                    progressBar.Value = 0;
                    speedLabel.Text = "";
                    SetStatus("自动更新失败：" + message);
                    if (manual)
                    {
                        MessageBox.Show(this, "自动更新失败：" + message + "\r\n更新目录：" + cfg.UpdateUrl,
                            "检查更新", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                });
            }
            catch { }
        }

        /// <summary>
        /// Checked rows take priority. Highlighted rows are used only when nothing is checked, so a
        /// single selection can be downloaded without ticking it.
        /// </summary>
        private List<FileItem> CollectSelectedItems()
        {
            List<FileItem> result = new List<FileItem>();
            foreach (ListViewItem li in listView.CheckedItems)
            {
                FileItem f = li.Tag as FileItem;
                if (f != null) result.Add(f);
            }
            if (result.Count == 0)
            {
                foreach (ListViewItem li in listView.SelectedItems)
                {
                    FileItem f = li.Tag as FileItem;
                    if (f != null) result.Add(f);
                }
            }
            return result;
        }

        private List<FileItem> CollectAllItems()
        {
            List<FileItem> result = new List<FileItem>();
            // Takes every row of the listed folder, files and folders alike. The planner expands
            // the folders.
            foreach (ListViewItem li in listView.Items)
            {
                FileItem f = li.Tag as FileItem;
                if (f != null) result.Add(f);
            }
            return result;
        }

        private string CurrentRelDir()
        {
            // nav[0] = 分享根目录；其后每一级进入的文件夹名即 分享根 相对 当前目录 的路径
            string rel = "";
            // Joins the names of nav[1] onward in order. At the root, nav holds only its root
            // entry and the result is the empty string.
            for (int i = 1; i < nav.Count; i++) rel = Downloader.CombineDir(rel, nav[i].Name);
            return rel;
        }

        private void StartDownloadSelected()
        {
            StartDownload(CollectSelectedItems());
        }

        private void StartDownloadAll()
        {
            StartDownload(CollectAllItems());
        }

        private void StartDownload(List<FileItem> items)
        {
            // Refused while a listing, another batch or an update is running. The save folder is
            // created here so a bad path is reported before any thread starts.
            if (busy || downloadThread != null || updateApplying) return;
            if (api == null) { SetStatus("请先解析分享链接"); return; }
            if (items.Count == 0) { SetStatus("当前目录没有可下载的文件"); return; }
            string dir = dirBox.Text.Trim();
            if (dir.Length == 0) { SetStatus("请设置保存目录"); return; }
            try { Directory.CreateDirectory(dir); }
            catch (Exception ex) { ShowError("无法创建保存目录", ex); return; }

            cfg.SaveDir = dir;
            cfg.SaveQuiet();

            // baseRel and the thread count are read on the UI thread now, because nav and the
            // combo may change while the batch runs.
            string baseRel = CurrentRelDir();     // 分享根 -> 当前目录 的相对路径

            // Cleared before the thread starts, so an earlier cancel does not stop this batch. The
            // cancel button is enabled only from here until UiFinish.
            downloadCancelAll = false;
            progressBar.Value = 0;
            SetUiEnabled(false);
            cancelBtn.Enabled = true;

            downloadThread = new Thread(delegate() { DownloadQueue(items, baseRel, ThreadsValue()); });
            downloadThread.IsBackground = true;
            downloadThread.Start();
        }

        private void DownloadQueue(List<FileItem> items, string baseRel, int threads)
        {
            int ok = 0, fail = 0;
            string lastErr = "";
            // Snapshots api and the save folder, so parsing or editing during the batch cannot
            // redirect it. downloadDir is written here on the worker and read later in UiFinish's
            // message.
            IShareApi apiSnap = api;
            string saveDirSnap = cfg.SaveDir;
            downloadDir = saveDirSnap;
            try
            {
                if (baseRel.Length > 0) UiStatus("正在扫描分享目录…");
                else UiStatus("正在扫描并展开勾选的文件夹…");

                List<string> folders;
                // Expands the chosen items into a flat list of files, each with a directory
                // relative to the save folder. The relative folder list comes back through
                // folders. The cancel predicate polls the flag, and status text is marshalled
                // through UiStatus.
                List<DownloadEntry> queue = DownloadPlanner.Collect(apiSnap, items, baseRel,
                    delegate() { return downloadCancelAll; },
                    delegate(string s) { UiStatus(s); }, out folders);

                // Cancelled during the scan, so no folder or file is written.
                if (downloadCancelAll) { UiFinish(ok, fail, lastErr); return; }

                // 先创建完整目录结构
                foreach (string f in folders)
                {
                    // A folder that would resolve outside the save folder is skipped. A folder
                    // that fails to create is ignored, and only that folder is left out.
                    try
                    {
                        string target = f.Length > 0 ? Path.Combine(saveDirSnap, f) : saveDirSnap;
                        if (!IsUnderDir(saveDirSnap, target)) continue;
                        Directory.CreateDirectory(target);
                    }
                    catch { }
                }

                // Only folders were selected. The tree is created and the batch ends as a success
                // with 0 files.
                if (queue.Count == 0)
                {
                    UiStatus("没有可下载的文件（已创建目录结构）");
                    UiFinish(0, 0, "");
                    return;
                }

                UiStatus("共 " + queue.Count + " 个文件、 " + folders.Count + " 个文件夹，开始下载…");

                foreach (DownloadEntry qe in queue)
                {
                    if (downloadCancelAll) break;
                    FileItem f = qe.File;

                    // A fresh job per file, stored under the lock so the cancel button and form
                    // closing can abort the file in progress.
                    DownloadJob job = new DownloadJob();
                    lock (jobLock) { activeJob = job; }
                    try
                    {
                        string targetDir = qe.RelDir.Length > 0 ? Path.Combine(saveDirSnap, qe.RelDir) : saveDirSnap;
                        // Both the directory and the name come from the share. A RelDir such as
                        // "..\\x" resolves outside saveDirSnap, and a name like "a\\b.txt" is not
                        // plain. Either case throws, counts as a failure and ends the batch.
                        if (!IsUnderDir(saveDirSnap, targetDir) || !IsPlainFileName(f.Name))
                            throw new IOException("文件路径超出保存目录：" + f.Name);

                        UiStatus("正在获取直链：" + f.Name);
                        DownloadSource src = apiSnap.GetDownload(f);

                        UiStatus("开始下载（" + threads + " 线程）：" + f.Name);
                        DownloadRequest request = new DownloadRequest();
                        request.Url = src.Url;
                        request.Headers = src.Headers;
                        request.SaveDir = targetDir;
                        request.FileName = f.Name;
                        request.ExpectedSize = f.Size;
                        request.Connections = threads;

                        // Progress is reported as bytes received, total bytes and MB/s, then
                        // marshalled to the UI. The call returns the path actually saved, which is
                        // shown in the status.
                        string path = Downloader.Download(request, delegate(long recv, long total, double speed)
                        {
                            UiProgress(recv, total, speed);
                        }, job);

                        ok++;
                        UiStatus("已保存：" + path);
                        // Runs after every successful file. A cleanup error never turns a
                        // successful download into a failure.
                        try { apiSnap.CleanupAfterDownload(); } catch {}
                    }
                    catch (OperationCanceledException) { break; }
                    catch (Exception ex)
                    {
                        // The first failing file ends the whole batch. Files after it are not
                        // tried, and only this file's error is reported.
                        fail++;
                        lastErr = f.Name + "：" + ex.Message;
                        // 撤销本次的悬挂文件后停止批量下载
                        try { apiSnap.CleanupAfterDownload(); } catch {}
                        break;
                    }
                    finally { lock (jobLock) { activeJob = null; } }
                }

                UiFinish(ok, fail, lastErr);
            }
            catch (OperationCanceledException)
            {
                // Cancellation thrown by the planner outside the per-file loop. It is reported
                // with the counts reached so far.
                UiFinish(ok, fail, lastErr);
            }
            catch (Exception ex)
            {
                // Any other error outside the per-file loop comes from the scan or folder setup.
                // It adds one failure and is shown as a scan error.
                UiFinish(ok, fail + 1, "扫描文件夹失败：" + ex.Message);
            }
        }

        private static bool IsUnderDir(string baseDir, string path)
        {
            // Both paths are made absolute and stripped of trailing separators. Matching the root
            // plus a separator keeps C:\dl2 from counting as inside C:\dl, while C:\dl\a does. The
            // comparison ignores case, as Windows paths do.
            string root = Path.GetFullPath(baseDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string full = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            return full.Equals(root, StringComparison.OrdinalIgnoreCase)
                || full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsPlainFileName(string name)
        {
            // Rejects empty names, "." and "..", any directory separator, and a drive form such as
            // "C:x" whose second character is the volume separator.
            if (string.IsNullOrEmpty(name) || name == "." || name == "..") return false;
            if (name.IndexOfAny(new char[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar }) >= 0) return false;
            return !(name.Length >= 2 && name[1] == Path.VolumeSeparatorChar);
        }

        private void UiStatus(string text)
        {
            // Safe to call from any worker thread. Once the form is closed, the update is silently
            // dropped.
            try { BeginInvoke((Action)delegate { SetStatus(text); }); }
            catch {}
        }

        private void UiProgress(long received, long total, double mbPerSec)
        {
            try
            {
                BeginInvoke((Action)delegate
                {
                    // The percentage is computed on the UI thread. 512 MB of 2048 MB gives 25, so
                    // the bar shows 250 of 1000. An unknown total gives -1, which switches the bar
                    // to marquee and drops the percentage from the text.
                    int pct = total > 0 ? (int)(received * 100 / total) : -1;
                    if (pct >= 0)
                    {
                        progressBar.Style = ProgressBarStyle.Continuous;
                        int v = pct * 10;
                        if (v < 0) v = 0;
                        if (v > 1000) v = 1000;
                        progressBar.Value = v;
                    }
                    else
                    {
                        progressBar.Style = ProgressBarStyle.Marquee;
                    }
                    string s = "";
                    if (pct >= 0) s += pct + "%  ";
                    if (mbPerSec > 0) s += mbPerSec.ToString("0.0") + " MB/s  ";
                    s += Fmt.Size(received);
                    if (total > 0) s += " / " + Fmt.Size(total);
                    speedLabel.Text = s;
                });
            }
            catch { }
        }

        private void UiFinish(int ok, int fail, string lastErr)
        {
            try
            {
                BeginInvoke((Action)delegate
                {
                    // downloadThread is cleared first, so the next parse or download is allowed
                    // once this runs.
                    downloadThread = null;
                    cancelBtn.Enabled = false;
                    SetUiEnabled(true);
                    progressBar.Style = ProgressBarStyle.Continuous;
                    progressBar.Value = 0;
                    speedLabel.Text = "";

                    // A cancel takes priority over any failure, so aborting a file shows
                    // "cancelled" rather than the abort's error.
                    if (downloadCancelAll) { SetStatus("已取消下载"); return; }
                    if (fail > 0)
                    {
                        SetStatus("下载失败：" + lastErr);
                        MessageBox.Show(this, lastErr, "下载失败", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }
                    SetStatus("下载完成：" + ok + " 个文件，保存到 " + downloadDir);
                });
            }
            catch { }
        }

        private void OpenSaveDir()
        {
            string dir = dirBox.Text.Trim();
            if (dir.Length == 0) return;
            try
            {
                // The folder is created first so Explorer can open a folder that does not exist
                // yet. The quotes keep paths with spaces as one argument.
                Directory.CreateDirectory(dir);
                System.Diagnostics.Process.Start("explorer.exe", "\"" + dir + "\"");
            }
            catch (Exception ex)
            {
                ShowError("打开目录失败", ex);
            }
        }

        private sealed class NavEntry
        {
            /// <summary>
            /// Name is shown in the breadcrumb and used as a path part by CurrentRelDir. Fid is
            /// what IShareApi.List receives for this level.
            /// </summary>
            public string Name = "";
            public string Fid = "";
            public NavEntry(string name, string fid) { Name = name; Fid = fid; }
        }
    }
}
