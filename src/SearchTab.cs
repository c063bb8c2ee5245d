/*
 * Builds a search tab: a top strip with a kind dropdown, query box, list dropdown, info button and
 * auto-reload checkbox, above a grid that fills the rest. The tab itself fetches nothing. It
 * re-raises grid mouse and key events, the button click, a one-minute timer tick and list-refresh
 * requests as its own events for the owner to act on. A comboBox2 index becomes a PostType through
 * KindTypes, and listIds is static, so every tab shares one set of list names.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Windows.Forms;

namespace NorsaTec
{
    /// <summary>
    /// 検索タブの種類（comboBox2の並び順に対応）
    /// </summary>
    public enum PostType
    {
        /// <summary>
        /// These values are not comboBox2 indices and have gaps. Convert a selected index through
        /// SearchTab.KindTypes; for example, index 3 (フォロワー) gives Followers, which is 7.
        /// </summary>
        UserTimeLine = 1,
        Search = 3,
        Following = 4,
        RecieveDM = 5,
        Followers = 7,
        UserSearch = 10,
        List = 11
    }

    /// <summary>
    /// 検索タブ
    /// </summary>
    public class SearchTab : TabPage
    {
        public delegate void dgMouseDeleg(object sender, MouseEventArgs e);
        public delegate void dgKeyDownDeleg(object sender, KeyEventArgs e);
        public delegate void dgButtonDown(object sender, EventArgs e);
        public delegate void dgReloadAction(SearchTab st);
        public delegate bool listUpdateDeleg();

        public event dgMouseDeleg OnDgDoubleClick;
        public event dgMouseDeleg OnDgMouseUp;
        public event dgKeyDownDeleg OnDgKeyDown;
        public event dgButtonDown OnUInfoGetButtonDown;
        public event dgReloadAction AutoReloadEvent;
        public event listUpdateDeleg listUpdate;

        /// <summary>
        /// comboBox2の並び順に対応するPostType
        /// </summary>
        public static readonly PostType[] KindTypes = { PostType.UserTimeLine, PostType.Search, PostType.Following,
            PostType.Followers, PostType.RecieveDM, PostType.UserSearch, PostType.List };

        /// <summary>
        /// 読み込んだリスト（表示名→list_id）
        /// </summary>
        public static Dictionary<string, string> listIds = new Dictionary<string, string>();

        public C1.Win.C1FlexGrid.C1FlexGrid dataGridView3 = new C1.Win.C1FlexGrid.C1FlexGrid();
        public TextBox textBox3 = new TextBox();
        public ComboBox comboBox2 = new ComboBox();
        public ComboBox listDrop = new ComboBox();
        public CheckBox autoReload = new CheckBox();
        public Button uInfoButton = new Button();
        private Timer reloadTimer = new Timer();

        public int lastSearchType = 0;
        public int lastSearchPage = 1;
        /// <summary>
        /// さかのぼりの種類 0.なし 1.Home 2.Mentions 3.検索
        /// </summary>
        public int moreReadType = 0;
        public string moreReadFunc1 = string.Empty;
        /// <summary>
        /// -1 is the value that asks a cursored Twitter call, such as a followers list, for its
        /// first page.
        /// </summary>
        public string moreCursor = "-1";
        public int tabIndex = 0;
        public bool SavedTab = false;
        public int SavedTabInfoNo = 0;
        public DataTable tabTimeLine;

        public SearchTab()
        {
            Panel panel = new Panel();
            panel.Dock = DockStyle.Top;
            panel.Height = 28;
            comboBox2.DropDownStyle = ComboBoxStyle.DropDownList;
            // This order must match KindTypes entry for entry; reordering or inserting here alone
            // maps a selection to the wrong PostType.
            comboBox2.Items.AddRange(new object[] { "ユーザーTL", "キーワード検索", "フォロー", "フォロワー", "受信DM", "ユーザー検索", "リスト" });
            comboBox2.SetBounds(3, 3, 100, 21);
            textBox3.SetBounds(106, 3, 150, 21);
            // Suggestions come only from textBox3.AutoCompleteCustomSource, which this constructor
            // leaves at its default.
            textBox3.AutoCompleteMode = AutoCompleteMode.SuggestAppend;
            textBox3.AutoCompleteSource = AutoCompleteSource.CustomSource;
            listDrop.DropDownStyle = ComboBoxStyle.DropDownList;
            listDrop.SetBounds(259, 3, 120, 21);
            listDrop.DropDown += new EventHandler(listDrop_DropDown);
            uInfoButton.SetBounds(382, 2, 50, 23);
            uInfoButton.Text = "情報";
            // Each forwarder checks for a subscriber first, so a tab with no handlers attached
            // ignores the input instead of throwing.
            uInfoButton.Click += delegate(object s, EventArgs e) { if (OnUInfoGetButtonDown != null) OnUInfoGetButtonDown(s, e); };
            autoReload.SetBounds(436, 3, 90, 21);
            autoReload.Text = "自動更新";
            // Only this box starts or stops the timer, so a new tab never auto-reloads until the
            // box is ticked.
            autoReload.CheckedChanged += delegate { reloadTimer.Enabled = autoReload.Checked; };
            // 60 × 1000 ms gives one AutoReloadEvent a minute while enabled.
            reloadTimer.Interval = 60 * 1000;
            reloadTimer.Tick += delegate { if (AutoReloadEvent != null) AutoReloadEvent(this); };
            panel.Controls.AddRange(new Control[] { comboBox2, textBox3, listDrop, uInfoButton, autoReload });

            dataGridView3.Dock = DockStyle.Fill;
            dataGridView3.MouseDoubleClick += delegate(object s, MouseEventArgs e) { if (OnDgDoubleClick != null) OnDgDoubleClick(s, e); };
            dataGridView3.MouseUp += delegate(object s, MouseEventArgs e) { if (OnDgMouseUp != null) OnDgMouseUp(s, e); };
            dataGridView3.KeyDown += delegate(object s, KeyEventArgs e) { if (OnDgKeyDown != null) OnDgKeyDown(s, e); };
            // Named styles are registered on the grid so the owner can give them to rows by these
            // exact names, spelling included.
            dataGridView3.Styles.Add("MensStye").BackColor = Color.MistyRose;
            dataGridView3.Styles.Add("test").BackColor = Color.LightYellow;

            Text = "Search";
            // The dropdown takes whatever listIds holds at construction; later changes show only
            // after a refill from listDrop_DropDown.
            fillList();
            // The Fill grid is added before the Top panel because WinForms docks from the
            // last-added control back. In the other order the grid would take the whole page and
            // sit under the panel.
            Controls.Add(dataGridView3);
            Controls.Add(panel);
        }

        private void listDrop_DropDown(object sender, EventArgs e)
        {
            // A refill happens only when a listUpdate handler exists and returns true, meaning the
            // shared listIds changed.
            if (listUpdate != null && listUpdate())
                fillList();
        }

        /// <summary>
        /// 読み込み済みのリストをlistDropに入れる
        /// </summary>
        private void fillList()
        {
            // Clearing the items drops the selection, so the shown name is saved first and set
            // back, reselecting the same list when it still exists.
            string cur = listDrop.Text;
            listDrop.Items.Clear();
            foreach (string name in listIds.Keys)
                listDrop.Items.Add(name);
            listDrop.Text = cur;
        }

        protected override void Dispose(bool disposing)
        {
            // The timer is a component, not a child control, so the base TabPage disposal would
            // not reach it.
            if (disposing)
                reloadTimer.Dispose();
            base.Dispose(disposing);
        }
    }
}
