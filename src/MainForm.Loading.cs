/*
 * Runs the main window's startup, timeline fetching and account setup. The constructor builds one
 * DataTable schema and clones it for every timeline table, then loads settings, whose password and
 * tokens are stored encrypted. On Load the form blocks a second instance, copies settings into
 * controls, restores saved search tabs, loads plugin tabs and starts the reload timer. Fetches run
 * on background delegates (getTline → updateTimeLine), which parse the response into a detached
 * clone and then marshal to the UI thread to merge rows; stream lines take the same path through
 * otw_StreamLine. Adding an account is a two-step PIN flow: button2_Click first, then
 * button3_Click on the same authOtw instance.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Serialization;

using C1.Win.C1FlexGrid;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NorsaTecIPlugin;
using oAuthLib;

namespace NorsaTec
{
    /// <summary>
    /// 起動・タイムライン取得・アカウント関連
    /// </summary>
    public partial class MainForm : Form
    {
        /// <summary>
        /// Copied from defConsKey/defConsSecret in the constructor. consSecret is also the key
        /// passed to EncryptString and DecryptString for saved secrets, so settings are read back
        /// with the same key they were written with.
        /// </summary>
        private string consKey;
        private string consSecret;

        #region 現在のアカウント
        /// <summary>
        /// curName is matched as "@"+curName in stream text to route mentions, and curToken being
        /// non-empty is what lets the reload timer fetch.
        /// </summary>
        private string curName = string.Empty;
        private string curToken = string.Empty;
        private string curTokenSec = string.Empty;
        /// <summary>
        /// ストリームの接続を識別するキー（古い接続の行は捨てる）
        /// </summary>
        private Guid connectToken = Guid.Empty;
        /// <summary>
        /// アカウント追加（PIN認証）用
        /// </summary>
        private oAuthTwitter authOtw = new oAuthTwitter();
        #endregion

        /// <summary>
        /// アイコンの幅（0は非表示）
        /// </summary>
        private int iwidth = 24;
        private Dictionary<string, Image> imageCash = new Dictionary<string, Image>();
        private string imageDirectory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "image");
        private int retryCnt = 3;

        #region 返信・右クリックした行
        private string replyName = string.Empty;
        private string replyId = string.Empty;
        /// <summary>
        /// Context of the last right-clicked row, filled in dataGridView1_MouseUp and read later by
        /// the menu handlers, such as the block items that pass tmpName.
        /// </summary>
        private string tmpName = string.Empty;
        private string tmpId = string.Empty;
        private string tmpStatus = string.Empty;
        #endregion

        #region データテーブル
        private DataTable timelineDt;
        private DataTable timelineMn;
        private DataTable deletedStatus;
        /// <summary>
        /// clearDt is only the schema template; every other table is its Clone, so column order
        /// matches and mergeRows can copy rows with ItemArray.
        /// </summary>
        private DataTable clearDt;
        #endregion

        /// <summary>
        /// 保存タブ（番号→タブ情報）
        /// </summary>
        private Dictionary<int, TabInfo> tabList = new Dictionary<int, TabInfo>();
        /// <summary>
        /// Becomes true only after getListList has successfully replaced SearchTab.listIds.
        /// </summary>
        private bool listLoaded = false;
        private string backFontName = string.Empty;

        /// <summary>
        /// DataTableの検索条件の値に使うエスケープ（'…'の中だけに置くので ' を重ねる）
        /// </summary>
        private static readonly string[] _sqlTargetString = { "'" };
        private static readonly string[] _sqlEscapeString = { "''" };

        /// <summary>
        /// 自動更新用タイマー
        /// </summary>
        private System.Windows.Forms.Timer reloadTimer = new System.Windows.Forms.Timer();

        /// <summary>
        /// 最後にメールを送った時刻
        /// </summary>
        private DateTime lastMailTime = DateTime.MinValue;

        /// <summary>
        /// 二重起動防止用のロックファイル
        /// </summary>
        private FileStream instanceLock;

        /// <summary>
        /// The settings file sits beside the executable; the single-instance lock file uses this
        /// path plus ".lock".
        /// </summary>
        private static string settingPath
        {
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Setting.FileName); }
        }

        public MainForm()
        {
            InitializeComponent();

            consKey = defConsKey;
            consSecret = defConsSecret;

            // Columns must exist before the Clone calls below, because Clone copies the structure
            // only, not later additions.
            clearDt = new DataTable("TimeLine");
            clearDt.Columns.Add("IC", typeof(Image));
            clearDt.Columns.Add("ScreenName", typeof(string));
            clearDt.Columns.Add("Status", typeof(string));
            clearDt.Columns.Add("Time", typeof(DateTime));
            clearDt.Columns.Add("UserID", typeof(string));
            clearDt.Columns.Add("Id", typeof(decimal));
            clearDt.Columns.Add("Name", typeof(string));
            clearDt.Columns.Add("IMGUrl", typeof(string));
            clearDt.Columns.Add("favorited", typeof(bool));
            clearDt.Columns.Add("IsChanged", typeof(bool));
            clearDt.Columns.Add("Source", typeof(string));
            clearDt.Columns.Add("ReplyId", typeof(string));
            clearDt.Columns.Add("ReplyName", typeof(string));
            clearDt.Columns.Add("RTName", typeof(string));
            timelineDt = clearDt.Clone();
            timelineMn = clearDt.Clone();
            deletedStatus = clearDt.Clone();
            timelineScCpy = clearDt.Clone();

            // Registers the named styles on all three grids so the same style names resolve
            // whichever grid is shown.
            foreach (C1FlexGrid grid in new C1FlexGrid[] { dataGridView1, dataGridView2, c1FlexGrid1 })
            {
                grid.Styles.Add("MensStye").BackColor = Color.MistyRose;
                grid.Styles.Add("test").BackColor = Color.LightYellow;
            }

            defIcon = makeIcon(Color.SteelBlue);
            updIcon = makeIcon(Color.OrangeRed);

            otw.StreamLine += new StreamLineHandler(otw_StreamLine);
            // 3 × 60 × 1000 = 180000 ms, so one auto-reload every three minutes; the timer only
            // starts at the end of MainForm_Load.
            reloadTimer.Interval = 3 * 60 * 1000;
            reloadTimer.Tick += new EventHandler(reloadTimer_Tick);

            // Runs last so that settingData is filled before MainForm_Load reads it.
            loadSetting();
        }

        /// <summary>
        /// Draws a filled circle inset by 1 pixel (diameter 14) on a 16×16 bitmap and turns it into
        /// an icon through GetHicon.
        /// </summary>
        private static Icon makeIcon(Color c)
        {
            Bitmap bmp = new Bitmap(16, 16);
            using (Graphics g = Graphics.FromImage(bmp))
            using (Brush b = new SolidBrush(c))
            {
                g.FillEllipse(b, 1, 1, 14, 14);
            }
            return Icon.FromHandle(bmp.GetHicon());
        }

        #region 設定の読み書き
        private void loadSetting()
        {
            // A missing file leaves the defaults in place. Any failure, whether in deserializing
            // or in decrypting any value, replaces the whole setting with defaults, so nothing
            // half-loaded is kept.
            settingData = new Setting();
            if (!File.Exists(settingPath))
                return;
            try
            {
                using (StreamReader sr = new StreamReader(settingPath))
                {
                    settingData = (Setting)new XmlSerializer(typeof(Setting)).Deserialize(sr);
                }
                // Decrypts in place, so in memory the password and tokens are always plain text
                // while the program runs.
                settingData.smtpPass = DecryptString(settingData.smtpPass, consSecret);
                foreach (Members m in settingData.memberCollection)
                {
                    m.token = DecryptString(m.token, consSecret);
                    m.tokensecret = DecryptString(m.tokensecret, consSecret);
                }
            }
            catch
            {
                settingData = new Setting();
            }
        }

        /// <summary>
        /// 設定を保存する（パスワードとトークンは暗号化する）
        /// </summary>
        private void saveSetting()
        {
            // The plain values are kept aside, the encrypted copies are written, and finally
            // restores the originals. New Members objects are built so the in-memory tokens are
            // never overwritten with ciphertext, even if writing fails.
            string pass = settingData.smtpPass;
            Members[] members = settingData.memberCollection;
            try
            {
                settingData.smtpPass = EncryptString(pass, consSecret);
                settingData.memberCollection = Array.ConvertAll(members, m => new Members
                {
                    screen_name = m.screen_name,
                    token = EncryptString(m.token, consSecret),
                    tokensecret = EncryptString(m.tokensecret, consSecret)
                });
                using (StreamWriter sw = new StreamWriter(settingPath))
                {
                    new XmlSerializer(typeof(Setting)).Serialize(sw, settingData);
                }
            }
            catch
            {
                statusMessage("設定の保存に失敗しました");
            }
            finally
            {
                settingData.smtpPass = pass;
                settingData.memberCollection = members;
            }
        }
        #endregion

        private void MainForm_Load(object sender, EventArgs e)
        {
            // Both a named mutex and a byte lock on the lock file must succeed. WaitOne(0) does
            // not wait, and Lock(0, 1) throws IOException when another process holds the first
            // byte; either failure counts as already running.
            if (settingData.useMutex)
            {
                mutex = new Mutex(false, "NorsaTec");
                instanceLock = new FileStream(settingPath + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
                bool locked = mutex.WaitOne(0, false);
                try
                {
                    instanceLock.Lock(0, 1);
                }
                catch (IOException)
                {
                    locked = false;
                }
                if (!locked)
                {
                    MessageBox.Show("既に起動しています。", "NorsaTec");
                    // 設定を上書きしないよう、終了処理を通さずに終わる
                    Environment.Exit(0);
                }
            }

            // Restores the saved window bounds before the splitter. The splitter assignment can
            // throw when the saved distance does not fit the current size, and that case keeps the
            // designer value.
            this.SetBounds(settingData.fLeft, settingData.fTop, settingData.fWidth, settingData.fHeight);
            try
            {
                splitContainer1.SplitterDistance = settingData.mainHeight;
            }
            catch { }
            defFont1 = dataGridView1.Font;
            defFontForm = this.Font;

            // The NumericUpDown assignments here need each saved value to lie within the control's
            // Minimum..Maximum range, otherwise they throw.
            numericUpDown3.Value = settingData.tlCount;
            checkBox1.Checked = settingData.useCash;
            checkBox2.Checked = settingData.viewIcon;
            // Icon column width follows the setting: 24 when icons are shown, 0 to hide them.
            iwidth = settingData.viewIcon ? 24 : 0;
            textBox4.Text = settingData.retweetMark;
            smtpServerText.Text = settingData.smtpServer;
            useTLMail.Checked = settingData.useMailSendTimeLine;
            useMnMail.Checked = settingData.useMailSendMentions;
            userIDText.Text = settingData.smtpUser;
            passwordText.Text = settingData.smtpPass;
            mailFilterText.Text = settingData.useMailSendTimeLineFilter;
            mailTimeSpan.Value = settingData.mailMargin;
            sendToAddrText.Text = settingData.mailSendTo;
            usePbS.Checked = settingData.usePopBeforeSmtp;
            portNumber.Value = settingData.smtpServerPort;
            fromAddr.Text = settingData.fromAddr;
            popServer.Text = settingData.popServer;
            popPortNo.Value = settingData.popServerPort;
            useSmtpAuth.Checked = settingData.useSmtpAuth;
            checkBox3.Checked = settingData.autoReload;
            checkBox4.Checked = settingData.updateShowMainWindow;
            chkLogWrite.Checked = settingData.logWrite;
            FooterText.Text = settingData.constHushTag;
            nameVisibleList.SelectedIndex = settingData.nameVisibleType;
            MoreReadCheck.Checked = settingData.MoreReadNotClear;
            showClientCheck.Checked = settingData.showClientName;
            ShowUserReTweet.Checked = settingData.ShowUserReTweet;
            InReplyToRT.Checked = settingData.InReplyToRT;
            jpSearchCheck.Checked = settingData.jpSearchFlg;
            MensColorChg.Checked = settingData.MensColorChange;
            inTaskTray.Checked = settingData.InTaskTray;
            fontChangeCheck.Checked = settingData.FontChange;
            fontTargetCheck.Checked = settingData.fontFormTarget;
            chgTcoModeChk.Checked = settingData.chgTcoMode;
            chgShortUrl.Checked = settingData.chgShortUrlMode;
            ViewSelection.Checked = settingData.ShowSelection;
            deleteEnable.Checked = settingData.deleteEnable;
            rtViewSource.Checked = settingData.retweetSourceDisp;
            logMaxLineN.Value = settingData.logMaxTL;
            scMaxLineN.Value = settingData.logMaxSC;
            // NG words are edited as one comma-separated string; the same list filters rows in
            // addRow.
            NgWordText.Text = string.Join(",", settingData.NgWords);

            // CreateDirectory does nothing when the directory already exists, so this is safe on
            // every start.
            Directory.CreateDirectory(settingData.logDirectory);
            Directory.CreateDirectory(imageDirectory);

            // The grids are bound before MainForm_Resize so the layout pass sees the real columns.
            dataGridView1.DataSource = timelineDt;
            dataGridView2.DataSource = timelineMn;
            c1FlexGrid1.DataSource = timelineScCpy;
            MainForm_Resize(this, EventArgs.Empty);

            UserList.AddRange(settingData.memberCollection);
            comboBox1.DataSource = UserList;
            comboBox1.DisplayMember = "screen_name";
            // A stored index beyond the current account count selects nothing (-1) rather than
            // throwing.
            comboBox1.SelectedIndex = settingData.membersIndex < UserList.Count ? settingData.membersIndex : -1;

            // 保存タブを復元する
            List<SearchTab> restored = new List<SearchTab>();
            // Every saved tab gets the next tabListIndex, used both as SavedTabInfoNo and as the
            // tabList key. A tab whose saved search is incomplete is still added, but
            // prepareSearch (with no message) keeps it out of the initial fetch.
            foreach (TabInfo ti in settingData.SavedTabInfo)
            {
                SearchTab st = new SearchTab();
                SetSearchTabStatus(st);
                st.comboBox2.SelectedIndex = ti.lastSearchIndex;
                st.textBox3.Text = ti.lastSearchTarm;
                st.SavedTab = true;
                st.SavedTabInfoNo = ++tabListIndex;
                tabList.Add(tabListIndex, ti);
                tabControl4.TabPages.Add(st);
                if (prepareSearch(st, false))
                    restored.Add(st);
            }

            loadPlugins();

            // 設定を画面に反映し、選択中のアカウントで接続する
            CurrentSetting = true;
            tabControl4_SelectedIndexChanged(this, EventArgs.Empty);

            if (restored.Count > 0)
            {
                // Runs on a thread-pool thread and fetches the tabs one after another. curst must
                // be set before each updateTimeLine call, because that method reads it as its
                // first step.
                simpleDelegate restore = delegate
                {
                    foreach (SearchTab st in restored)
                    {
                        curst = st;
                        updateTimeLine(9, 0);
                    }
                };
                restore.BeginInvoke(null, null);
            }
            reloadTimer.Start();
        }

        /// <summary>
        /// pluginsフォルダのDLLからタブを読み込む
        /// </summary>
        private void loadPlugins()
        {
            // Every exported concrete class deriving from IWNTwitTab becomes a tab wired to the
            // host's get and post handlers. An exception stops the rest of that DLL only; other
            // DLLs still load. pluginfos is replaced even when nothing loads.
            List<PluginInfo> list = new List<PluginInfo>();
            string dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "plugins");
            if (Directory.Exists(dir))
            {
                foreach (string dll in Directory.GetFiles(dir, "*.dll"))
                {
                    try
                    {
                        foreach (Type t in Assembly.LoadFrom(dll).GetExportedTypes())
                        {
                            if (t.IsClass && !t.IsAbstract && t.IsSubclassOf(typeof(IWNTwitTab)))
                            {
                                PluginInfo pi = new PluginInfo(dll, t.FullName);
                                IWNTwitTab tab = pi.CreateInstance();
                                tab.GetTwitter += new IWNTwitTab.GetTwitterDelegate(itab_GetTwitter);
                                tab.PostTwitter += new IWNTwitTab.PostTwitterDelegate(itab_PostTwitter);
                                tabControl4.TabPages.Add(tab);
                                list.Add(pi);
                            }
                        }
                    }
                    catch
                    {
                        statusMessage(Path.GetFileName(dll) + "を読み込めませんでした");
                    }
                }
            }
            pluginfos = list.ToArray();
        }

        /// <summary>
        /// Each getTline call starts its own background fetch; type 2 returns early in
        /// updateTimeLine when the search box is empty.
        /// </summary>
        private void reloadTimer_Tick(object sender, EventArgs e)
        {
            if (settingData.autoReload && curToken.Length > 0)
            {
                getTline(0);
                getTline(1);
                getTline(2);
            }
        }

        #region タイムライン取得
        /// <summary>
        /// タイムラインを別スレッドで取得する
        /// </summary>
        /// <param name="type">0.Home 1.Mentions 2.Searchタブ 9.検索タブの検索 10.さかのぼり 11.自動更新</param>
        private void getTline(int type)
        {
            // Types 9 and above work on the selected tab and need it to be a SearchTab. Only type
            // 9 re-runs prepareSearch, which resets page and cursor; types 10 and 11 continue from
            // the tab's existing state.
            if (type >= 9)
            {
                SearchTab st = tabControl4.SelectedTab as SearchTab;
                if (st == null || (type == 9 && !prepareSearch(st, true)))
                    return;
                curst = st;
            }
            udlgt = new updateDataDelegateOrigin(updateTimeLine);
            iAsyncResult = udlgt.BeginInvoke(type, 0, null, null);
        }

        /// <summary>
        /// 検索タブの種類と検索語を確定する
        /// </summary>
        private bool prepareSearch(SearchTab st, bool showError)
        {
            // Kind 6 (list) needs a list name, kind 4 allows an empty term, and every other kind
            // needs something left after removing '@'. For example, a term of just "@" is
            // rejected.
            int idx = st.comboBox2.SelectedIndex;
            string term = st.textBox3.Text.Trim();
            if (idx < 0)
                return false;
            if (idx == 6 ? st.listDrop.Text.Length == 0 : idx != 4 && term.Replace("@", string.Empty).Length == 0)
            {
                if (showError)
                    MessageBox.Show(this, "検索する内容を入力してください", "エラー", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
            st.lastSearchType = (int)SearchTab.KindTypes[idx];
            st.lastSearchPage = 1;
            st.moreReadType = 0;
            st.moreReadFunc1 = string.Empty;
            st.moreCursor = "-1";
            // The tab title is the list name for lists, otherwise the term, or the kind's label
            // when the term is empty.
            st.Text = idx == 6 ? st.listDrop.Text : term.Length > 0 ? term : st.comboBox2.Text;
            if (term.Length > 0 && !settingData.searchHistory.Contains(term))
                settingData.searchHistory.Add(term);
            return true;
        }

        /// <summary>
        /// タイムラインを取得して表に反映する（別スレッドで動く）
        /// </summary>
        /// <param name="type">getTlineの種類</param>
        /// <param name="option">updateDataDelegateOriginの形に合わせた引数（使わない。リトライはgetWebTwitterが行う）</param>
        private void updateTimeLine(int type, int option)
        {
            // Pausing applies only to the Home, Mentions and Search tab fetches; search-tab types
            // 9–11 are never paused.
            if ((type == 0 && PauseHome) || (type == 1 && PauseMens) || (type == 2 && PauseSearch))
                return;

            SearchTab st = curst;
            string term = string.Empty;
            string listName = string.Empty;
            int kind = 0;
            int moreType = 0;
            string more = string.Empty;
            if (type == 2 || type >= 9)
            {
                // Controls are read on the UI thread through Invoke because this method runs on a
                // background thread. Type 2 reads the form's own search box, the others read the
                // tab's box.
                this.Invoke((MethodInvoker)delegate
                {
                    term = (type == 2 ? textBox3 : st.textBox3).Text.Trim();
                    listName = st.listDrop.Text;
                });
                if (type == 2 && term.Length == 0)
                    return;
            }
            if (type >= 9)
            {
                kind = st.lastSearchType;
                moreType = st.moreReadType;
                // The stored paging parameter is used only when reading back (10), or when
                // auto-updating a user timeline or list (11).
                if (type == 10 || (type == 11 && (kind == (int)PostType.UserTimeLine || kind == (int)PostType.List)))
                    more = st.moreReadFunc1;
            }

            string user = twEnc(term.Replace("@", string.Empty));
            string count = "count=" + settingData.tlCount;
            string url;
            // Branches are checked in order, so type 2 wins over any tab kind. For example, type 0
            // with lastId 500 and tlCount 20 gives tlUrl?count=20&since_id=500, while type 10 with
            // moreType 1 builds the same home URL without since_id.
            if (type == 0 || (type == 10 && moreType == 1))
                url = tlUrl + "?" + count + (type == 0 && lastId > 0 ? "&since_id=" + lastId : string.Empty);
            else if (type == 1 || (type == 10 && moreType == 2))
                url = mnUrl + "?" + count + (type == 1 && mnlastId > 0 ? "&since_id=" + mnlastId : string.Empty);
            else if (type == 2 || kind == (int)PostType.Search)
                url = serUrl + "?q=" + twEnc(term) + "&rpp=" + settingData.tlCount + (settingData.jpSearchFlg ? "&lang=ja" : string.Empty);
            else if (kind == (int)PostType.UserTimeLine)
                url = usrUrl + "?screen_name=" + user + "&" + count + (settingData.ShowUserReTweet ? "&include_rts=true" : string.Empty);
            else if (kind == (int)PostType.Following || kind == (int)PostType.Followers)
                url = "http://api.twitter.com/1/statuses/" + (kind == (int)PostType.Following ? "friends" : "followers")
                    + ".xml?screen_name=" + user + "&" + count + (more.Length == 0 ? "&cursor=-1" : string.Empty);
            else if (kind == (int)PostType.RecieveDM)
                url = "http://api.twitter.com/1/direct_messages.xml?" + count;
            else if (kind == (int)PostType.UserSearch)
                url = usrSerUrl + "?q=" + twEnc(term) + "&per_page=" + settingData.tlCount;
            else if (kind == (int)PostType.List && SearchTab.listIds.ContainsKey(listName))
                url = "http://api.twitter.com/1/lists/statuses.xml?list_id=" + SearchTab.listIds[listName] + "&" + count;
            else
                return;
            if (more.Length > 0)
                url += "&" + more;

            statusMessage("取得中・・・");
            string res = getWebTwitter(oAuthTwitter.Method.GET, url, string.Empty);
            // An empty response is treated as failure: the progress message is cleared and the
            // error goes to the second label.
            if (res.Length == 0)
            {
                statusMessage(string.Empty);
                statusMessage2("取得に失敗しました");
                return;
            }

            // Rows are built in a detached clone off the UI thread and merged into the bound
            // tables only inside Invoke below.
            DataTable rows = clearDt.Clone();
            string cursor = null;
            try
            {
                // Search answers are JSON with a "results" array; every other endpoint answers
                // XML. A missing from_user_name falls back to from_user, and a missing source to
                // empty.
                if (url.StartsWith(serUrl))
                {
                    foreach (JToken r in JObject.Parse(res)["results"])
                    {
                        addRow(rows, (string)r["from_user"], (string)r["text"], parseTime((string)r["created_at"]),
                            (string)r["from_user_id_str"], decimal.Parse((string)r["id_str"]), (string)r["from_user_name"] ?? (string)r["from_user"],
                            (string)r["profile_image_url"], false, (string)r["source"] ?? string.Empty, string.Empty, string.Empty, string.Empty);
                    }
                }
                else
                {
                    XmlDocument xml = new XmlDocument();
                    xml.LoadXml(res);
                    // Takes status, user, users/user and direct_message children of the root, so
                    // timelines, user lists and DMs all share addXmlRow. next_cursor is present
                    // only on paged user lists.
                    foreach (XmlNode n in xml.DocumentElement.SelectNodes("status|user|users/user|direct_message"))
                    {
                        addXmlRow(rows, n);
                    }
                    if (xml.DocumentElement["next_cursor"] != null)
                        cursor = xml.DocumentElement["next_cursor"].InnerText;
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                statusMessage2("取得に失敗しました");
                return;
            }

            this.Invoke((MethodInvoker)delegate
            {
                if (type <= 1)
                {
                    mergeTimeLine(type, rows);
                }
                else if (type == 2)
                {
                    // tabPage5.Tag holds the last search term; a new term clears the table before
                    // merging, while the same term only adds new rows.
                    if (!term.Equals(tabPage5.Tag))
                        timelineScCpy.Clear();
                    tabPage5.Tag = term;
                    mergeRows(timelineScCpy, rows, settingData.logMaxSC);
                    bandWidth(c1FlexGrid1);
                }
                else
                {
                    if (cursor != null)
                        st.moreCursor = cursor;
                    // 検索・さかのぼり（消去しない設定以外）は入れ替え、since_idでの更新は追加
                    if (st.tabTimeLine == null || type == 9 || (type == 10 && !settingData.MoreReadNotClear) || (type == 11 && more.Length == 0))
                        st.tabTimeLine = clearDt.Clone();
                    mergeRows(st.tabTimeLine, rows, settingData.logMaxSC);
                    st.dataGridView3.DataSource = st.tabTimeLine;
                    bandWidth(st.dataGridView3);
                }
            });
            statusMessage(string.Empty);
        }

        /// <summary>
        /// HomeかMentionsに行を加え、新着の処理（ログ・メール・表示・URL展開）をする
        /// </summary>
        private void mergeTimeLine(int type, DataTable rows)
        {
            // Adds only unseen rows, and rebinds the grid when it points at another table (the
            // mention colouring is reapplied then). Afterwards the largest new Id becomes the next
            // since_id for that timeline.
            DataTable dt = type == 0 ? timelineDt : timelineMn;
            C1FlexGrid grid = type == 0 ? dataGridView1 : dataGridView2;
            List<DataRow> added = mergeRows(dt, rows, settingData.logMaxTL);
            if (grid.DataSource != dt)
            {
                grid.DataSource = dt;
                if (type == 0 && settingData.MensColorChange)
                    mensColChange(dataGridView1);
            }
            bandWidth(grid);

            foreach (DataRow dr in added)
            {
                // Id is stored as decimal, so it goes through decimal before ulong to compare with
                // lastId.
                ulong id = (ulong)(decimal)dr["Id"];
                if (type == 0)
                {
                    lastId = Math.Max(lastId, id);
                    if (settingData.logWrite)
                        WriteLog(dr);
                }
                else
                {
                    mnlastId = Math.Max(mnlastId, id);
                }
            }
            if (added.Count == 0)
                return;

            // Mail, display update and URL expansion run only when at least one row was really
            // new; URL expansion runs on a background delegate.
            sendMail(added, type == 0);
            updateShow();
            if (settingData.chgTcoMode)
            {
                simpleDelegate chg = delegate { changeShortUrlAll(dt); };
                chg.BeginInvoke(null, null);
            }
        }

        /// <summary>
        /// 重複しない行を古い順に加え、最大行数を超えた分を消す
        /// </summary>
        /// <returns>加えた行</returns>
        private List<DataRow> mergeRows(DataTable dt, DataTable rows, int max)
        {
            List<DataRow> added = new List<DataRow>();
            // Sorting by Id ascending adds the oldest rows first, and rows whose Id already exists
            // are skipped. With max 0 nothing is trimmed; otherwise deleteRow is called until the
            // row count fits, so each call must remove one row.
            foreach (DataRow r in rows.Select(string.Empty, "Id"))
            {
                if (dt.Select("Id='" + ToSqlEscapeString(r["Id"].ToString()) + "'").Length == 0)
                    added.Add(dt.Rows.Add(r.ItemArray));
            }
            while (max > 0 && dt.Rows.Count > max)
                deleteRow(dt);
            return added;
        }

        /// <summary>
        /// XMLのstatus / user / direct_message を1行にする
        /// </summary>
        private void addXmlRow(DataTable dt, XmlNode s)
        {
            // DMs carry the author under "sender" instead of "user".
            string rtName = string.Empty;
            XmlNode u = s["user"] ?? s["sender"];
            bool isUser = s.Name == "user";
            if (isUser)
            {
                // ユーザー一覧は最新の発言（なければ自己紹介）を表示
                u = s;
                // For a user entry the row shows that user's latest status, or the user node
                // itself with its description as text; its Id then comes from the user, not a
                // status.
                s = s["status"] ?? s;
            }
            else if (s["retweeted_status"] != null && s["retweeted_status"]["user"] != null)
            {
                // For a retweet, rtName is the retweeter. With retweetSourceDisp the row switches
                // to the original author and text.
                rtName = u["screen_name"].InnerText;
                if (settingData.retweetSourceDisp)
                {
                    s = s["retweeted_status"];
                    u = s["user"];
                }
            }
            addRow(dt, u["screen_name"].InnerText, (s["text"] ?? s["description"]).InnerText, parseTime(s["created_at"].InnerText),
                u["id"].InnerText, decimal.Parse((isUser ? u : s)["id"].InnerText), u["name"].InnerText, u["profile_image_url"].InnerText,
                nodeText(s, "favorited") == "true", nodeText(s, "source"), nodeText(s, "in_reply_to_status_id"),
                nodeText(s, "in_reply_to_screen_name"), rtName);
        }

        private static string nodeText(XmlNode n, string name)
        {
            // An absent child gives an empty string, so optional fields never throw.
            return n[name] == null ? string.Empty : n[name].InnerText;
        }

        private void addRow(DataTable dt, string screenName, string status, DateTime time, string userId, decimal id, string name,
            string imgUrl, bool favorited, string source, string replyId, string replyName, string rtName)
        {
            // A status containing any non-empty NG word produces no row at all.
            foreach (string ng in settingData.NgWords)
            {
                if (ng.Length > 0 && status.Contains(ng))
                    return;
            }
            if (replyId.Length > 0)
                status += "[↩]";
            // The source is HTML-decoded and then its tags are stripped; for example
            // "&lt;b&gt;web&lt;/b&gt;" becomes "<b>web</b>" and then "web". IsChanged always
            // starts false.
            dt.Rows.Add(getImageData(imgUrl, userId), screenName, status, time, userId, id, name, imgUrl, favorited, false,
                Regex.Replace(HttpUtility.HtmlDecode(source), "<[^>]*>", string.Empty), replyId, replyName, rtName);
        }

        private static DateTime parseTime(string s)
        {
            DateTime t;
            // Tries the fixed weekday-month-day-time-offset-year form first, then falls back to
            // DateTime.Parse. If that fails too it throws, which the callers' try blocks catch.
            if (DateTime.TryParseExact(s, "ddd MMM dd HH:mm:ss zzz yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out t))
                return t;
            return DateTime.Parse(s, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// ユーザーストリームの1行
        /// </summary>
        private void otw_StreamLine(Guid uniqKey, string line)
        {
            // Lines tagged with another connection's key belong to an older connection and are
            // dropped.
            if (uniqKey != connectToken)
                return;
            try
            {
                JObject jo = JObject.Parse(line);
                if (jo["delete"] != null)
                {
                    // Delete notices remove the status from Home and Mentions only when deletion
                    // is enabled in settings.
                    string id = (string)jo["delete"]["status"]["id_str"];
                    this.Invoke((MethodInvoker)delegate
                    {
                        if (settingData.deleteEnable)
                        {
                            deleteRow2(timelineDt, id);
                            deleteRow2(timelineMn, id);
                        }
                    });
                }
                else if (jo["text"] != null)
                {
                    DataTable rows = clearDt.Clone();
                    // The JSON is converted to XML under a "status" root so stream statuses reuse
                    // addXmlRow. The same rows table can feed both merges because mergeRows copies
                    // each row's values.
                    addXmlRow(rows, JsonConvert.DeserializeXmlNode(line, "status").DocumentElement);
                    this.Invoke((MethodInvoker)delegate
                    {
                        if (!PauseHome)
                            mergeTimeLine(0, rows);
                        // A mention is detected by the text containing "@"+curName as a plain
                        // substring.
                        if (((string)jo["text"]).Contains("@" + curName) && !PauseMens)
                            mergeTimeLine(1, rows);
                    });
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }
        }
        #endregion

        /// <summary>
        /// 新着をメールで送る（設定された時間帯・間隔のときだけ）
        /// </summary>
        private void sendMail(List<DataRow> rows, bool home)
        {
            // Sends only when the feature is on for this timeline, checkMailTime passes and
            // mailMargin minutes have passed; for example, with margin 10, nothing goes out until
            // 10 minutes after the last mail.
            if (!(home ? settingData.useMailSendTimeLine : settingData.useMailSendMentions) || !checkMailTime()
                || DateTime.Now < lastMailTime.AddMinutes(settingData.mailMargin))
                return;

            StringBuilder sb = new StringBuilder();
            foreach (DataRow dr in rows)
            {
                if (home && settingData.useMailSendTimeLineFilter.Length > 0 && !dr["Status"].ToString().Contains(settingData.useMailSendTimeLineFilter))
                    continue;
                try
                {
                    // logFormat receives Name, Status, Time, Id, IMGUrl as {0}–{4}; a row the
                    // format cannot handle is skipped.
                    sb.AppendLine(string.Format(settingData.logFormat, dr["Name"], dr["Status"], dr["Time"], dr["Id"], dr["IMGUrl"]));
                }
                catch (FormatException) { }
            }
            if (sb.Length == 0)
                return;
            // The time is recorded before the send starts, so the interval counts from the attempt
            // whatever MailSendSub returns.
            lastMailTime = DateTime.Now;
            Func<string, bool> send = new Func<string, bool>(MailSendSub);
            send.BeginInvoke(sb.ToString(), null, null);
        }

        #region 右クリックメニュー・選択
        private void dataGridView1_MouseUp(object sender, MouseEventArgs e)
        {
            C1FlexGrid grid = (C1FlexGrid)sender;
            int row = grid.HitTest(e.X, e.Y).Row;
            // Row 0 is the header, so only right clicks on data rows open the menu.
            if (e.Button != MouseButtons.Right || row < 1)
                return;

            tmpLine = grid;
            tmpLineNo = row;
            tmpName = grid.Rows[row]["ScreenName"].ToString();
            tmpId = grid.Rows[row]["Id"].ToString();
            tmpStatus = grid.Rows[row]["Status"].ToString();

            tmpStrip = new ContextMenuStrip();
            tmpStrip.Items.Add("返信", null, new EventHandler(res_Click));
            tmpStrip.Items.Add("公式RT", null, new EventHandler(ret1_Click));
            tmpStrip.Items.Add("引用RT", null, new EventHandler(ret2_Click));
            // true.Equals is false for DBNull as well as false, so a missing value shows the
            // add-favourite label.
            tmpStrip.Items.Add(true.Equals(grid.Rows[row]["favorited"]) ? "お気に入り解除" : "お気に入り", null, new EventHandler(fab_Click));
            tmpStrip.Items.Add("削除", null, new EventHandler(del_Click));
            tmpStrip.Items.Add("ユーザーTL", null, new EventHandler(utl_Click));
            tmpStrip.Items.Add("ブラウザで開く", null, new EventHandler(userPage_Click));
            tmpStrip.Items.Add("マーク", null, new EventHandler(mark_Click));
            tmpStrip.Items.Add("さかのぼる", null, new EventHandler(mimore_Click));
            tmpStrip.Items.Add("ブロック", null, delegate { postFromId(4, tmpName); });
            tmpStrip.Items.Add("ブロック解除", null, delegate { postFromId(5, tmpName); });
            followItem = new ToolStripMenuItem("フォロー確認中");
            tmpStrip.Items.Add(followItem);
            tmpStrip.Tag = 0;
            // The follow menu item is created as a placeholder and filled in by getFollowerCheck
            // running in the background while the menu is open.
            simpleDelegate check = new simpleDelegate(getFollowerCheck);
            check.BeginInvoke(null, null);
            tmpStrip.Show(grid, e.Location);
        }

        private void dataGridView1_SelChange(object sender, EventArgs e)
        {
            C1FlexGrid grid = (C1FlexGrid)sender;
            if (!settingData.ShowSelection || grid.Selection.r1 < 1)
                return;
            Row r = grid.Rows[grid.Selection.r1];
            string name = r["ScreenName"].ToString();
            // nameVisibleType 0 shows the screen name, 1 the display name, and 2
            // "Name(screen_name)".
            if (settingData.nameVisibleType == 1)
                name = r["Name"].ToString();
            else if (settingData.nameVisibleType == 2)
                name = r["Name"] + "(" + name + ")";
            toolStripStatusLabel2.Text = name + ": " + r["Status"] + (settingData.showClientName ? " [" + r["Source"] + "]" : string.Empty);
        }

        /// <summary>
        /// Search tab grids forward their events to the main grid handlers, so all grids share one
        /// set of right-click, double-click and key behaviour.
        /// </summary>
        private void st_OnDgMouseUp(object sender, MouseEventArgs e)
        {
            dataGridView1_MouseUp(sender, e);
        }

        private void st_OnDgDoubleClick(object sender, MouseEventArgs e)
        {
            dataGridView1_MouseDoubleClick(sender, e);
        }

        private void st_OnDgKeyDown(object sender, KeyEventArgs e)
        {
            dataGridView1_KeyDown(sender, e);
        }
        #endregion

        private void button1_Click(object sender, EventArgs e)
        {
            // Non-empty input goes to the post path through button1_MouseDown with a synthetic
            // right-button event; empty input refreshes whichever tab is selected.
            if (textBox1.Text.Trim().Length > 0)
            {
                if (settingData.chgShortUrlMode)
                    changeShortUrl();
                button1_MouseDown(sender, new MouseEventArgs(MouseButtons.Right, 1, 0, 0, 0));
            }
            else if (tabControl4.SelectedTab == tabPage1)
                getTline(0);
            else if (tabControl4.SelectedTab == tabPage2)
                getTline(1);
            else if (tabControl4.SelectedTab == tabPage5)
                getTline(2);
            else if (tabControl4.SelectedTab is SearchTab)
                getTline(9);
        }

        private void button7_Click(object sender, EventArgs e)
        {
            getTline(2);
        }

        private void PauseToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // Each of the three fixed tabs has its own pause flag, and the menu check mark mirrors
            // the flag just toggled.
            if (tabControl4.SelectedTab == tabPage1)
                PauseToolStripMenuItem.Checked = PauseHome = !PauseHome;
            else if (tabControl4.SelectedTab == tabPage2)
                PauseToolStripMenuItem.Checked = PauseMens = !PauseMens;
            else if (tabControl4.SelectedTab == tabPage5)
                PauseToolStripMenuItem.Checked = PauseSearch = !PauseSearch;
        }

        /// <summary>
        /// MonoではAlt+矢印がKeyPreviewより先にフォーカス移動に使われるため、ここでMainForm_KeyDownに渡す
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (keyData == (Keys.Alt | Keys.Down))
            {
                // Only Alt+Down is intercepted, and returning true marks it handled so the focus
                // change does not also happen.
                MainForm_KeyDown(this, new KeyEventArgs(keyData));
                return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        #region アカウント追加
        private void button2_Click(object sender, EventArgs e)
        {
            string url;
            try
            {
                // First step of the PIN flow; the same authOtw must be kept for button3_Click. If
                // no browser can be started, the URL is copied to the clipboard and shown instead.
                authOtw.ConsumerKey = consKey;
                authOtw.ConsumerSecret = consSecret;
                url = authOtw.AuthorizationLinkGet();
            }
            catch
            {
                MessageBox.Show(this, "認証の開始に失敗しました", "エラー", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            toolStripStatusLabel1.Text = "ブラウザで許可し、表示されたPINを入力してください";
            try
            {
                if (settingData.openBrowser.Trim().Length == 0)
                    Process.Start(url);
                else
                    Process.Start(settingData.openBrowser.Trim(), url);
            }
            catch
            {
                Clipboard.SetText(url);
                MessageBox.Show(this, "ブラウザを開けませんでした。次のURL（クリップボードにコピーしました）を開いてください\r\n" + url, "認証");
            }
        }

        private void button3_Click(object sender, EventArgs e)
        {
            if (textBox2.Text.Trim().Length == 0)
            {
                MessageBox.Show(this, "PINを入力してください", "エラー", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            try
            {
                // Exchanges the PIN for the new account's token and secret. The combo box data
                // source is set to null and back so the new entry appears, then the account is
                // selected and saved at once.
                authOtw.AccessTokenGet(textBox2.Text.Trim());
            }
            catch
            {
                MessageBox.Show(this, "認証に失敗しました", "エラー", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            Members m = new Members();
            m.screen_name = authOtw.ScreenName;
            m.token = authOtw.Token;
            m.tokensecret = authOtw.TokenSecret;
            UserList.Add(m);
            comboBox1.DataSource = null;
            comboBox1.DataSource = UserList;
            comboBox1.DisplayMember = "screen_name";
            comboBox1.SelectedIndex = UserList.Count - 1;
            settingData.memberCollection = (Members[])UserList.ToArray(typeof(Members));
            textBox2.Text = string.Empty;
            saveSetting();
            toolStripStatusLabel1.Text = m.screen_name + "を追加しました";
        }
        #endregion

        private void fontSetButton_Click(object sender, EventArgs e)
        {
            using (FontDialog fd = new FontDialog())
            {
                // Only the family name and size are stored; style from the dialog is dropped.
                fd.Font = new Font(settingData.fontFamily, settingData.fontSize);
                if (fd.ShowDialog(this) == DialogResult.OK)
                {
                    settingData.fontFamily = fd.Font.Name;
                    settingData.fontSize = fd.Font.Size;
                }
            }
        }

        /// <summary>
        /// ログインユーザーのリスト一覧を読み込む
        /// </summary>
        private void getListList()
        {
            // Maps each list's full_name to its id and replaces SearchTab.listIds as a whole; the
            // map is static, so every search tab sees it. A failed request or parse leaves the old
            // map and listLoaded unchanged.
            string res = getWebTwitter(oAuthTwitter.Method.GET, "http://api.twitter.com/1/lists.xml?screen_name=" + twEnc(curName), string.Empty);
            try
            {
                XmlDocument xml = new XmlDocument();
                xml.LoadXml(res);
                Dictionary<string, string> lists = new Dictionary<string, string>();
                foreach (XmlNode n in xml.GetElementsByTagName("list"))
                {
                    lists[n["full_name"].InnerText] = n["id"].InnerText;
                }
                SearchTab.listIds = lists;
                listLoaded = true;
            }
            catch
            {
                statusMessage2("リストの取得に失敗しました");
            }
        }

        private void statusMessage(string message)
        {
            // Calls from other threads are queued with BeginInvoke so background fetches never
            // wait on the UI.
            if (this.InvokeRequired)
                this.BeginInvoke(new Action<string>(statusMessage), message);
            else
                toolStripStatusLabel1.Text = message;
        }

        private void statusMessage2(string message)
        {
            if (this.InvokeRequired)
                this.BeginInvoke(new Action<string>(statusMessage2), message);
            else
                toolStripStatusLabel2.Text = message;
        }

        /// <summary>
        /// パラメータ値をURLエンコードする（UTF-8）
        /// </summary>
        private string twEnc(string value)
        {
            // Percent-encodes in UTF-8; for example "a b" becomes "a%20b" and "@" becomes "%40".
            return Uri.EscapeDataString(value);
        }

        /// <summary>
        /// textの中でschemeが始まる位置をすべて登録する
        /// </summary>
        private void setDicList(string text, string scheme, Dictionary<int, string> dic)
        {
            // Records every start index as a key with a null value. Searching from i + 1 also
            // finds overlapping matches: "aa" in "aaa" gives keys 0 and 1.
            for (int i = text.IndexOf(scheme); i >= 0; i = text.IndexOf(scheme, i + 1))
            {
                dic[i] = null;
            }
        }

        /// <summary>
        /// 表のアイコンを取得しなおす
        /// </summary>
        private void reloadImage(DataTable dt)
        {
            foreach (DataRow dr in dt.Rows)
            {
                // A null image is stored as DBNull, because a DataRow cell cannot hold null.
                dr["IC"] = (object)getImageData(dr["IMGUrl"].ToString(), dr["UserID"].ToString()) ?? DBNull.Value;
            }
        }
    }
}
