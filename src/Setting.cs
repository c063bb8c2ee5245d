/*
 * Holds every user option as public fields whose initializers are the defaults, grouped into
 * screen, account, timeline, log and mail sections. It also holds the account records (Members)
 * and saved search tabs (TabInfo) they refer to. Alongside them sit the delegate types the program
 * shares. Arrays start empty rather than null, so code can loop over them before any account, NG
 * word or saved tab exists.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace NorsaTec
{
    public delegate void simpleDelegate();
    public delegate void updateDataDelegate(int type);
    public delegate void updateDataDelegateOrigin(int type, int option);
    public delegate bool postTwitterDelegate(string status, string token, string tokenSecret);

    /// <summary>
    /// 設定データ（プログラムのフォルダにXMLで保存する）
    /// </summary>
    public class Setting
    {
        public const string FileName = "setting.xml";

        #region 画面
        public int fWidth = 640;
        public int fHeight = 560;
        public int fTop = 50;
        public int fLeft = 50;
        public int mainHeight = 400;
        /// <summary>
        /// A composite format string with one placeholder, {0}, for use with string.Format.
        /// </summary>
        public string TitleBarDisp = "NorsaTec {0}";
        public bool InTaskTray = false;
        public bool updateShowMainWindow = false;
        public bool FontChange = false;
        public bool fontFormTarget = false;
        public string fontFamily = "MS UI Gothic";
        public float fontSize = 9;
        public bool useMutex = true;
        #endregion

        #region アカウント
        /// <summary>
        /// membersIndex -1 points at no entry, which agrees with the empty account array; any other
        /// value must stay below memberCollection.Length.
        /// </summary>
        public Members[] memberCollection = new Members[0];
        public int membersIndex = -1;
        #endregion

        #region タイムライン
        public int tlCount = 20;
        public bool useCash = true;
        public bool viewIcon = true;
        public bool autoReload = true;
        public string retweetMark = "RT";
        public string constHushTag = string.Empty;
        public int nameVisibleType = 0;
        public bool MoreReadNotClear = false;
        public bool showClientName = false;
        public bool ShowUserReTweet = true;
        public bool InReplyToRT = false;
        public bool jpSearchFlg = false;
        public bool MensColorChange = true;
        public bool chgTcoMode = false;
        public bool chgShortUrlMode = false;
        public bool ShowSelection = true;
        public bool deleteEnable = true;
        public bool retweetSourceDisp = true;
        public int logMaxTL = 1000;
        public int logMaxSC = 500;
        public string[] NgWords = new string[0];
        public string openBrowser = string.Empty;
        /// <summary>
        /// This is the type TextBox.AutoCompleteCustomSource takes, so the history can be handed
        /// straight to a search box.
        /// </summary>
        public AutoCompleteStringCollection searchHistory = new AutoCompleteStringCollection();
        public TabInfo[] SavedTabInfo = new TabInfo[0];
        #endregion

        #region ログ
        public bool logWrite = false;
        /// <summary>
        /// The path is computed from the program folder each time a Setting is constructed: a log
        /// subfolder beside the executable.
        /// </summary>
        public string logDirectory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "log");
        /// <summary>
        /// Five arguments are expected, {0} to {4}, and {2} carries a date-time format, so the
        /// third argument passed must be a DateTime or another IFormattable that accepts that
        /// pattern.
        /// </summary>
        public string logFormat = "{2:yyyy/MM/dd HH:mm:ss} {0}: {1} ({3}) {4}";
        /// <summary>
        /// A decimal holds any 64-bit status id exactly, which int could not.
        /// </summary>
        public decimal lastLogId = 0;
        #endregion

        #region メール
        public bool useMailSendTimeLine = false;
        public bool useMailSendMentions = false;
        public string useMailSendTimeLineFilter = string.Empty;
        public string mailSendTime = string.Empty;
        public int mailMargin = 10;
        public string mailMessageTitle = "NorsaTec 新着";
        public string mailSendTo = string.Empty;
        public string fromAddr = string.Empty;
        public string smtpServer = string.Empty;
        /// <summary>
        /// 25 is the standard SMTP port and 110 below the standard POP3 port; both apply only when
        /// a server name is set.
        /// </summary>
        public int smtpServerPort = 25;
        public bool useSmtpAuth = false;
        public string smtpUser = string.Empty;
        public string smtpPass = string.Empty;
        /// <summary>
        /// When true, the mail sender is to sign in to popServer first, the POP-before-SMTP scheme,
        /// instead of or besides SMTP authentication.
        /// </summary>
        public bool usePopBeforeSmtp = false;
        public string popServer = string.Empty;
        public int popServerPort = 110;
        #endregion
    }

    /// <summary>
    /// 登録アカウント
    /// </summary>
    public class Members
    {
        /// <summary>
        /// token and tokensecret form an OAuth access-token pair, the same two values
        /// postTwitterDelegate takes.
        /// </summary>
        public string screen_name { get; set; }
        public string token { get; set; }
        public string tokensecret { get; set; }
    }

    /// <summary>
    /// 保存した検索タブ
    /// </summary>
    public class TabInfo
    {
        public int lastSearchIndex;
        public string lastSearchTarm;
    }
}
