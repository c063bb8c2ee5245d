/*
 * Holds the form's tweet and notification routines: the time-window check for notification mail,
 * appending timeline rows to a per-account daily log, sending mail with optional POP-before-SMTP,
 * loading user icons through several caches, laying out grid columns, and posting, replying and
 * acting on tweets with retry loops. PostTwitter runs PostTwitterLogic on a delegate thread and
 * pumps UI messages until it finishes, while postFromId sends its request on the calling thread.
 * Every tab change copies the settings controls into settingData and, if a different account is
 * selected, clears both timelines, reloads them and restarts the user stream. Shared state
 * includes settingData, the OAuth client otw, the reply target replyName/replyId and iwidth, which
 * both icon loading and column layout read.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Threading;
using System.Net;
using System.Net.Sockets;
using System.IO;
using System.Data;
using System.Web;
using System.Text.RegularExpressions;
using System.Linq;
using System.Collections;
using C1.Win.C1FlexGrid;
using NorsaTecIPlugin;
using System.Text;
using System.Drawing;
using System.Xml;

namespace NorsaTec
{
    /// <summary>
    /// メインコードです
    /// </summary>
    public partial class MainForm : Form
    {
        /// <summary>
        /// メール送信に指定した時間かどうか。
        /// </summary>
        /// <returns>true.送信する時間 false.送信しないで良い時間</returns>
        private bool checkMailTime()
        {
            // Captured once so that every period is compared against the same instant.
            DateTime now = DateTime.Now;
            //入力されていなかったらとりあえずtrue
            if (settingData.mailSendTime.Trim().Length == 0)
                return true;

            // mailSendTime holds periods separated by '/', each written as "H:M-H:M". For
            // "09:00-12:00/18:30-23:00" at 19:05, the first period passes the start test but fails
            // the end test, and the second passes both, so the method returns true.
            string[] periods;
            string[] startPeriod;
            string[] endPeriod;
            int startH;
            int startM;
            int endH;
            int endM;
            bool startRes;
            bool endRes;

            try
            {
                periods = settingData.mailSendTime.Split('/');
                foreach (string period in periods)
                {
                    startPeriod = period.Split('-');
                    // A period without exactly one '-' is skipped silently rather than treated as
                    // an error.
                    if (startPeriod.Length == 2)
                    {
                        startPeriod = startPeriod[0].Split(':');
                        endPeriod = period.Split('-')[1].Split(':');

                        // Both ends must split into exactly hour and minute, otherwise the period
                        // is skipped.
                        if (startPeriod.Length == 2 && endPeriod.Length == 2)
                        {
                            //数字かどうかのチェックは行っていない。
                            startH = int.Parse(startPeriod[0]);
                            // A non-numeric part throws here and the catch below returns true, so
                            // a malformed period that is reached before any match makes the whole
                            // check succeed.
                            startM = int.Parse(startPeriod[1]);
                            endH = int.Parse(endPeriod[0]);
                            endM = int.Parse(endPeriod[1]);

                            // Start is inclusive: now must be at or after startH:startM on the
                            // same day.
                            startRes = false;
                            if (startH < now.Hour)
                                startRes = true;
                            else if (startH == now.Hour && startM <= now.Minute)
                                startRes = true;

                            if (startRes)
                            {
                                // End is also inclusive. Both tests use clock time within one day,
                                // so a period whose end is earlier than its start, such as
                                // 22:00-02:00, can never match.
                                if (endH > now.Hour)
                                    endRes = true;
                                else if (endH == now.Hour && endM >= now.Minute)
                                    endRes = true;
                                else
                                    endRes = false;

                                if (endRes)
                                    return true;
                            }
                        }
                    }
                }

                //どれにも当てはまらなければ送信しない時間だと判断
                return false;
            }
            //例外をトラップしたら要は入力ミスなので、取りあえず送信する設定のtrueを返す。
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// 全てを知らせロガーに投げるルーチン
        /// </summary>
        /// <param name="dr">タイムラインの内容</param>
        private void WriteLog(DataRow dr)
        {
            // The row's Id is compared numerically with the last id written, so only rows with
            // ascending ids get logged, and a row older than the last written one is skipped.
            decimal id = decimal.Parse(dr["Id"].ToString());

            //リプライ取得時に発火させない様に、最後に書き込んだIDと比較して判断
            if (id <= settingData.lastLogId)
                return;
            else
                settingData.lastLogId = id;

            string log = string.Empty;

            // The file name is the current account name plus the local date in yyyyMMdd form, so
            // each account gets one log file per day.
            string path = curName + "_" + DateTime.Now.ToString("yyyyMMdd");

            log = Path.Combine(settingData.logDirectory, path + ".log");

            // Opened in append mode with Shift_JIS encoding, so lines from earlier calls on the
            // same day are kept.
            using (StreamWriter sw = new StreamWriter(log, true,System.Text.Encoding.GetEncoding("sjis")))
            {
                string sendDat;
                try
                {
                    // logFormat receives Name, Status, Time, Id and IMGUrl as placeholders {0} to
                    // {4}. A bad format string is swallowed by the empty catch, but lastLogId has
                    // already moved forward, so that row is not retried.
                    sendDat = string.Format(settingData.logFormat, new object[] { dr["Name"], dr["Status"], dr["Time"], dr["Id"], dr["IMGUrl"] });
                    sw.WriteLine(sendDat);
                }
                catch { }
                finally
                {
                    try
                    {
                        sw.Close();
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// 新着発生時に画面をアップデートする。（表示する設定の時だけ）
        /// </summary>
        private void updateShow()
        {
            // With the show-on-update setting, a hidden form is restored from the tray (shown,
            // normal state, taskbar entry back, tray icon hidden, menuFlg cleared) and then
            // activated.
            if (settingData.updateShowMainWindow)
            {
                if (!this.Visible)
                {
                    this.Show();
                    this.WindowState = FormWindowState.Normal;
                    this.ShowInTaskbar = true;
                    notifyIcon1.Visible = false;
                    menuFlg = false;
                }
                this.Activate();
            }
            else if (!this.Visible)
                notifyIcon1.Icon = updIcon;

            // tabColorDraw is cleared again in tabControl4_SelectedIndexChanged when the tab at
            // index 1 is selected.
            if (chgFst)
                tabColorDraw = true;
        }

        /// <summary>
        /// データテーブルからデータテーブルのトップ行を削除する
        /// </summary>
        /// <param name="dt">データテーブル</param>
        private void deleteRow(DataTable dt)
        {
            // Removes the oldest row by position. An empty table makes RemoveAt throw.
            dt.Rows.RemoveAt(0);
        }

        /// <summary>
        /// データテーブルからキーをもとにデータテーブルを削除する
        /// </summary>
        /// <param name="dt">データテーブル</param>
        /// <param name="delId">削除キー</param>
        private void deleteRow2(DataTable dt, string delId)
        {
            //指定した条件で検索（複数が前提）
            DataRow[] dr = dt.Select("Id='" + ToSqlEscapeString(delId ?? string.Empty) + "'");
            //検索されたのなら削除
            if (dr.Length > 0)
            {
                // Matching rows taken from timelineDt are copied into deletedStatus before they
                // are removed, so deleted tweets stay available there.
                foreach (DataRow d in dr)
                {
                    if (dt == timelineDt)
                    {
                        deletedStatus.Rows.Add(d.ItemArray);
                    }
                    // Delete only marks the row. The AcceptChanges call after the loop removes the
                    // marked rows from the table.
                    d.Delete();
                }
                dt.AcceptChanges();
            }
        }

        /// <summary>
        /// メールを送信する。
        /// ここでメールの送信に失敗したらチェックを外して再チェックさせる必要があるので、
        /// 送信できたかのステータスメッセージで便宜ることに。
        /// </summary>
        /// <param name="messageBody">送信メッセージ</param>
        /// <returns>true.送信成功 false.送信失敗</returns>
        private bool MailSendSub(string messageBody)
        {
            try
            {
                TcpClient tcp;
                NetworkStream ns;
                StreamWriter sw;
                StreamReader sr;
                string ResLog;

                // POP-before-SMTP logs in to the POP server with the SMTP user and password, sends
                // QUIT, and waits 500 ms before the SMTP send. The server replies are read one
                // line per command and collected in ResLog.
                if (settingData.usePopBeforeSmtp)
                {

                    tcp = new System.Net.Sockets.TcpClient();
                    // Send and receive timeouts are 10 seconds, so an unresponsive POP server
                    // throws into the outer catch.
                    tcp.SendTimeout = 10 * 1000;
                    tcp.ReceiveTimeout = 10 * 1000;

                    tcp.Connect(settingData.popServer, settingData.popServerPort);

                    ns = tcp.GetStream();
                    sw = new System.IO.StreamWriter(ns);
                    sr = new System.IO.StreamReader(ns);

                    ResLog = string.Empty;

                    // POP3 commands must end in CRLF. AutoFlush is set before the first command so
                    // that each WriteLine reaches the server before the matching ReadLine waits
                    // for its reply.
                    sw.NewLine = "\r\n";
                    ResLog += sr.ReadLine();
                    sw.AutoFlush = true;

                    sw.WriteLine("USER {0}", settingData.smtpUser);
                    //読み込む
                    ResLog += sr.ReadLine();

                    sw.WriteLine("PASS {0}", settingData.smtpPass);
                    ResLog += sr.ReadLine();

                    //QUITコマンドを送信する
                    sw.WriteLine("QUIT");
                    //読み込む
                    ResLog += sr.ReadLine();

                    //ソケットを閉じる
                    ns.Close();
                    tcp.Close();

                    Thread.Sleep(500);
                }

                // Arguments are sender, recipient, subject and body, in that order.
                System.Net.Mail.MailMessage mail = new System.Net.Mail.MailMessage(settingData.fromAddr, settingData.mailSendTo, settingData.mailMessageTitle, messageBody);

                //SMTPサーバーは設定値を利用。認証SMTPは設定による。
                System.Net.Mail.SmtpClient sc = new System.Net.Mail.SmtpClient();
                sc.Host = settingData.smtpServer;
                sc.Port = settingData.smtpServerPort;

                if (settingData.useSmtpAuth)
                {
                    sc.Credentials = new System.Net.NetworkCredential(settingData.smtpUser, settingData.smtpPass);
                }

                // 認証情報は暗号化された接続でのみ送る
                sc.EnableSsl = settingData.useSmtpAuth;
                // SmtpClient.Timeout is in milliseconds, so the send may block for up to 100
                // seconds.
                sc.Timeout = 100000;

                sc.Send(mail);

                mail.Dispose();

                // Once one send has succeeded, mailOk stays true, and later failures only return
                // false without unchecking the mail options.
                mailOk = true;
            }
            catch
            {
                // Invoke runs ChkCancel on the form's thread, because it changes checkboxes and
                // the status label.
                if (!mailOk)
                {
                    simpleDelegate dele = new simpleDelegate(ChkCancel);
                    this.Invoke(dele);
                }

                return false;
            }

            return true;
        }

        /// <summary>
        /// メール送信の失敗時にチェックを外す処理。
        /// スレッド内で描すると怒られるので別メソッドに書いて呼び出してる。
        /// </summary>
        private void ChkCancel()
        {
            // Turns off both timeline and mention mail, in the controls and in settingData, so no
            // further send is attempted until the user checks them again.
            useTLMail.Checked = false;
            useMnMail.Checked = false;
            settingData.useMailSendTimeLine = false;
            settingData.useMailSendMentions = false;
            toolStripStatusLabel1.Text = "メール送信失敗。送信を解除しました";
        }

        /// <summary>
        /// DBへのSQL渡し時のSQLエスケープ
        /// </summary>
        /// <param name="value">エスケープする文字列</param>
        /// <returns>SQLエスケープ後文字列</returns>
        public static string ToSqlEscapeString(string value)
        {
            // Each _sqlTargetString[i] is replaced by _sqlEscapeString[i] in array order. The two
            // arrays must be the same length, and later replacements see the output of earlier
            // ones.
            string result = value;
            for (int i = 0; i < _sqlTargetString.Length; i++)
            {
                result = result.Replace(_sqlTargetString[i], _sqlEscapeString[i]);
            }
            return result;
        }

        /// <summary>
        /// ユーザーイメージを取得する。
        /// </summary>
        /// <param name="imageUrl">画像のURL</param>
        /// <param name="userId">ユーザーID</param>
        /// <returns>取得したユーザーアイコン</returns>
        private System.Drawing.Image getImageData(string imageUrl, string userId)
        {
            // Returns no image while breakFlg is set or while icons are off (iwidth 0).
            if (breakFlg)
                return null;

            if (iwidth == 0)
                return null;

            string iconUrl = imageUrl;
            //_bigger以外は_miniサイズのURLに変換しておく
            if (iconUrl.IndexOf("_bigger") == -1)
                iconUrl = imageUrl.Replace("_normal.", "_mini.");

            //画像URLの最後を切り出して、ファイル名にする
            string savedImageName = userId + "_" + Path.GetFileName(iconUrl);

            string imgPath = Path.Combine(imageDirectory, savedImageName);

            // Lookup order is the memory cache (keyed by the rewritten URL), then the saved file
            // (only when logWrite is on), then an already loaded IC image in timelineDt or
            // timelineMn (matched by the original URL), and only then a download.
            if (imageCash.ContainsKey(iconUrl))
            {
                return imageCash[iconUrl];
            }
            else
            {
                if (settingData.logWrite && System.IO.File.Exists(imgPath))
                {
                    return Image.FromFile(imgPath);
                }
                else if (timelineDt.Select("[IMGUrl] = '" + ToSqlEscapeString(imageUrl) + "' AND [IC] IS NOT NULL").Length > 0)
                {
                    return (System.Drawing.Image)timelineDt.Select("IMGUrl = '" + ToSqlEscapeString(imageUrl) + "' AND IC IS NOT NULL")[0]["IC"];
                }
                else if (timelineMn.Select("IMGUrl = '" + ToSqlEscapeString(imageUrl) + "' AND IC IS NOT NULL").Length > 0)
                {
                    return (System.Drawing.Image)timelineMn.Select("IMGUrl = '" + ToSqlEscapeString(imageUrl) + "' AND IC IS NOT NULL")[0]["IC"];
                }

                WebClient wc = new WebClient();

                Bitmap bmp = null;

                try
                {
                    // The image is downloaded from the rewritten URL. Any failure in the download,
                    // resize, cache or save step is swallowed, so the method can return null or an
                    // image that was not resized.
                    using (Stream st = wc.OpenRead(iconUrl))
                    {
                        bmp = new Bitmap(st);
                    }

                    //サイズ調整
                    if (bmp.Height > iwidth)
                    {
                        Bitmap bmp2 = new Bitmap(bmp, new Size(iwidth, iwidth));
                        bmp.Dispose();
                        bmp = bmp2;
                    }

                    //バイナリで持つ設定の場合はキャッシュに持つ
                    if (settingData.useCash)
                        imageCash.Add(iconUrl, bmp);

                    //ファイルを持つ設定で、かつファイルがなかったら
                    if (settingData.logWrite && !System.IO.File.Exists(imgPath))
                        bmp.Save(imgPath);
                }
                catch { }

                // Without useCash the same URL is downloaded again on every later call unless a
                // file or table copy exists.
                return bmp;
            }
        }

        /// <summary>
        /// 参照されるデータグリッドビューの各カラムの幅を調整する
        /// </summary>
        /// <param name="dgv">参照するデータグリッドビュー</param>
        private void bandWidth(C1.Win.C1FlexGrid.C1FlexGrid dgv)
        {
            try
            {
                // The grid is sorted newest first by column 4 (the time column) before the layout,
                // even when it has no data source.
                dgv.Sort(SortFlags.Descending, 4);
                dgv.Cols[0].Visible = false;

                if (dgv.DataSource == null)
                    return;

                int tw = 0;

                // The message column takes the leftover width. For a client width of 614, m is
                // 600, and with iwidth 24 that gives tw = 600 - 24 - 193 = 383. With icons off, s
                // adds 2, giving 409. If m is not above iwidth + 273, the column falls back to 80.
                int m = this.ClientSize.Width - 14;
                int s = 0;

                //アイコンを表示しない場合
                if (iwidth == 0)
                    s = 2;

                if (m > iwidth + 193 + 80)
                    tw = m - iwidth - 193 + (s);
                else
                    tw = 80;

                //１は画像
                if (iwidth > 0)
                {
                    dgv.Cols[1].Visible = true;
                    // The image column is 2 pixels wider than the icon.
                    dgv.Cols[1].Width = iwidth + 2;
                }
                else
                    dgv.Cols[1].Visible = false;

                dgv.Cols[2].Width = 83; //ScreenName
                dgv.Cols[3].Width = tw; //つぶやき内容//
                dgv.Cols[4].Width = 87; //つぶやき時間//

                dgv.Cols[5].Visible = false; //UserID
                dgv.Cols[6].Visible = false;
                dgv.Cols[7].Visible = false;
                dgv.Cols[8].Visible = false;
                dgv.Cols[9].Visible = false;
                dgv.Cols[10].Visible = false;
                dgv.Cols[11].Visible = false;
                dgv.Cols[12].Visible = false;
                dgv.Cols[13].Visible = false;
                // Columns 5 to 14 are hidden, so the bound table must supply at least 15 columns.
                // If an index is missing, the catch stops the layout partway through.
                dgv.Cols[14].Visible = false;

                //日本語対応（折り返し処理）
                dgv.Cols[2].Style.WordWrap = true;
                dgv.Cols[3].Style.WordWrap = true;
                dgv.Cols[4].Style.WordWrap = true;

                dgv.Cols[4].Format = "yyyy/MM/dd HH:mm:ss";
                dgv.Cols[4].Style.Font = new Font(dgv.Font.FontFamily, 8);
                // Rows are auto-sized after wrapping is turned on, so wrapped messages get taller
                // rows.
                dgv.AutoSizeRows();
                dgv.Visible = true;
            }
            catch { }
        }

        //@を取得メッセージの中に発見したら色変える
        private void mensColChange(C1FlexGrid dgv)
        {
            string str;
            foreach (Row row in dgv.Rows)
            {
                // Index 0 is the grid's fixed header row and is left unstyled.
                if (row.Index > 0)
                {
                    str = row["Status"].ToString();
                    // A plain substring test that is case-sensitive, so "@alice2" also matches for
                    // curName "alice". The "MensStye" style must exist in the grid's Styles, and
                    // rows without a match get their style reset.
                    if (str.IndexOf("@" + curName) >= 0)
                        row.Style = dgv.Styles["MensStye"];
                    else
                        row.Style = null;
                }
            }
        }

        /// <summary>
        /// 呟くさぶるーちん。
        /// </summary>
        /// <param name="status">呟き文</param>
        /// <param name="token">トークン</param>
        /// <param name="tokenSecret">シークレット</param>
        /// <returns>true.成功 false.失敗</returns>
        private bool PostTwitter(string status, string token, string tokenSecret)
        {
            //別スレッドで処理を実行。完了するまで待機
            //同期モード
            postTwitterDelegate pstDelegate = new postTwitterDelegate(this.PostTwitterLogic);
            // BeginInvoke runs PostTwitterLogic on a thread-pool thread. The loop pumps UI
            // messages every 100 ms until it finishes, so other form events can run during the
            // wait.
            IAsyncResult d = pstDelegate.BeginInvoke(status, token, tokenSecret, null, null);

            Application.DoEvents();

            while (!d.IsCompleted)
            {
                Application.DoEvents();
                Thread.Sleep(100);
            }

            // EndInvoke returns the logic's result and rethrows any exception it raised on the
            // worker thread.
            return pstDelegate.EndInvoke(d);
        }

        /// <summary>
        /// 呟くさぶるーちんです。
        /// </summary>
        /// <param name="status">呟き文</param>
        /// <param name="token">トークン</param>
        /// <param name="tokenSecret">シークレット</param>
        /// <returns>True.成功 False.失敗</returns>
        private bool PostTwitterLogic(string status, string token, string tokenSecret)
        {
            //POST用に記号をURLエンコードする
            string postStr = status;
            // '%' is encoded first so that the '%' signs added by the later replacements are not
            // encoded a second time. "a b@c" becomes "a%20b%40c". Characters not listed here, such
            // as non-ASCII text, are sent unchanged.
            postStr = postStr.Replace("%", "%25");
            postStr = postStr.Replace("@", "%40");
            postStr = postStr.Replace(" ", "%20");
            postStr = postStr.Replace("!", "%21");
            postStr = postStr.Replace("#", "%23");
            postStr = postStr.Replace("$", "%24");
            postStr = postStr.Replace("&", "%26");
            postStr = postStr.Replace("'", "%27");
            postStr = postStr.Replace("(", "%28");
            postStr = postStr.Replace(")", "%29");
            postStr = postStr.Replace("*", "%2A");
            postStr = postStr.Replace("+", "%2B");
            postStr = postStr.Replace(",", "%2C");
            postStr = postStr.Replace("/", "%2F");
            postStr = postStr.Replace(":", "%3A");
            postStr = postStr.Replace(";", "%3B");
            postStr = postStr.Replace("=", "%3D");
            postStr = postStr.Replace("?", "%3F");

            postStr = "status=" + postStr;

            // The reply id is attached only while the text still contains "@" plus the remembered
            // reply name, so deleting the mention from the text drops the reply link.
            if (replyName.Length != 0 && replyId.Length != 0 && status.Contains("@" + replyName))
                postStr += "&in_reply_to_status_id=" + replyId;

            //OAuth認証情報を設定
            otw.ConsumerKey = consKey;
            otw.ConsumerSecret = consSecret;
            otw.Token = curToken;
            otw.TokenSecret = curTokenSec;

            bool flg = false;
            int retryLoop = 0;
            // Each failure adds one to retryLoop, and the method gives up once it exceeds
            // retryCnt. With retryCnt 2, the third failed attempt returns false, for three tries
            // in all, 100 ms apart.
            while (!flg)
            {
                try
                {
                    otw.oAuthWebRequest(oAuthLib.oAuthTwitter.Method.POST, postUrl, postStr);
                    flg = true;
                }
                catch (Exception)
                {
                    retryLoop++;
                    if (retryLoop > retryCnt)
                        return false;
                    System.Threading.Thread.Sleep(100);
                }
            }

            //公式を目指してリプライ先をリセット。こうしないと、連続投稿だと、
            //いつまでも変なところにリプライがつくことになる
            replyName = string.Empty;
            // Cleared only after a successful post, so a failed post keeps the reply target for
            // the next attempt.
            replyId = string.Empty;

            return true;
        }

        private void MainForm_Resize(object sender, EventArgs e)
        {
            // Every grid is laid out again, including the grid on each search tab, because the
            // message column width depends on ClientSize.
            bandWidth(dataGridView1);
            bandWidth(dataGridView2);
            bandWidth(c1FlexGrid1);

            toolStripStatusLabel2.Width = this.Width - 100;
            foreach (TabPage t in tabControl4.TabPages)
            {
                if (t is SearchTab)
                {
                    bandWidth(((SearchTab)t).dataGridView3);
                }
            }
        }

        private void utl_Click(object sender, EventArgs e)
        {
            // Opens a new search tab for the remembered user and adds both "@name" and "name" to
            // the search history, skipping entries already present.
            SearchTab st = new SearchTab();
            SetSearchTabStatus(st);
            st.textBox3.Text = "@" + tmpName;

            if (!settingData.searchHistory.Contains(st.textBox3.Text))
                settingData.searchHistory.Add(st.textBox3.Text);
            if (!settingData.searchHistory.Contains(st.textBox3.Text.Replace("@", string.Empty)))
                settingData.searchHistory.Add(st.textBox3.Text.Replace("@", string.Empty));

            // The tab count before Add equals the index the new tab receives.
            st.tabIndex = tabControl4.TabPages.Count;
            tabControl4.TabPages.Add(st);
            tabControl4.SelectedTab = st;

            st.comboBox2.SelectedIndex = 0;
            this.getTline(9);
        }

        private void st_OnUInfoGetButtonDown(object sender, EventArgs e)
        {
            // The selected tab must be a SearchTab. The cast is outside the try, so any other tab
            // type throws here.
            SearchTab st = (SearchTab)tabControl4.SelectedTab;

            string userName = st.textBox3.Text.Trim();

            // An empty box or a lone "@" is rejected before any request is made.
            if (userName.Length == 0 || userName.Equals("@"))
            {
                MessageBox.Show(this, "ユーザー名を入力してください", "エラー", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            try
            {
                XmlDocument xml = new XmlDocument();
                // Every "@" is removed and the name is encoded with twEnc. A missing XML element
                // raises a NullReferenceException, which ends in the generic failure message.
                xml.LoadXml(getWebTwitter(oAuthLib.oAuthTwitter.Method.GET, "http://api.twitter.com/1/users/show.xml?screen_name=" + twEnc(userName.Replace("@", string.Empty)), string.Empty));
                XmlElement u = xml.DocumentElement;
                MessageBox.Show(this, string.Format("{0} (@{1})\r\n{2}\r\n{3}\r\nフォロー {4} / フォロワー {5} / 発言 {6}",
                    u["name"].InnerText, u["screen_name"].InnerText, u["location"].InnerText, u["description"].InnerText,
                    u["friends_count"].InnerText, u["followers_count"].InnerText, u["statuses_count"].InnerText), "ユーザー情報");
            }
            catch
            {
                MessageBox.Show(this, "取得に失敗しました", "エラー", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void ret2_Click(object sender, EventArgs e)
        {
            //ツイート形式の変更
            textBox1.Text = settingData.retweetMark + " @" + tmpName + ":" + tmpStatus.Replace("[↩]", string.Empty);

            //公式RTじゃないので、受信者に返信はかえさない。
            //返信するなら返信ツイートで。
            if (settingData.InReplyToRT)
            {
                replyName = tmpName;
                replyId = tmpId;
            }
        }

        private void del_Click(object sender, EventArgs e)
        {
            if (MessageBox.Show(this, "削除してもよろしいですか？", "確認", MessageBoxButtons.OKCancel, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1) == DialogResult.OK)
            {
                // postFromId returns nothing, so the row at tmpLineNo is removed locally whatever
                // the request's outcome.
                postFromId(0, tmpId);
                tmpLine.Rows.Remove(tmpLineNo);
            }
        }

        private void ret1_Click(object sender, EventArgs e)
        {
            if (MessageBox.Show(this, "公式リツイートしてもよろしいですか？", "確認", MessageBoxButtons.OKCancel, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1) == DialogResult.OK)
            {
                postFromId(1, tmpId);
            }
        }

        private void postFromId(int p, string tmpId)
        {
            // DoEvents lets the status text paint before the request starts, and a pending break
            // cancels the request before anything is sent.
            toolStripStatusLabel1.Text = "処理中";

            Application.DoEvents();
            if (breakFlg)
                return;

            string str = string.Empty;
            // Code p selects the URL template: 0 delete, 1 retweet, 2 fabUrl, 3 fabdelUrl, 4
            // block, 5 unblock. The tweet or user id fills {0}, and any other code leaves the URL
            // empty.
            switch (p)
            {
                case 0:
                    str = string.Format(delUrl, tmpId);
                    break;
                case 1:
                    str = string.Format(retUrl, tmpId);
                    break;
                case 2:
                    str = string.Format(fabUrl, tmpId);
                    break;
                case 3:
                    str = string.Format(fabdelUrl, tmpId);
                    break;
                case 4:
                    str = string.Format(blockUrl, tmpId);
                    break;
                case 5:
                    str = string.Format(unblockUrl, tmpId);
                    break;
            }

            try
            {
                toolStripStatusLabel2.Text = string.Empty;

                //OAuth認証情報を設定
                otw.ConsumerKey = consKey;
                otw.ConsumerSecret = consSecret;
                otw.Token = curToken;
                otw.TokenSecret = curTokenSec;

                //リトライ

                bool flg = false;
                int retryLoop = 0;

                // Uses the same retry rule as PostTwitterLogic (retryCnt + 1 attempts), but
                // without a pause between tries, only a DoEvents and a break check.
                while (!flg)
                {
                    try
                    {
                        otw.oAuthWebRequest(oAuthLib.oAuthTwitter.Method.POST, str, string.Empty);
                        flg = true;
                    }
                    catch
                    {
                        //ブロック関連だったら静かに抜ける
                        if (p == 4 || p == 5)
                            return;

                        retryLoop++;
                        if (retryLoop > retryCnt)
                        {
                            toolStripStatusLabel2.Text = "POSTに失敗しました";
                            return;
                        }
                        else
                        {
                            toolStripStatusLabel1.Text = string.Format("APIエラー、リトライ{0}回目", retryLoop);
                        }
                        Application.DoEvents();
                        if (breakFlg)
                            return;
                    }

                }

            }
            catch
            {
                MessageBox.Show("予期せぬエラーが発生しました");
                return;
            }
            finally
            {
                // Runs on every return inside the try as well, so label1 is cleared, while a
                // failure message in label2 stays visible.
                toolStripStatusLabel1.Text = string.Empty;
            }
        }

        private void res_Click(object sender, EventArgs e)
        {
            //DMの検索結果ならDMで返信
            if (tabControl4.SelectedTab is SearchTab)
            {
                // Replies to a direct-message search result are prefixed "D @name " so they go out
                // as a DM. Everywhere else the prefix is "@name ", put in front of any text
                // already typed.
                if (((SearchTab)tabControl4.SelectedTab).lastSearchType == (int)PostType.RecieveDM)
                {
                    textBox1.Text = "D @" + tmpName + " " + textBox1.Text;
                }
                else
                {
                    textBox1.Text = "@" + tmpName + " " + textBox1.Text;
                }
            }
            else
            {
                textBox1.Text = "@" + tmpName + " " + textBox1.Text;
            }
            
            //返信先記憶
            replyName = tmpName;
            // PostTwitterLogic later attaches replyId while the text still mentions replyName.
            replyId = tmpId;
        }

        private void tabControl4_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Clears the highlight flag that updateShow sets when new items arrive.
            if (tabControl4.SelectedIndex == 1)
                tabColorDraw = false;

            // Settings controls are copied into settingData on every tab change, not only when
            // leaving the settings tab.
            settingData.tlCount = (int)numericUpDown3.Value;
            settingData.useCash = checkBox1.Checked;
            //変更の場合は画像再表示
            //settingData.viewIconの値は画像再表示を呼んだ後に更新する
            if (checkBox2.Checked != settingData.viewIcon)
            {
                if (checkBox2.Checked)
                {
                    iwidth = 24;
                    imageReload();
                }
                else
                {
                    iwidth = 0;
                }

                //イメージ使用状態が変わったら必ず横幅調整。
                bandWidth(dataGridView1);
                bandWidth(dataGridView2);
                bandWidth(c1FlexGrid1);
            }
            settingData.viewIcon = checkBox2.Checked;
            settingData.retweetMark = textBox4.Text.Trim();
            settingData.membersIndex = comboBox1.SelectedIndex;
            settingData.memberCollection = (Members[])(UserList.ToArray(typeof(Members)));

            if (comboBox1.SelectedIndex >= 0)
            {
                Members m = (Members)comboBox1.SelectedValue;

                // Switching accounts stops the stream, resets both last-read ids to 0 and binds
                // clearDt to both grids before the tables are cleared. It then loads the lists in
                // the background, reloads timelines 0 and 1, resets the OAuth credentials and
                // restarts the user stream.
                if (curName != m.screen_name)
                {
                    otw.stopOAuthWebStream();
                    System.Windows.Forms.Application.DoEvents();
                    lastId = 0;
                    mnlastId = 0;
                    //dt使わずに一時DTを使いまわし。
                    dataGridView1.DataSource = clearDt;
                    bandWidth(dataGridView1);
                    timelineDt.Clear();
                    timelineMn.Clear();

                    dataGridView2.DataSource = clearDt;
                    bandWidth(dataGridView2);

                    curName = m.screen_name;
                    curToken = m.token;
                    curTokenSec = m.tokensecret;

                    simpleDelegate listGet = new simpleDelegate(getListList);
                    listGet.BeginInvoke(null, null);
                    getTline(0);
                    getTline(1);

                    otw.ConsumerKey = consKey;
                    otw.ConsumerSecret = consSecret;
                    otw.Token = curToken;
                    otw.TokenSecret = curTokenSec;


                    //接続トークンを再設定
                    connectToken = Guid.NewGuid();
                    // A fresh GUID is handed to otw for each new stream connection.
                    otw.UniqKey = connectToken;

                    otw.startOAuthWebStream(@"https://userstream.twitter.com/2/user.json", string.Empty);
                }

                // TitleBarDisp is a format string with {0}, and the account name is shown in it
                // only when more than one account is registered.
                if (settingData.memberCollection.Length > 1)
                    this.Text = string.Format(settingData.TitleBarDisp, "(" + curName + ")");
                else
                    this.Text = string.Format(settingData.TitleBarDisp, string.Empty);
            }
            else
            {
                this.Text = string.Format(settingData.TitleBarDisp, string.Empty);
            }

            //横幅調整必要リストを追加
            if (tabControl4.SelectedTab == tabPage1)
            {
                bandWidth(dataGridView1);
            }
            if (tabControl4.SelectedTab == tabPage2)
            {
                bandWidth(dataGridView2);
            }

            button1.Text = "POST";

            //タブ選択時にオプションを調整

            PauseToolStripMenuItem.Visible = false;

            if (tabControl4.SelectedTab is SearchTab)
            {
                button1.Text = "POST/RELOAD";
                bandWidth(((SearchTab)tabControl4.SelectedTab).dataGridView3);
                CloseTabToolStripMenuItem.Visible = true;
                TabSaveToolStripMenuItem.Visible = true;
                TabSaveToolStripMenuItem.Checked = ((SearchTab)tabControl4.SelectedTab).SavedTab;
            }
            else if (tabControl4.SelectedTab is IWNTwitTab)
            {
                CloseTabToolStripMenuItem.Visible = true;
                TabSaveToolStripMenuItem.Visible = false;
            }
            else
            {
                //閉じるは固定。
                CloseTabToolStripMenuItem.Visible = false;
                TabSaveToolStripMenuItem.Visible = false;
            }

            //一時停止ボタンを表示。
            if (tabControl4.SelectedTab == tabPage1)
            {
                PauseToolStripMenuItem.Visible = true;
                PauseToolStripMenuItem.Checked = PauseHome;
            }
            else if (tabControl4.SelectedTab == tabPage2)
            {
                PauseToolStripMenuItem.Visible = true;
                PauseToolStripMenuItem.Checked = PauseMens;
            }
            else if (tabControl4.SelectedTab == tabPage5)
            {
                PauseToolStripMenuItem.Visible = true;
                PauseToolStripMenuItem.Checked = PauseSearch;
            }

            //変更時に値を書き換え
            settingData.smtpServer = smtpServerText.Text;
            settingData.useMailSendTimeLine = useTLMail.Checked;
            settingData.useMailSendMentions = useMnMail.Checked;
            settingData.smtpUser = userIDText.Text;
            settingData.smtpPass = passwordText.Text;
            settingData.useMailSendTimeLineFilter = mailFilterText.Text;
            settingData.mailMargin = (int)mailTimeSpan.Value;
            settingData.mailSendTo = sendToAddrText.Text;
            settingData.usePopBeforeSmtp = usePbS.Checked;
            settingData.smtpServerPort = (int)portNumber.Value;
            settingData.fromAddr = fromAddr.Text;
            settingData.popServer = popServer.Text;
            settingData.popServerPort = (int)popPortNo.Value;
            settingData.useSmtpAuth = useSmtpAuth.Checked;
            settingData.autoReload = checkBox3.Checked;
            settingData.updateShowMainWindow = checkBox4.Checked;
            settingData.logWrite = chkLogWrite.Checked;
            settingData.constHushTag = FooterText.Text.Trim();
            settingData.nameVisibleType = nameVisibleList.SelectedIndex;
            settingData.MoreReadNotClear = MoreReadCheck.Checked;
            settingData.showClientName = showClientCheck.Checked;
            settingData.ShowUserReTweet = ShowUserReTweet.Checked;
            settingData.InReplyToRT = InReplyToRT.Checked;
            settingData.jpSearchFlg = jpSearchCheck.Checked;
            settingData.MensColorChange = MensColorChg.Checked;
            settingData.InTaskTray = inTaskTray.Checked;
            settingData.FontChange = fontChangeCheck.Checked;
            settingData.fontFormTarget = fontTargetCheck.Checked;
            settingData.chgTcoMode = chgTcoModeChk.Checked;
            settingData.chgShortUrlMode = chgShortUrl.Checked;
            settingData.ShowSelection = ViewSelection.Checked;
            settingData.deleteEnable = deleteEnable.Checked;
            settingData.retweetSourceDisp = rtViewSource.Checked;
            settingData.logMaxTL = (int)logMaxLineN.Value;
            settingData.logMaxSC = (int)scMaxLineN.Value;

            if (NgWordText.Text.Trim().Length > 0)
            {
                System.Collections.ArrayList arr = new System.Collections.ArrayList();
                // Entries are split on ',' without trimming, so "a, b" yields "a" and " b", and
                // "a,,b" yields an empty entry.
                foreach (string s in NgWordText.Text.Split(','))
                {
                    arr.Add(s);
                }

                settingData.NgWords = (string[])arr.ToArray(typeof(string));
            }
            else
            {
                settingData.NgWords = new string[0];
            }

            // CurrentSetting is true only when the previous selection was the settings tab
            // (tabPage3), so font changes take effect on leaving that tab.
            if (CurrentSetting)
            {
                // The back* fields hold the last applied font settings, so fonts are rebuilt only
                // when one of the four values differs.
                if (backFontChg != settingData.FontChange
                    || backFontName != settingData.fontFamily
                    || backFontSize != settingData.fontSize
                    || backFontTarget != settingData.fontFormTarget)
                {

                    if (settingData.FontChange)
                    {
                        chgFont1 = new Font(settingData.fontFamily, settingData.fontSize, FontStyle.Regular, defFont1.Unit);
                        dataGridView1.Font = chgFont1;
                        dataGridView2.Font = chgFont1;

                        foreach (TabPage tp in tabControl4.TabPages)
                        {
                            if (tp is SearchTab)
                            {
                                SearchTab st = (SearchTab)tp;
                                st.dataGridView3.Font = chgFont1;
                            }
                        }

                        if (settingData.fontFormTarget)
                        {
                            // The form itself takes the chosen family but keeps the default form
                            // size.
                            chgFontForm = new Font(settingData.fontFamily, defFontForm.Size, FontStyle.Regular, defFont1.Unit);
                            this.Font = chgFontForm;
                        }
                        else
                        {
                            this.Font = defFontForm;
                        }
                    }
                    else
                    {
                        dataGridView1.Font = defFont1;
                        dataGridView2.Font = defFont1;
                        foreach (TabPage tp in tabControl4.TabPages)
                        {
                            if (tp is SearchTab)
                            {
                                SearchTab st = (SearchTab)tp;
                                st.dataGridView3.Font = defFont1;
                            }
                        }
                        this.Font = defFontForm;
                    }
                    backFontChg = settingData.FontChange;
                    backFontName = settingData.fontFamily;
                    backFontSize = settingData.fontSize;
                    backFontTarget = settingData.fontFormTarget;
                }
            }

            // Stored for the next tab change, where it decides whether font settings are applied.
            CurrentSetting = (tabControl4.SelectedTab == tabPage3);
        }

        /// <summary>
        /// 表示中のタイムラインのユーザーイメージを再取得する
        /// </summary>
        private void imageReload()
        {
            // The grids' DataSource values are cast to DataTable, so another source type throws
            // here. Rows are re-sized after the images change.
            DataTable dt = (DataTable)dataGridView1.DataSource;
            if (dt != null)
                reloadImage(dt);
            dt = (DataTable)dataGridView2.DataSource;
            if (dt != null)
                reloadImage(dt);

            this.dataGridView1.AutoSizeRows();
            this.dataGridView2.AutoSizeRows();
        }

        /// <summary>
        /// データテーブルに対しURLの一括置換を行う
        /// </summary>
        /// <param name="dt">変換対象のデータテーブル</param>
        private void changeShortUrlAll(DataTable dt)
        {
            // stillChangeUrl stops a second call from starting while one is in progress, and the
            // finally block resets it.
            if (stillChangeUrl)
                return;

            try
            {
                stillChangeUrl = true;
                // Only rows not yet processed are handled, newest first.
                DataRow[] changeRows = dt.Select("IsChanged=false", "Time DESC");
                foreach (DataRow dr in changeRows)
                {
                    Regex r = new Regex(@"(http|https):([^\x00-\x20()""<>\x7F-\xFF])*");
                    MatchCollection mc = r.Matches(dr["Status"].ToString());

                    try
                    {

                        foreach (Match m in mc)
                        {
                            // Each match is replaced by getRealUrl's result, and String.Replace
                            // changes every occurrence of that text in the status.
                            dr["Status"] = dr["Status"].ToString().Replace(m.Value, getRealUrl(m.Value));
                        }

                        dr["IsChanged"] = true;
                    }
                    catch (WebException ex)
                    {
                        // A timeout leaves IsChanged false, so the row is tried again on the next
                        // call. Any other failure marks the row done, and replacements made before
                        // the failure are kept.
                        if (ex.Status != WebExceptionStatus.Timeout)
                            dr["IsChanged"] = true;
                    }
                    catch (Exception)
                    {
                        dr["IsChanged"] = true;
                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
            }
            finally
            {
                stillChangeUrl = false;
            }
        }
    }
}
