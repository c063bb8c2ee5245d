/*
 * Event handlers and helpers for MainForm: Twitter API calls through the shared otw client,
 * actions on the clicked grid row, tray handling, search-tab management, string encryption and URL
 * shortening. Every API call first copies the consumer and access credential fields onto otw, then
 * retries in a loop. The loop gives up after a fixed or retryCnt number of failures, or at once
 * when breakFlg is set. Row actions read shared fields (tmpLine, tmpLineNo, tmpId, tmpName,
 * tmpStrip) that are filled before these handlers run. Closing sets breakFlg so that pending retry
 * loops stop.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;
using System.Net;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Reflection;
using System.Xml;
using System.Diagnostics;
using System.Data;
using System.Threading;
using System.ComponentModel;

using Newtonsoft.Json;
using Newtonsoft.Json.Bson;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;

using C1.Win.C1FlexGrid;
using oAuthLib;

namespace NorsaTec
{
    public partial class MainForm : Form
    {

        /// <summary>
        /// Sends an OAuth request with the current account's credentials and returns the response
        /// body, or an empty string on failure. The query string is appended to the URL and is also
        /// passed separately as the parameter argument. It makes at most three attempts: after the
        /// third failure rty is 3, and 3 &gt; 2 returns empty. It also returns empty after any
        /// failure once breakFlg is set.
        /// </summary>
        private string getWebTwitter(oAuthTwitter.Method meth, string url, string param)
        {
            otw.ConsumerKey = consKey;
            otw.ConsumerSecret = consSecret;
            otw.Token = curToken;
            otw.TokenSecret = curTokenSec;
            bool iFlg = false;
            int rty = 0;
            string tx = string.Empty;
            while (!iFlg)
            {
                try
                {
                    tx = otw.oAuthWebRequest(meth, url + param, param);
                    iFlg = true;
                }
                catch
                {
                    rty++;
                    if (rty > 2) { return string.Empty; }
                    if (breakFlg) { return string.Empty; }
                }
            }
            return tx;
        }

        private string itab_PostTwitter(NorsaTecIPlugin.IWNTwitTab tab, string url, string param)
        {
            // Prepends "?" unless the parameter already starts with it. "a=1" becomes "?a=1", and
            // "?a=1" stays unchanged. A "?" that appears later in the string, as in "a?b", still
            // gets one added in front.
            if (!param.IndexOf("?").Equals(0))
            {
                param = "?" + param;
            }
            return getWebTwitter(oAuthTwitter.Method.POST, url, param);
        }

        private string itab_GetTwitter(NorsaTecIPlugin.IWNTwitTab tab, string url)
        {
            return getWebTwitter(oAuthTwitter.Method.GET, url, string.Empty);
        }

        /// <summary>
        /// Loads older entries than those shown in tmpLine. It takes the smallest Id in the grid's
        /// DataTable and subtracts one. For example, a minimum Id of 1000 gives "max_id=999", so
        /// the entry already shown is not fetched again.
        /// </summary>
        private void mimore_Click(object sender, EventArgs e)
        {
            DataTable dataT = (DataTable)tmpLine.DataSource;
            // Compute returns DBNull when the table has no rows, so the subtraction is skipped in
            // that case.
            object obj = dataT.Compute("Min(Id)", string.Empty);
            if (!obj.Equals(DBNull.Value))
            {
                obj = decimal.Parse(obj.ToString()) - 1;
            }
            SearchTab st;
            if (tabControl4.SelectedTab is SearchTab)
            {
                st = (SearchTab)tabControl4.SelectedTab;
                // Types 1 and 2 mark a tab that was opened from Home or Mentions (see the else
                // branch below). Such a tab keeps paging by max_id on every later click.
                if (st.moreReadType == 1 || st.moreReadType == 2)
                {
                    if (obj != null)
                    {
                        st.moreReadFunc1 = "max_id=" + obj.ToString();
                    }
                }
                else
                {
                    // Any other search tab switches to type 3 and advances its page counter. The
                    // parameter style then depends on the last search type: max_id, page number or
                    // cursor.
                    st.moreReadType = 3;
                    st.lastSearchPage++;
                    switch (st.lastSearchType)
                    {
                        case (int)PostType.UserTimeLine:
                        case (int)PostType.RecieveDM:
                        case 6:
                        case 8:
                        case 9:
                        case (int)PostType.List:
                        case 12:
                            if (obj != null)
                            {
                                st.moreReadFunc1 = "max_id=" + obj.ToString();
                            }
                            break;
                        case (int)PostType.Search:
                        case (int)PostType.UserSearch:
                            // 検索用にはページ数を。
                            st.moreReadFunc1 = "page=" + st.lastSearchPage.ToString();
                            break;
                        case (int)PostType.Following:
                        case (int)PostType.Followers:
                            // コレクション（フォロー一覧）はカーソルを使用する
                            st.moreReadFunc1 = "cursor=" + st.moreCursor;
                            break;
                    }
                }
                // Runs for both an existing search tab and a new one, after moreReadFunc1 has been
                // set.
                getTline(10);
            }
            else
            {
                // When Home or Mentions is selected, the older entries go into a new search tab
                // instead of the current grid. The new tab is tagged with type 1 or 2 so that
                // later clicks keep using max_id.
                SearchTab newSt = new SearchTab();

                SetSearchTabStatus(newSt);

                newSt.dataGridView3.Visible = false;

                newSt.textBox3.Text = string.Empty;
                newSt.comboBox2.SelectedIndex = -1;

                if (obj != null)
                {
                    newSt.moreReadFunc1 = "max_id=" + obj.ToString();
                }
                if (tabControl4.SelectedTab == tabPage1)
                {
                    newSt.moreReadType = 1;
                }
                else if (tabControl4.SelectedTab == tabPage2)
                {
                    newSt.moreReadType = 2;
                }
                tabControl4.TabPages.Add(newSt);
                tabControl4.SelectedTab = newSt;

                getTline(10);
            }
        }

        /// <summary>
        /// Toggles the favorite state of the clicked row after confirmation. The "favorited" column
        /// selects the call: postFromId(3) when it is already set, postFromId(2) otherwise. The
        /// column is then flipped locally without re-reading it. Any exception, including a missing
        /// or non-bool column, is swallowed.
        /// </summary>
        private void fab_Click(object sender, EventArgs e)
        {
            try
            {
                Row row = tmpLine.Rows[tmpLineNo];
                bool status = (bool)row["favorited"];
                DialogResult dret = MessageBox.Show(this, 
                    "お気に入り" + (status ? "解除" : "登録") + "してもよろしいですか？", "確認", 
                    MessageBoxButtons.OKCancel, MessageBoxIcon.Question, 
                    MessageBoxDefaultButton.Button1);
                if (dret != DialogResult.OK) { return; }

                if (status)
                {
                    postFromId(3, tmpId);
                }
                else
                {
                    postFromId(2, tmpId);

                }
                row["favorited"] = !status;
            }
            catch { }
        }

        /// <summary>
        /// Fetches the relationship between the current account and tmpName, then hands the result
        /// to addMenu on the UI thread through Invoke. A Tag of 0 marks a menu whose follow item
        /// has not been set up yet. Failure after retryCnt retries reports to the status bar and
        /// leaves the item unchanged.
        /// </summary>
        private void getFollowerCheck()
        {
            if (tmpStrip != null)
            {
                if (tmpStrip.Tag.Equals(0))
                {
                    string url = "http://api.twitter.com/1/friendships/show.xml";
                    string param = "?source_screen_name=" + curName + 
                        "&target_screen_name=" + tmpName;
                    bool iFlg = false;
                    int rty = 0;
                    bool flFlg = false;
                    bool flgFlg = false;
                    while (!iFlg)
                    {
                        try
                        {
                            string xmldat = otw.oAuthWebRequest(oAuthTwitter.Method.GET, 
                                url + param, param);
                            iFlg = true;
                            XmlDocument xml = new XmlDocument();
                            xml.InnerXml = xmldat;
                            try
                            {
                                // Missing elements throw inside the inner try and are ignored, so
                                // the flags stay false.
                                if (((XmlElement)xml["relationship"]["target"]["followed_by"]).InnerText
                                    .ToLower().Equals("true"))
                                    flFlg = true;
                                if (((XmlElement)xml["relationship"]["target"]["following"]).InnerText
                                    .ToLower().Equals("true"))
                                    flgFlg = true;
                            }
                            catch { }
                        }
                        catch
                        {
                            rty++;
                            if (rty > retryCnt)
                            {
                                statusMessage2("取得に失敗しました");
                                return;
                            }
                            statusMessage(string.Format("APIエラー、リトライ{0}回目", rty));
                            if (breakFlg) { return; }
                        }
                    }

                    updateDataDelegate dlgt = new updateDataDelegate(addMenu);
                    // Packs the two flags into 0 to 3. A true followed_by gives 0 and a false one
                    // gives 1, and a true following adds 2. For example, both flags true give 2.
                    int type = flFlg ? 0 : 1;
                    if (flgFlg)
                    {
                        type += 2;
                    }
                    try
                    {
                        this.Invoke(dlgt, type);
                    }
                    catch
                    {
                        statusMessage("フォロー情報更新に失敗しました");
                    }
                }
            }
        }

        /// <summary>
        /// Runs once per menu, because the Tag is set to 1 here and later calls see a non-zero Tag.
        /// Types 0 and 2 set tmpFollow, so followItem_Click will unfollow. Types 1 and 3 set up a
        /// follow. Types 2 and 3, where the target's following element was true, get a trailing
        /// "*".
        /// </summary>
        private void addMenu(int type)
        {
            if (tmpStrip != null)
            {
                if (tmpStrip.Tag.Equals(0))
                {
                    tmpStrip.Tag = 1;
                    if (type.Equals(0) || type.Equals(2))
                    {
                        tmpFollow = true;
                        followItem.Text = "フォロー解除する";
                        if (type.Equals(2))
                        {
                            followItem.Text += "*";
                        }
                        followItem.Click += new EventHandler(followItem_Click);
                    }
                    else
                    {
                        tmpFollow = false;
                        followItem.Text = "フォローする";
                        followItem.Click += new EventHandler(followItem_Click);
                        if (type.Equals(3))
                        {
                            followItem.Text += "*";
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Follows or unfollows tmpName depending on tmpFollow, which addMenu sets. The status
        /// labels are written directly, and DoEvents lets them repaint while the retry loop runs on
        /// the UI thread. A failure after retryCnt retries, or breakFlg, ends the loop.
        /// </summary>
        private void followItem_Click(object sender, EventArgs e)
        {
            DialogResult dret = MessageBox.Show(this, 
                "フォロー" + (tmpFollow ? "解除" : string.Empty) + "してもよろしいですか？", "確認", 
                MessageBoxButtons.OKCancel, MessageBoxIcon.Question, 
                MessageBoxDefaultButton.Button1);
            if (dret != DialogResult.OK) { return; }

            string url = "http://api.twitter.com/1/friendships/create.xml";
            if (tmpFollow) 
            {
                url = "http://api.twitter.com/1/friendships/destroy.xml";
            }
            else
            {
                url = "http://api.twitter.com/1/friendships/create.xml";
            }
            string param = "screen_name=" + tmpName;
            bool iFlg = false;
            int rty = 0;
            while (!iFlg)
            {
                try
                {
                    otw.oAuthWebRequest(oAuthTwitter.Method.POST, url, param);
                    iFlg = true;
                }
                catch
                {
                    rty++;
                    if (rty > retryCnt) 
                    {
                        toolStripStatusLabel2.Text = "フォロー処理に失敗しました";
                        break;
                    }
                    toolStripStatusLabel1.Text = string.Format("APIエラー、リトライ{0}回目", rty);
                    Application.DoEvents();
                    if (breakFlg) { break; }
                }
            }
        }

        private void userPage_Click(object sender, EventArgs e)
        {
            // Strips "@" from the stored name before building the profile address.
            string param = string.Format("http://twitter.com/{0}", tmpName.Replace("@", string.Empty));
            // An empty browser setting opens the address with the system's default handler;
            // otherwise the configured program gets the address as its argument.
            if (settingData.openBrowser.Trim().Length == 0)
            {
                System.Diagnostics.Process.Start(param);
            }
            else
            {
                System.Diagnostics.Process.Start(settingData.openBrowser.Trim(), param);
            }
        }

        /// <summary>
        /// Toggles a highlight on the clicked row: it applies the "test" style when the row has no
        /// style and clears it otherwise.
        /// </summary>
        private void mark_Click(object sender, EventArgs e)
        {
            if (tmpLine.Rows[tmpLineNo].Style == null)
            {
                tmpLine.Rows[tmpLineNo].Style = tmpLine.Styles["test"];
            }
            else
            {
                tmpLine.Rows[tmpLineNo].Style = null;
            }
        }

        private void EndToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // Hides the tray icon before closing so that it does not stay in the notification area
            // after exit.
            notifyIcon1.Visible = false;
            this.Close();
        }

        private void ViewToolStripMenuItem_Click(object sender, EventArgs e)
        {
            this.Show();
            this.WindowState = FormWindowState.Normal;
            this.ShowInTaskbar = true;
            notifyIcon1.Visible = false;
            this.Activate();

            // Clears menuFlg, which MainForm_ClientSizeChanged sets when the form goes to the
            // tray. MainForm_FormClosing reads it to decide whether to save the window bounds.
            menuFlg = false;
        }

        private void MainForm_ClientSizeChanged(object sender, EventArgs e)
        {
            // Only acts when the form is minimized and the tray option is checked. It then hides
            // the form, shows the tray icon and sets menuFlg.
            if (this.WindowState == FormWindowState.Minimized && inTaskTray.Checked)
            {
                this.Hide();
                notifyIcon1.Icon = defIcon;
                notifyIcon1.Visible = true;

                menuFlg = true;
            }
        }

        /// <summary>
        /// 文字列を暗号化する
        /// </summary>
        /// <param name="str">
        /// 暗号化する文字列</param>
        /// <param name="key">
        /// 暗号化に使用するパスワード</param>
        /// <returns>
        /// 暗号化された文字列</returns>
        public string EncryptString(string str, string key)
        {
            //文字列をByte型配列に変換
            byte[] bStr = System.Text.Encoding.UTF8.GetBytes(str);

            //DESCryptoServiceProviderオブジェクトを作成
            DESCryptoServiceProvider DES = new DESCryptoServiceProvider();

            //パスワードから共有鍵と初期化ベクタを作成
            byte[] bKey = System.Text.Encoding.UTF8.GetBytes(key);
            // The key and the IV are both derived from the same password bytes through
            // ResizeBytesArray, so they share their leading bytes: with a short password, the IV's
            // bytes are a prefix of the key's. A given password therefore always yields the same
            // ciphertext for the same text.
            DES.Key = ResizeBytesArray(bKey,DES.Key.Length);
            DES.IV = ResizeBytesArray(bKey,DES.IV.Length);

            //データを格納するためのストリームを作成
            System.IO.MemoryStream msEncrypt =
                new System.IO.MemoryStream();

            //CryptoStreamを作成
            System.Security.Cryptography.ICryptoTransform ct =
                DES.CreateEncryptor();
            System.Security.Cryptography.CryptoStream cs =
                new System.Security.Cryptography.CryptoStream(
                msEncrypt, ct,
                System.Security.Cryptography.CryptoStreamMode.Write);

            //書き込む
            cs.Write(bStr, 0, bStr.Length);
            // FlushFinalBlock writes the final padded block into the memory stream. ToArray is
            // called after it so that the block is included.
            cs.FlushFinalBlock();

            //byte配列を取得し、Base64で文字列にして返す
            byte[] bEncrypted = msEncrypt.ToArray();
            cs.Close();
            msEncrypt.Close();
            return System.Convert.ToBase64String(bEncrypted);
        }

        /// <summary>
        /// 暗号文を復号化する
        /// </summary>
        /// <param name="str">
        /// 復号化する暗号化された文字列</param>
        /// <param name="key">
        /// 復号化に使用するパスワード</param>
        /// <returns>
        /// 復号された文字列</returns>
        public string DecryptString(string str, string key)
        {
            //DESCryptoServiceProviderオブジェクトを作成
            DESCryptoServiceProvider DES = new DESCryptoServiceProvider();

            //パスワードから共有鍵と初期化ベクタを作成
            byte[] bKey = System.Text.Encoding.UTF8.GetBytes(key);
            // Must derive the key and IV exactly as EncryptString does, or decryption fails.
            // Invalid Base64 or a wrong password raises an exception, and this method does not
            // catch it.
            DES.Key = ResizeBytesArray(bKey,DES.Key.Length);
            DES.IV = ResizeBytesArray(bKey,DES.IV.Length);

            //Base64で文字列をByte型配列に戻す
            byte[] bStr = System.Convert.FromBase64String(str);

            //データを格納するためのストリームを作成
            System.IO.MemoryStream msDecrypt =
                new System.IO.MemoryStream(bStr);

            //CryptoStreamを作成
            System.Security.Cryptography.ICryptoTransform ct =
                DES.CreateDecryptor();
            System.Security.Cryptography.CryptoStream cs =
                new System.Security.Cryptography.CryptoStream(
                msDecrypt, ct,
                System.Security.Cryptography.CryptoStreamMode.Read);

            //読み込む
            System.IO.StreamReader sr = new System.IO.StreamReader(cs,
                System.Text.Encoding.UTF8);
            string result = sr.ReadToEnd();
            sr.Close();
            cs.Close();
            msDecrypt.Close();

            return result;
        }

        /// <summary>
        /// Fits the password bytes to the length the cipher needs. Shorter input is copied and the
        /// rest is left as zeros: 5 bytes into 8 gives the 5 bytes followed by 3 zeros. Longer
        /// input is folded in by XOR, wrapping around: with 10 bytes and size 8, bytes 8 and 9 are
        /// XORed into positions 0 and 1.
        /// </summary>
        private byte[] ResizeBytesArray(byte[] bytes, int newSize)
        {
            byte[] newBytes = new byte[newSize];
            if (bytes.Length <= newSize)
            {
                for (int i = 0; i < bytes.Length; i++)
                    newBytes[i] = bytes[i];
            }
            else
            {
                int pos = 0;
                for (int i = 0; i < bytes.Length; i++)
                {
                    newBytes[pos++] ^= bytes[i];
                    if (pos >= newBytes.Length)
                        pos = 0;
                }
            }
            return newBytes;
        }

        /// <summary>
        /// Turns a left double-click into a right-button MouseUp at the same point, so it goes
        /// through the same path as a right-button release.
        /// </summary>
        private void dataGridView1_MouseDoubleClick(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                MouseEventArgs newE = new MouseEventArgs(
                    System.Windows.Forms.MouseButtons.Right, 1, e.X, e.Y, e.Delta);
                dataGridView1_MouseUp(sender, newE);
            }
        }

        private void dataGridView1_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Control && e.KeyCode == Keys.C)
            {
                C1FlexGrid grid = (C1FlexGrid)sender;
                // Acts only when exactly one row is selected and it is not row 0. The text copied
                // is "@name:status", a line break, then the status link built from ScreenName and
                // ID. Handled is set so that the grid's own copy does not run.
                if (grid.Selection.r1 == grid.Selection.r2 && grid.Selection.r1 > 0)
                {
                    StringBuilder sb = new StringBuilder();
                    sb.Append("@");
                    sb.Append(grid.Rows[grid.Selection.r1]["ScreenName"]);
                    sb.Append(":");
                    sb.Append(grid.Rows[grid.Selection.r1]["Status"]);
                    sb.Append("\r\n");
                    sb.Append("http://twitter.com/");
                    sb.Append(grid.Rows[grid.Selection.r1]["ScreenName"]);
                    sb.Append("/status/");
                    sb.Append(grid.Rows[grid.Selection.r1]["ID"]);
                    Clipboard.SetText(sb.ToString());

                    e.Handled = true;
                }
            }
        }

        private void notifyIcon1_DoubleClick(object sender, EventArgs e)
        {
            ViewToolStripMenuItem_Click(sender, e);
        }

        private void smtpServerText_TextChanged(object sender, EventArgs e)
        {
            // Any edit to the SMTP server clears mailOk, so code that checks it sees false until
            // it is set again.
            mailOk = false;
        }

        /// <summary>
        /// Asks the API for the rate limit and shows it as "remaining/limit (ResetTime ...)", for
        /// example "120/150 (ResetTime ...)". Any network or XML error, including a missing "hash"
        /// element, shows the failure message instead.
        /// </summary>
        private void button6_Click(object sender, EventArgs e)
        {
            string url = "http://api.twitter.com/1/account/rate_limit_status.xml";
            try
            {
                otw.ConsumerKey = consKey;
                otw.ConsumerSecret = consSecret;
                otw.Token = curToken;
                otw.TokenSecret = curTokenSec;
                string xmldat = otw.oAuthWebRequest(oAuthTwitter.Method.GET, url, string.Empty);
                XmlDocument xml = new XmlDocument();
                xml.InnerXml = xmldat;
                string remain = xml.GetElementsByTagName("hash")[0]["remaining-hits"].InnerText;
                string rate = xml.GetElementsByTagName("hash")[0]["hourly-limit"].InnerText;
                DateTime reset = DateTime.Parse(xml.GetElementsByTagName("hash")[0]["reset-time"].InnerText);
                MessageBox.Show(
                    string.Concat(remain, "/", rate,
                    " (ResetTime ", reset.ToString("yyyy/MM/dd HH:mm:ss"), ")")
                );
            }
            catch
            {
                MessageBox.Show("取得に失敗しました。");
            }
        }

        /// <summary>
        /// The designer sets KeyPreview, so these shortcuts reach the form before the focused
        /// control. Alt+Enter posts only when the text box is not blank. Alt+Down focuses the box
        /// and posts. Ctrl+1 to Ctrl+6 select tabs 0 to 5 by position.
        /// </summary>
        private void MainForm_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Alt && e.KeyCode == Keys.Enter)
            {
                e.Handled = true;
                if (textBox1.Text.Trim().Length > 0)
                {
                    button1_Click(sender, e);
                    e.SuppressKeyPress = false;
                }
            }
            else if (e.Alt && e.KeyCode == Keys.Down)
            {
                textBox1.Focus();
                button1_Click(sender, e);
                e.Handled = true;
                e.SuppressKeyPress = false;
            }
            else if (e.Control)
            {
                switch (e.KeyCode)
                {
                    case Keys.D1:
                        tabControl4.SelectedIndex = 0;
                        e.Handled = true;
                        e.SuppressKeyPress = false;
                        break;
                    case Keys.D2:
                        tabControl4.SelectedIndex = 1;
                        e.Handled = true;
                        e.SuppressKeyPress = false;
                        break;
                    case Keys.D3:
                        tabControl4.SelectedIndex = 2;
                        e.Handled = true;
                        e.SuppressKeyPress = false;
                        break;
                    case Keys.D4:
                        tabControl4.SelectedIndex = 3;
                        e.Handled = true;
                        e.SuppressKeyPress = false;
                        break;
                    case Keys.D5:
                        tabControl4.SelectedIndex = 4;
                        e.Handled = true;
                        e.SuppressKeyPress = false;
                        break;
                    case Keys.D6:
                        tabControl4.SelectedIndex = 5;
                        e.Handled = true;
                        e.SuppressKeyPress = false;
                        break;
                    case Keys.A:
                        if (textBox1.Focused)
                        {
                            textBox1.SelectAll();
                        }
                        break;
                    case Keys.R:
                        button1_Click(textBox1, e);
                        e.Handled = true;
                        e.SuppressKeyPress = false;
                        break;
                    case Keys.S:
                        // Ctrl+S fakes a right-button press so that it takes the same posting path
                        // as right-clicking the POST button.
                        button1_MouseDown(sender, 
                            new MouseEventArgs(MouseButtons.Right, 0, 0, 0, 0));
                        e.Handled = true;
                        e.SuppressKeyPress = false;
                        break;
                    case Keys.Q:
                        // Ctrl+Q stops the stream and waits for otw.Connecting to clear, pumping
                        // messages every 200 ms so the UI stays responsive. It then reloads
                        // through getTline(0) and getTline(1) and restarts the stream.
                        otw.stopOAuthWebStream();
                        while (otw.Connecting)
                        {
                            Application.DoEvents();
                            Thread.Sleep(200);
                        }
                        getTline(0);
                        getTline(1);
                        otw.startOAuthWebStream("https://userstream.twitter.com/2/user.json", string.Empty);
                        break;
                    case Keys.T:
                        changeShortUrl();
                        break;
                    case Keys.D:
                        getTline(0);
                        break;
                    case Keys.H:
                        textBox1.Text = textBox1.Text + settingData.constHushTag;
                        e.Handled = true;
                        e.SuppressKeyPress = false;
                        break;
                    case Keys.Delete:
                        // Ctrl+Delete opens a read-only tab bound to deletedStatus. Its search
                        // inputs are disabled, and the grid is made visible again after
                        // SetSearchTabStatus hid it.
                        SearchTab newSt = new SearchTab();
                        SetSearchTabStatus(newSt);

                        newSt.Text = "Deleted";

                        newSt.comboBox2.SelectedIndex = -1;
                        newSt.comboBox2.Enabled = false;
                        newSt.textBox3.Enabled = false;
                        newSt.listDrop.Enabled = false;
                        newSt.autoReload.Enabled = false;

                        newSt.dataGridView3.Visible = true;

                        tabControl4.TabPages.Add(newSt);
                        tabControl4.SelectedTab = newSt;

                        newSt.dataGridView3.DataSource = this.deletedStatus;
                        bandWidth(newSt.dataGridView3);
                        break;
                }
            }
        }

        /// <summary>
        /// Finds the URLs in the post text and replaces each one with the result of getShortUrl.
        /// The scan treats each key of dicList as the start index of a URL. From that index it
        /// collects the run of characters allowed by the regex, and the first character outside the
        /// set ends the URL.
        /// </summary>
        private void changeShortUrl()
        {
            string txt = textBox1.Text;

            Dictionary<int, string> dicList = new Dictionary<int, string>();
            setDicList(txt, "http://", dicList);
            setDicList(txt, "https://", dicList);

            bool uFlg = false;
            StringBuilder urlText = new StringBuilder();
            int urlPos = 0;

            for (int i = 0; i < txt.Length; i++)
            {
                if (!uFlg && dicList.ContainsKey(i))
                {
                    urlText = new StringBuilder(txt[i].ToString());
                    uFlg = true;
                    urlPos = i;
                }
                else if (Regex.IsMatch(txt[i].ToString(),
                    "[-_.!~*'()a-zA-Z0-9;:/?@&=+$,%#]", RegexOptions.IgnoreCase))
                {
                    urlText.Append(txt[i]);
                }
                else
                {
                    if (uFlg)
                    {
                        // If the same URL text is already stored, this start index is dropped, so
                        // each distinct URL is shortened once. Replace later swaps every
                        // occurrence.
                        if (dicList.ContainsValue(urlText.ToString()))
                        {
                            dicList.Remove(urlPos);
                        }
                        else if (!urlText.ToString().Trim().Equals("@"))
                        {
                            dicList[urlPos] = urlText.ToString();
                        }
                        else
                        {
                            dicList.Remove(urlPos);
                        }
                        uFlg = false;
                    }
                }
            }
            // Closes a URL that runs to the end of the text, since the loop only stores a URL when
            // it reaches a non-URL character.
            if (uFlg)
            {
                if (dicList.ContainsValue(urlText.ToString()))
                {
                    dicList.Remove(urlPos);
                }
                else if (!urlText.ToString().Equals("@"))
                {
                    dicList[urlPos] = urlText.ToString();
                }
                else
                {
                    dicList.Remove(urlPos);
                }
                uFlg = false;
            }

            foreach (int n in dicList.Keys)
            {
                if (dicList[n] != null)
                {
                    string ret = getShortUrl(dicList[n]);
                    // A response of "ERROR" leaves the original URL in place. Network exceptions
                    // from getShortUrl are not caught here.
                    if (!ret.Equals("ERROR"))
                    {
                        textBox1.Text = textBox1.Text.Replace(dicList[n], ret);
                    }
                }
            }
        }

        private string getShortUrl(string p)
        {
            // Encodes the URL with twEnc and posts it as the form field "url". The shortener's
            // response body is returned unchanged.
            string param = "url=" + twEnc(p);

            return GetWebDataWithPost("http://tools.example/x/getsurl.php", 
                Encoding.UTF8, param);
        }

        /// <summary>
        /// PostメッセージでWebサーバからデータを取得する
        /// </summary>
        /// <param name="url">
        /// データを取得したいURL</param>
        /// <param name="param">
        /// POST送信するデータ</param>
        /// <returns>
        /// 取得したデータ</returns>
        protected string GetWebDataWithPost(string url, Encoding enc, string param)
        {
            //POST送信する文字列をバイト型配列に変換
            byte[] postData = enc.GetBytes(param);

            //WebRequestの作成
            HttpWebRequest webreq = (HttpWebRequest)
                HttpWebRequest.Create(url);
            //メソッドにPOSTを指定
            webreq.Method = "POST";
            //ContentTypeプロパティを"application/x-www-form-urlencoded"に指定
            webreq.ContentType = "application/x-www-form-urlencoded";
            //POST送信するデータの長さを指定
            webreq.ContentLength = postData.Length;
            //データをPOST送信するためのStreamを取得
            Stream reqStream = webreq.GetRequestStream();
            //送信するデータを書き込む
            reqStream.Write(postData, 0, postData.Length);
            // The request stream must be closed before GetResponse so that the body is complete.
            // The response is decoded with the same encoding as the request body. Exceptions
            // propagate to the caller.
            reqStream.Close();

            //サーバーからの応答を受信するためのWebResponseを取得
            WebResponse webres = webreq.GetResponse();
            //応答データを受信するためのStreamを取得
            Stream resStream = webres.GetResponseStream();

            //受信して返す
            StreamReader sr = new StreamReader(resStream, enc);
            string ret = sr.ReadToEnd();
            sr.Close();
            resStream.Close();

            return ret;
        }

        /// <summary>
        /// Resolves a short link by following Location headers manually, up to three hops, with a 5
        /// s timeout each. Input longer than 30 characters is returned unchanged. The loop stops
        /// when there is no Location header, or when the new address is longer than 30 characters.
        /// For example, a 20-character link redirecting to a 45-character one returns the
        /// 45-character one after one request.
        /// </summary>
        protected string getRealUrl(string targetUrl)
        {
            if (targetUrl.Length > 30) { return targetUrl; }
            string realUrl = targetUrl;
            string locationUrl = string.Empty;
            int loop = 3;
            while (loop > 0)
            {
                HttpWebRequest webreq = 
                    (HttpWebRequest)HttpWebRequest.Create(realUrl);
                //メソッドにGETを指定
                webreq.Method = "GET";
                webreq.AllowAutoRedirect = false;
                webreq.Timeout = 5000;

                //応答を取得
                WebResponse webres = webreq.GetResponse();
                if (webres.Headers["Location"] != null)
                {
                    locationUrl = webres.Headers["Location"];
                }
                else
                {
                    locationUrl = realUrl;
                }
                webres.Close();
                if (realUrl == locationUrl || locationUrl.Length > 30)
                {
                    realUrl = locationUrl;
                    break;
                }
                realUrl = locationUrl;
                loop--;
                if (loop == 0)
                {
                    System.Console.WriteLine(realUrl);
                }
            }
            return realUrl;
        }

        /// <summary>
        /// A right-click on POST sends the trimmed text with the current account's credentials.
        /// Text longer than 140 characters needs confirmation first. The box is cleared only when
        /// PostTwitter reports success.
        /// </summary>
        private void button1_MouseDown(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Right && textBox1.Text.Trim().Length > 0)
            {
                if (textBox1.Text.Length > 140)
                {
                    DialogResult dret = MessageBox.Show(this,
                        "メッセージが140文字を超過しています。送信しますか？", "確認",
                        MessageBoxButtons.OKCancel, MessageBoxIcon.Warning,
                        MessageBoxDefaultButton.Button1);
                    if (dret != DialogResult.OK) { return; }
                }

                toolStripStatusLabel1.Text = "送信中・・・";
                Application.DoEvents();
                // DoEvents can process a pending close that sets breakFlg, so the post is skipped
                // in that case.
                if (breakFlg) { return; }

                if (PostTwitter(textBox1.Text.Trim(), curToken, curTokenSec))
                {
                    textBox1.Text = string.Empty;
                }
                toolStripStatusLabel1.Text = string.Empty;
            }
        }

        private void MainForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            // With the mutex setting on, the rest runs only if the mutex can be taken at once, and
            // it is released right away. With the setting off, everything runs.
            if (!settingData.useMutex || mutex.WaitOne(0, false))
            {
                if (settingData.useMutex)
                {
                    mutex.ReleaseMutex();
                }

                // Setting breakFlg makes every retry loop in this class give up on its next
                // failure.
                breakFlg = true;
                tabControl4_SelectedIndexChanged(sender, e);
                // While the form sits in the tray (menuFlg), its size and position are not saved.
                // In that case only the tray menu is disposed.
                if (menuFlg)
                {
                    contextMenuStrip1.Dispose();
                }
                else
                {
                    settingData.fWidth = this.Width;
                    settingData.fHeight = this.Height;
                    settingData.fTop = this.Top;
                    settingData.fLeft = this.Left;
                    settingData.mainHeight = splitContainer1.SplitterDistance;
                }
                saveSetting();
            }
        }

        private void contextMenuStrip1_Opening(object sender, CancelEventArgs e)
        {
        }

        /// <summary>
        /// Prepares a new search tab: it wires the tab's events to this form's handlers, applies
        /// the chosen font and binds the grid to clearDt. tabIndex is set to the current page count
        /// before the tab is added, which is the index it gets when appended.
        /// </summary>
        private void SetSearchTabStatus(SearchTab st)
        {
            st.OnDgDoubleClick += 
                new SearchTab.dgMouseDeleg(st_OnDgDoubleClick);
            st.OnDgKeyDown += 
                new SearchTab.dgKeyDownDeleg(st_OnDgKeyDown);
            st.OnDgMouseUp += 
                new SearchTab.dgMouseDeleg(st_OnDgMouseUp);
            st.OnUInfoGetButtonDown += 
                new SearchTab.dgButtonDown(st_OnUInfoGetButtonDown);
            st.AutoReloadEvent +=
                new SearchTab.dgReloadAction(st_AutoReloadEvent);
            st.listUpdate += st_listUpdate;
            st.dataGridView3.SelChange += new EventHandler(dataGridView1_SelChange);

            if (settingData.FontChange)
            {
                st.dataGridView3.Font = chgFont1;
            }
            st.dataGridView3.DataSource = clearDt;
            st.textBox3.AutoCompleteCustomSource = settingData.searchHistory;
            st.tabIndex = tabControl4.TabPages.Count;
            st.dataGridView3.Visible = false;
        }

        /// <summary>
        /// Reloads the lists and reports whether they loaded.
        /// </summary>
        private bool st_listUpdate()
        {
            getListList();
            return listLoaded;
        }

		/// <summary>
		/// For user-timeline and list tabs, asks only for entries newer than the largest Id shown.
		/// A maximum Id of 5000 gives "since_id=5001". updateTimeLine then runs asynchronously with
		/// arguments 11 and 0. It reaches the tab through the shared field curst, which is
		/// overwritten by each reload.
		/// </summary>
		private void st_AutoReloadEvent(SearchTab st)
        {
            if ((st.lastSearchType == (int)PostType.UserTimeLine || st.lastSearchType == (int)PostType.List) && st.tabTimeLine != null)
            {
                object obj = st.tabTimeLine.Compute("Max(Id)", string.Empty);
                if (!obj.Equals(DBNull.Value))
                {
                    obj = decimal.Parse(obj.ToString()) + 1;
                }
                if (obj != null)
                {
                    st.moreReadFunc1 = "since_id=" + obj.ToString();
                }
            }
            st.lastSearchPage = 1;
            curst = st;
            udlgt = new updateDataDelegateOrigin(updateTimeLine);
            iAsyncResult = udlgt.BeginInvoke(11, 0, null, null);
        }

        /// <summary>
        /// Adds an empty search tab with the first search type selected and selects it.
        /// </summary>
        private void AddTabToolStripMenuItem_Click(object sender, EventArgs e)
        {
            SearchTab newSt = new SearchTab();
            SetSearchTabStatus(newSt);

            newSt.textBox3.Text = string.Empty;
            newSt.comboBox2.SelectedIndex = 0;
            tabControl4.TabPages.Add(newSt);
            tabControl4.SelectedTab = newSt;
            newSt.dataGridView3.Visible = false;
        }

        private void UnLoadTabToolStripMenuItem_Click(object sender, EventArgs e)
        {
            bool conf = false;
            bool execFlg = false;
            // Iterates over a copy because Dispose removes the page from tabControl4.TabPages
            // during the loop. The fixed pages are neither search tabs nor plugin tabs, so they
            // stay. Plugin tabs flagged NoClose also stay.
            foreach (TabPage tp in new System.Collections.ArrayList(tabControl4.TabPages))
            {
                if (tp is SearchTab)
                {
                    if (((SearchTab)tp).SavedTab)
                    {
                        // Asks only once, at the first saved tab. The answer applies to every
                        // saved tab: Yes closes them and drops their saved entries, No keeps them
                        // open.
                        if (!conf)
                        {
                            DialogResult dret = MessageBox.Show(this,
                                "保存済タブも閉じますか？\r\n（保存設定は解除されます）", "確認",
                                MessageBoxButtons.YesNo, MessageBoxIcon.Question,
                                MessageBoxDefaultButton.Button2);
                            if (dret == DialogResult.Yes) { execFlg = true; }
                        }
                        conf = true;
                        if (execFlg)
                        {
                            tabList.Remove(((SearchTab)tp).SavedTabInfoNo);
                            tp.Dispose();
                        }
                    }
                    else
                    {
                        tp.Dispose();
                    }
                }
                else if (tp is NorsaTecIPlugin.IWNTwitTab)
                {
                    if (!((((NorsaTecIPlugin.IWNTwitTab)tp).stype & NorsaTecIPlugin.IWNTwitTab.subType.NoClose)
                        .Equals(NorsaTecIPlugin.IWNTwitTab.subType.NoClose)))
                    {
                        tp.Dispose();
                    }
                }
            }
            // Rebuilds the saved-tab array from tabList so that the settings match the tabs that
            // remain.
            settingData.SavedTabInfo = new TabInfo[tabList.Count];
            tabList.Values.CopyTo(settingData.SavedTabInfo, 0);
        }

        /// <summary>
        /// Only search tabs and plugin tabs close. Selecting a fixed page makes this a no-op.
        /// </summary>
        private void CloseTabToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (tabControl4.SelectedTab is SearchTab)
            {
                tabControl4.SelectedTab.Dispose();
            }
            else if (tabControl4.SelectedTab is NorsaTecIPlugin.IWNTwitTab)
            {
                tabControl4.SelectedTab.Dispose();
            }
        }

        /// <summary>
        /// Toggles whether the selected search tab is saved. Saving stores its search type index
        /// and trimmed term under a new key from the incremented tabListIndex. Unsaving removes
        /// that key. The settings array is rebuilt either way, and the menu check mark follows the
        /// new state.
        /// </summary>
        private void TabSaveToolStripMenuItem_Click(object sender, EventArgs e)
        {
            SearchTab st = (SearchTab)tabControl4.SelectedTab;
            if (!st.SavedTab)
            {
                tabListIndex++;
                TabInfo ti = new TabInfo();
                ti.lastSearchIndex = st.comboBox2.SelectedIndex;
                ti.lastSearchTarm = st.textBox3.Text.Trim();
                st.SavedTabInfoNo = tabListIndex;
                tabList.Add(tabListIndex, ti);
            }
            else
            {
                tabList.Remove(st.SavedTabInfoNo);
            }
            st.SavedTab = !st.SavedTab;
            TabSaveToolStripMenuItem.Checked = st.SavedTab;

            settingData.SavedTabInfo = new TabInfo[tabList.Count];
            tabList.Values.CopyTo(settingData.SavedTabInfo, 0);
        }

        private void button5_Click(object sender, EventArgs e)
        {
            checkVersion();
        }

        private void checkVersion()
        {
            string url = "http://tools.example/labo/checkver/";
            string crtVer = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            // Posts the running assembly's version string as the request body.
            GetWebDataWithPost(url, Encoding.UTF8, crtVer);
        }

        /// <summary>
        /// Selects the tab under the pointer on any mouse press, including a right-click. The tab
        /// context menu's close and save actions then act on the tab that was clicked, because they
        /// read SelectedTab.
        /// </summary>
        private void tabControl4_MouseDown(object sender, MouseEventArgs e)
        {
            for (int i = 0; i < tabControl4.TabCount; i++)
            {
                if (tabControl4.GetTabRect(i).Contains(e.X, e.Y))
                {
                    tabControl4.SelectedIndex = i;
                    break;
                }
            }
        }

        /// <summary>
        /// When the mention-color setting is on, a newly added item whose Status contains "@" plus
        /// the current name gets the "MensStye" style. The grid row is NewIndex + 1 because grid
        /// row 0 is not a data row: list index 0 maps to grid row 1.
        /// </summary>
        private void dataGridView1_AfterDataRefresh(object sender, ListChangedEventArgs e)
        {
            if (settingData.MensColorChange && 
                e.ListChangedType == ListChangedType.ItemAdded)
            {
                if (dataGridView1.Rows[e.NewIndex + 1]["Status"].ToString()
                    .Contains("@" + curName))
                {
                    dataGridView1.Rows[e.NewIndex + 1].Style = 
                        dataGridView1.Styles["MensStye"];
                }
            }
        }
    }
}
