/*
 * Declares the state of a Twitter client's main window. This includes compile-time constants for
 * the REST and search endpoints, the Windows Forms and C1FlexGrid controls behind its tabs, status
 * strip, tray icon and context menus, and the flags, last-received tweet IDs, DataTable copies,
 * plugin list and icons held between events. The endpoints that act on one tweet or user contain a
 * {0} composite-format placeholder, so the ID has to be substituted before the URL is usable. The
 * only behaviour here is Dispose, which releases the component container and then the form itself.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Net.Mail;
using System.Net.NetworkInformation;
using System.Threading;
using System.Windows.Forms;

using oAuthLib;
using NorsaTecIPlugin;
using Newtonsoft.Json;

namespace NorsaTec
{
    public partial class MainForm : Form
    {
        private const string defConsKey = "YOUR_CONSUMER_KEY";
        private const string defConsSecret = "YOUR_CONSUMER_SECRET";
        private const string DefFont = "MS UI Gothic";
        
        #region 各URL
        /// <summary>
        /// HomeTimeLineのURL
        /// </summary>
        private const string tlUrl  = "http://api.twitter.com/1/statuses/home_timeline.xml";

        /// <summary>
        /// mentionsTimeLineのURL
        /// </summary>
        private const string mnUrl  = "http://api.twitter.com/1/statuses/mentions.xml";

        /// <summary>
        /// 検索タブのURL
        /// </summary>
        private const string serUrl = "http://search.twitter.com/search.json";

        /// <summary>
        /// ユーザーのタイムラインを取得するURL
        /// </summary>
        private const string usrUrl = "http://api.twitter.com/1/statuses/user_timeline.xml";

        /// <summary>
        /// ユーザー検索用のURL
        /// </summary>
        private const string usrSerUrl = "http://api.twitter.com/1/users/search.xml";

        /// <summary>
        /// 書き込み用のURL
        /// </summary>
        private const string postUrl = "http://api.twitter.com/1/statuses/update.xml";

        /// <summary>
        /// ツイートの削除用URL
        /// </summary>
        private const string delUrl  = "http://api.twitter.com/1/statuses/destroy/{0}.xml";

        /// <summary>
        /// リツイートを行うURL
        /// </summary>
        private const string retUrl  = "http://api.twitter.com/1/statuses/retweet/{0}.xml";

        /// <summary>
        /// ふぁぼを行うURL
        /// </summary>
        private const string fabUrl  = "http://api.twitter.com/1/favorites/create/{0}.xml";

        /// <summary>
        /// ふぁぼった発言を削除するURL
        /// </summary>
        private const string fabdelUrl = "http://api.twitter.com/1/favorites/destroy/{0}.xml";

        /// <summary>
        /// ブロックするための(ry
        /// </summary>
        private const string blockUrl = "http://api.twitter.com/1/blocks/create/{0}.xml";

        /// <summary>
        /// ブロックを解除するための(ry
        /// </summary>
        private const string unblockUrl = "http://api.twitter.com/1/blocks/destroy/{0}.xml";

        /// <summary>
        /// Query fragment in name=value form with no leading ? or &amp;, so whatever appends it to
        /// an endpoint must supply the separator; for example tlUrl + "?" + EntitiesString yields
        /// home_timeline.xml?include_entities=t.
        /// </summary>
        private const string EntitiesString = "include_entities=t";
        #endregion

        /// <summary>
        /// Designer-style container for components; nothing here assigns it, so it can be null,
        /// which is why Dispose tests it before use.
        /// </summary>
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.StatusStrip statusStrip1;
        /// <summary>
        /// Despite the names, statusBar1 and statusBar2 are ToolStripStatusLabel items hosted in a
        /// StatusStrip, not StatusBar controls, so their text goes through each label's Text
        /// property.
        /// </summary>
        private System.Windows.Forms.ToolStripStatusLabel statusBar1;
        private System.Windows.Forms.NotifyIcon notifyIcon1;
        private System.Windows.Forms.ToolStripStatusLabel statusBar2;
        private System.Windows.Forms.TabPage tabPage4;
        private System.Windows.Forms.CheckBox useSmtpAuth;
        private System.Windows.Forms.Label label16;
        /// <summary>
        /// NumericUpDown values such as this port and the other spinners below are decimal, so they
        /// need an explicit conversion before being used as an int port or interval.
        /// </summary>
        private System.Windows.Forms.NumericUpDown popPortNo;
        private System.Windows.Forms.Label label15;
        private System.Windows.Forms.TextBox popServer;
        private System.Windows.Forms.TextBox fromAddr;
        private System.Windows.Forms.TextBox sendToAddrText;
        private System.Windows.Forms.TextBox mailFilterText;
        private System.Windows.Forms.TextBox passwordText;
        private System.Windows.Forms.TextBox userIDText;
        private System.Windows.Forms.TextBox smtpServerText;
        private System.Windows.Forms.Label label14;
        private System.Windows.Forms.NumericUpDown portNumber;
        private System.Windows.Forms.Label label13;
        private System.Windows.Forms.Label label12;
        private System.Windows.Forms.Label label11;
        private System.Windows.Forms.Label label10;
        private System.Windows.Forms.NumericUpDown mailTimeSpan;
        private System.Windows.Forms.Label label9;
        private System.Windows.Forms.CheckBox useMnMail;
        private System.Windows.Forms.CheckBox useTLMail;
        private System.Windows.Forms.Label label8;
        private System.Windows.Forms.Label label7;
        private System.Windows.Forms.CheckBox usePbS;
        private System.Windows.Forms.Label label6;
        private System.Windows.Forms.TabPage tabPage3;
        private System.Windows.Forms.Label verLabel;
        private System.Windows.Forms.CheckBox checkBox2;
        private System.Windows.Forms.Label label5;
        private System.Windows.Forms.TextBox textBox4;
        private System.Windows.Forms.TextBox textBox2;
        private System.Windows.Forms.CheckBox checkBox1;
        private System.Windows.Forms.Label label4;
        private System.Windows.Forms.NumericUpDown numericUpDown3;
        private System.Windows.Forms.NumericUpDown numericUpDown2;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.NumericUpDown numericUpDown1;
        private System.Windows.Forms.Button button4;
        private System.Windows.Forms.ComboBox comboBox1;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Button button3;
        private System.Windows.Forms.Button button2;
        private System.Windows.Forms.TabPage tabPage2;
        /// <summary>
        /// Named like a DataGridView, but this and dataGridView1 below are C1FlexGrid controls, so
        /// rows, cells and styles follow the C1FlexGrid API rather than the standard grid's.
        /// </summary>
        private C1.Win.C1FlexGrid.C1FlexGrid dataGridView2;
        private System.Windows.Forms.TabPage tabPage1;
        private C1.Win.C1FlexGrid.C1FlexGrid dataGridView1;
        private System.Windows.Forms.TabControl tabControl4;
        private System.Windows.Forms.SplitContainer splitContainer1;
        private System.Windows.Forms.TextBox textBox1;
        private System.Windows.Forms.Button button1;
        private System.Windows.Forms.Label label17;
        private System.Windows.Forms.Button button6;
        private System.Windows.Forms.CheckBox checkBox3;
        private System.Windows.Forms.ToolStripStatusLabel toolStripStatusLabel1;
        private System.Windows.Forms.ToolStripStatusLabel toolStripStatusLabel2;
        private System.Windows.Forms.CheckBox checkBox4;
        private System.Windows.Forms.CheckBox chkLogWrite;
        private System.Windows.Forms.TextBox FooterText;
        private System.Windows.Forms.Label label18;
        private System.Windows.Forms.ComboBox nameVisibleList;
        private System.Windows.Forms.Label label19;
        private System.Windows.Forms.CheckBox inTaskTray;
        private System.Windows.Forms.ContextMenuStrip contextMenuStrip1;
        private System.Windows.Forms.ToolStripMenuItem ViewToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem EndToolStripMenuItem;
        private System.Windows.Forms.ContextMenuStrip contextMenuStrip2;
        private System.Windows.Forms.ToolStripMenuItem AddTabToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem UnLoadTabToolStripMenuItem;
        private System.Windows.Forms.CheckBox MoreReadCheck;
        private System.Windows.Forms.ToolStripMenuItem CloseTabToolStripMenuItem;
        private System.Windows.Forms.CheckBox showClientCheck;
        private System.Windows.Forms.ToolStripMenuItem TabSaveToolStripMenuItem;
        private System.Windows.Forms.CheckBox checkBox5;
        private System.Windows.Forms.Button button5;
        private System.Windows.Forms.CheckBox ShowUserReTweet;
        private System.Windows.Forms.CheckBox InReplyToRT;
        private System.Windows.Forms.CheckBox jpSearchCheck;
        private System.Windows.Forms.CheckBox MensColorChg;
        private System.Windows.Forms.Button fontSetButton;
        private System.Windows.Forms.CheckBox fontChangeCheck;
        private System.Windows.Forms.CheckBox fontTargetCheck;
        private System.Windows.Forms.CheckBox chgTcoModeChk;
        private System.Windows.Forms.CheckBox chgShortUrl;
        private System.Windows.Forms.Label label20;
        private System.Windows.Forms.TextBox NgWordText;
        private System.Windows.Forms.TabPage tabPage5;
        private C1.Win.C1FlexGrid.C1FlexGrid c1FlexGrid1;
        private System.Windows.Forms.Panel panel1;
        private System.Windows.Forms.Button button8;
        private System.Windows.Forms.Button button7;
        private System.Windows.Forms.TextBox textBox3;
        private System.Windows.Forms.ComboBox comboBox2;
        private System.Windows.Forms.LinkLabel linkLabel1;
        private System.Windows.Forms.Button button9;
        private System.Windows.Forms.ToolStripMenuItem PauseToolStripMenuItem;
        private System.Windows.Forms.CheckBox ViewSelection;
        private System.Windows.Forms.CheckBox deleteEnable;
        private System.Windows.Forms.CheckBox rtViewSource;
        private System.Windows.Forms.NumericUpDown logMaxLineN;
        private System.Windows.Forms.Label label22;
        private System.Windows.Forms.Label label21;
        private System.Windows.Forms.NumericUpDown scMaxLineN;
        private System.Windows.Forms.GroupBox groupBox1;

        /// <summary>
        /// 現在選択しているタブの状態をまとめておくクラス
        /// </summary>
        private SearchTab curst = new SearchTab();    //現在のタブ

        /// <summary>
        /// 現在設定タブで設定を書き換えている時true
        /// 書き換え中は発言欄の情報を書き換えない
        /// </summary>
        private bool CurrentSetting = false;

        private bool connectRetrying = false;   //再試行中フラグ

        /// <summary>
        /// メニューが押された事を確認する為のフラグ
        /// </summary>
        private bool menuFlg = false;

        /// <summary>
        /// タイマースタートフラグ
        /// </summary>
        private bool fstFlg = true;

        /// <summary>
        /// 初起動フラグ
        /// </summary>
        private bool fstGet = true;

        /// <summary>
        /// 各タブさかのぼり停止用フラグ
        /// </summary>
        private bool breakFlg = false;

        #region クロージャ
        /// <summary>
        /// タブ色表示フラグ
        /// </summary>
        private bool tabColorDraw = true;

        /// <summary>
        /// ★タブのIDが書き換わったフラグ
        /// </summary>
        private bool stillChangeUrl = false;

        /// <summary>
        /// 起動時の全体フォント変更フラグ
        /// </summary>
        private bool chgFst = false;

        /// <summary>
        /// フォント変更時の前フォント保持フラグ
        /// </summary>
        private bool backFontChg = false;

        /// <summary>
        /// 前フォントのサイズ
        /// </summary>
        private float backFontSize = 0;

        /// <summary>
        /// 前フォントのフォームへの適用
        /// </summary>
        private bool backFontTarget = false;

        /// <summary>
        /// デフォルトのフォント1
        /// </summary>
        private Font defFont1 = null;
        
        /// <summary>
        /// デフォルトのフォント2
        /// </summary>
        private Font defFontForm = null;

        /// <summary>
        /// 変更するフォント1
        /// </summary>
        private Font chgFont1 = null;
        
        /// <summary>
        /// 変更するフォント2
        /// </summary>
        private Font chgFontForm = null;
        #endregion

        /// <summary>
        /// HomeTimeLine最終受信ツイートID
        /// </summary>
        private ulong lastId = 0;

        /// <summary>
        /// 自分宛リプライ最終受信ツイートID
        /// </summary>
        private ulong mnlastId = 0;

        
        /// <summary>
        /// 1行テストデータ用
        /// </summary>
        private C1.Win.C1FlexGrid.C1FlexGrid tmpLine = new C1.Win.C1FlexGrid.C1FlexGrid();

        /// <summary>
        /// 1時的に退避させる用のカウント
        /// </summary>
        private int tmpLineNo = 0;

        /// <summary>
        /// 現在のHomeのデータテーブル
        /// </summary>
        private System.Data.DataTable timelineDtCpy = new System.Data.DataTable();

        /// <summary>
        /// 現在のMenのデータテーブル
        /// </summary>
        private System.Data.DataTable timelineMnCpy = new System.Data.DataTable();

        /// <summary>
        /// 現在のSearchのデータテーブル
        /// </summary>
        private System.Data.DataTable timelineScCpy;

        /// <summary>
        /// 休憩モード移行のフラグ
        /// </summary>
        private bool PauseHome = false;
        /// <summary>
        /// Pause flags for the other two timelines, kept separate from PauseHome so each can be set
        /// independently; all three start false.
        /// </summary>
        private bool PauseMens = false;
        private bool PauseSearch = false;

        /// <summary>
        /// メール送信の状態を判定するフラグ
        /// </summary>
        private bool mailOk = true;

        /// <summary>
        /// フォロー更新フラグ
        /// </summary>
        private bool tmpFollow = true;

        /// <summary>
        /// Built by a field initializer, so this oAuthTStream exists before the constructor body
        /// runs and can be used by anything the constructor calls.
        /// </summary>
        oAuthLib.oAuthTStream otw = new oAuthTStream();
        /// <summary>
        /// Declared without a value, so it stays null until assigned; a System.Threading.Mutex
        /// wraps an operating-system handle that its owner has to release and dispose.
        /// </summary>
        private Mutex mutex;

        /// <summary>
        /// 設定データ
        /// </summary>
        private Setting settingData;

        /// <summary>
        /// 各タブ情報
        /// </summary>
        private System.Collections.ArrayList UserList = new System.Collections.ArrayList();
        /// <summary>
        /// Starts true, unlike most of the other flags in this class, which start false.
        /// </summary>
        private bool accessFlg=true;

        /// <summary>
        /// タブストリップ
        /// </summary>
        private System.Windows.Forms.ContextMenuStrip tmpStrip = new ContextMenuStrip();

        #region 非同期
        /// <summary>
        /// Holds a delegate of type updateDataDelegateOrigin next to iAsyncResult. In the delegate
        /// asynchronous pattern, the IAsyncResult returned by BeginInvoke is what EndInvoke takes
        /// to collect the result, so the two must belong to the same call.
        /// </summary>
        private updateDataDelegateOrigin udlgt;
        /// <summary>
        /// Null until an asynchronous call is started; its IsCompleted property lets code check
        /// that call without blocking the UI thread.
        /// </summary>
        private IAsyncResult iAsyncResult;
        #endregion

        /// <summary>
        /// フォロー登録ボタン
        /// </summary>
        private System.Windows.Forms.ToolStripMenuItem followItem;

        /// <summary>
        /// タブリスト番号
        /// </summary>
        private int tabListIndex = 0;

        /// <summary>
        /// Plugin descriptions from the NorsaTecIPlugin namespace; left null here, so any code that
        /// reads it before it is filled must allow for null.
        /// </summary>
        PluginInfo[] pluginfos;
        /// <summary>
        /// One flag for each of the User, Url and Hash menu cases, each starting false and set
        /// independently.
        /// </summary>
        private bool useMenuPluginUser = false;
        private bool useMenuPluginUrl = false;
        private bool useMenuPluginHash = false;

        /// <summary>
        /// Two Icon fields, both null until assigned; an Icon owns a native handle, so each one
        /// created needs disposing once it is no longer shown.
        /// </summary>
        private Icon defIcon;
        private Icon updIcon;

        /// <summary>
        /// Standard disposal override: disposing is true when reached through Dispose() and false
        /// on the finalizer path, where other managed objects may already have been finalized and
        /// must not be touched.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // Both conditions matter: managed cleanup is skipped on the finalizer path, and also
            // when no container was ever created, which avoids a NullReferenceException.
            if (disposing && (components != null))
            {
                // Disposing the container disposes each component that was added to it, in one
                // call.
                components.Dispose();
            }
            // Runs on both paths and comes last, so the form's own cleanup, including its window
            // handle and child controls, happens after the container's components are released.
            base.Dispose(disposing);
        }
    }
}
