using System;
using System.Drawing;
using System.Windows.Forms;

namespace NorsaTec
{
    partial class MainForm
    {
        #region Windows フォーム デザイナで生成されたコード

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.statusStrip1 = new System.Windows.Forms.StatusStrip();
            this.toolStripStatusLabel1 = new System.Windows.Forms.ToolStripStatusLabel();
            this.toolStripStatusLabel2 = new System.Windows.Forms.ToolStripStatusLabel();
            this.notifyIcon1 = new System.Windows.Forms.NotifyIcon(this.components);
            this.contextMenuStrip1 = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.ViewToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.EndToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.contextMenuStrip2 = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.AddTabToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.UnLoadTabToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.CloseTabToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.TabSaveToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.PauseToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.splitContainer1 = new System.Windows.Forms.SplitContainer();
            this.tabControl4 = new System.Windows.Forms.TabControl();
            this.tabPage1 = new System.Windows.Forms.TabPage();
            this.dataGridView1 = new C1.Win.C1FlexGrid.C1FlexGrid();
            this.tabPage2 = new System.Windows.Forms.TabPage();
            this.dataGridView2 = new C1.Win.C1FlexGrid.C1FlexGrid();
            this.tabPage5 = new System.Windows.Forms.TabPage();
            this.panel1 = new System.Windows.Forms.Panel();
            this.textBox3 = new System.Windows.Forms.TextBox();
            this.button7 = new System.Windows.Forms.Button();
            this.c1FlexGrid1 = new C1.Win.C1FlexGrid.C1FlexGrid();
            this.tabPage3 = new System.Windows.Forms.TabPage();
            this.tabPage4 = new System.Windows.Forms.TabPage();
            this.textBox1 = new System.Windows.Forms.TextBox();
            this.button1 = new System.Windows.Forms.Button();
            FlowLayoutPanel settingPanel = new FlowLayoutPanel();
            FlowLayoutPanel mailPanel = new FlowLayoutPanel();
            this.label1 = new System.Windows.Forms.Label();
            this.comboBox1 = new System.Windows.Forms.ComboBox();
            this.button2 = new System.Windows.Forms.Button();
            this.label2 = new System.Windows.Forms.Label();
            this.textBox2 = new System.Windows.Forms.TextBox();
            this.button3 = new System.Windows.Forms.Button();
            this.label3 = new System.Windows.Forms.Label();
            this.numericUpDown3 = new System.Windows.Forms.NumericUpDown();
            this.checkBox1 = new System.Windows.Forms.CheckBox();
            this.checkBox2 = new System.Windows.Forms.CheckBox();
            this.label4 = new System.Windows.Forms.Label();
            this.textBox4 = new System.Windows.Forms.TextBox();
            this.checkBox3 = new System.Windows.Forms.CheckBox();
            this.checkBox4 = new System.Windows.Forms.CheckBox();
            this.chkLogWrite = new System.Windows.Forms.CheckBox();
            this.label18 = new System.Windows.Forms.Label();
            this.FooterText = new System.Windows.Forms.TextBox();
            this.label19 = new System.Windows.Forms.Label();
            this.nameVisibleList = new System.Windows.Forms.ComboBox();
            this.inTaskTray = new System.Windows.Forms.CheckBox();
            this.MoreReadCheck = new System.Windows.Forms.CheckBox();
            this.showClientCheck = new System.Windows.Forms.CheckBox();
            this.ShowUserReTweet = new System.Windows.Forms.CheckBox();
            this.InReplyToRT = new System.Windows.Forms.CheckBox();
            this.jpSearchCheck = new System.Windows.Forms.CheckBox();
            this.MensColorChg = new System.Windows.Forms.CheckBox();
            this.fontSetButton = new System.Windows.Forms.Button();
            this.fontChangeCheck = new System.Windows.Forms.CheckBox();
            this.fontTargetCheck = new System.Windows.Forms.CheckBox();
            this.chgTcoModeChk = new System.Windows.Forms.CheckBox();
            this.chgShortUrl = new System.Windows.Forms.CheckBox();
            this.label20 = new System.Windows.Forms.Label();
            this.NgWordText = new System.Windows.Forms.TextBox();
            this.ViewSelection = new System.Windows.Forms.CheckBox();
            this.deleteEnable = new System.Windows.Forms.CheckBox();
            this.rtViewSource = new System.Windows.Forms.CheckBox();
            this.label21 = new System.Windows.Forms.Label();
            this.logMaxLineN = new System.Windows.Forms.NumericUpDown();
            this.label22 = new System.Windows.Forms.Label();
            this.scMaxLineN = new System.Windows.Forms.NumericUpDown();
            this.button6 = new System.Windows.Forms.Button();
            this.button5 = new System.Windows.Forms.Button();
            this.useTLMail = new System.Windows.Forms.CheckBox();
            this.label6 = new System.Windows.Forms.Label();
            this.mailFilterText = new System.Windows.Forms.TextBox();
            this.useMnMail = new System.Windows.Forms.CheckBox();
            this.label9 = new System.Windows.Forms.Label();
            this.mailTimeSpan = new System.Windows.Forms.NumericUpDown();
            this.label10 = new System.Windows.Forms.Label();
            this.sendToAddrText = new System.Windows.Forms.TextBox();
            this.label11 = new System.Windows.Forms.Label();
            this.fromAddr = new System.Windows.Forms.TextBox();
            this.label12 = new System.Windows.Forms.Label();
            this.smtpServerText = new System.Windows.Forms.TextBox();
            this.label13 = new System.Windows.Forms.Label();
            this.portNumber = new System.Windows.Forms.NumericUpDown();
            this.useSmtpAuth = new System.Windows.Forms.CheckBox();
            this.label14 = new System.Windows.Forms.Label();
            this.userIDText = new System.Windows.Forms.TextBox();
            this.label15 = new System.Windows.Forms.Label();
            this.passwordText = new System.Windows.Forms.TextBox();
            this.usePbS = new System.Windows.Forms.CheckBox();
            this.label16 = new System.Windows.Forms.Label();
            this.popServer = new System.Windows.Forms.TextBox();
            this.label7 = new System.Windows.Forms.Label();
            this.popPortNo = new System.Windows.Forms.NumericUpDown();
            this.SuspendLayout();
            // 
            // statusStrip1
            // 
            this.statusStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.toolStripStatusLabel1,
            this.toolStripStatusLabel2});
            this.toolStripStatusLabel2.Spring = true;
            this.toolStripStatusLabel2.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // notifyIcon1
            // 
            this.notifyIcon1.ContextMenuStrip = this.contextMenuStrip1;
            this.notifyIcon1.Text = "NorsaTec";
            this.notifyIcon1.DoubleClick += new System.EventHandler(this.notifyIcon1_DoubleClick);
            // 
            // contextMenuStrip1
            // 
            this.contextMenuStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.ViewToolStripMenuItem,
            this.EndToolStripMenuItem});
            this.contextMenuStrip1.Opening += new System.ComponentModel.CancelEventHandler(this.contextMenuStrip1_Opening);
            this.ViewToolStripMenuItem.Text = "表示";
            this.ViewToolStripMenuItem.Click += new System.EventHandler(this.ViewToolStripMenuItem_Click);
            this.EndToolStripMenuItem.Text = "終了";
            this.EndToolStripMenuItem.Click += new System.EventHandler(this.EndToolStripMenuItem_Click);
            // 
            // contextMenuStrip2
            // 
            this.contextMenuStrip2.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.AddTabToolStripMenuItem,
            this.UnLoadTabToolStripMenuItem,
            this.CloseTabToolStripMenuItem,
            this.TabSaveToolStripMenuItem,
            this.PauseToolStripMenuItem});
            this.AddTabToolStripMenuItem.Text = "タブ追加";
            this.AddTabToolStripMenuItem.Click += new System.EventHandler(this.AddTabToolStripMenuItem_Click);
            this.UnLoadTabToolStripMenuItem.Text = "タブを全て閉じる";
            this.UnLoadTabToolStripMenuItem.Click += new System.EventHandler(this.UnLoadTabToolStripMenuItem_Click);
            this.CloseTabToolStripMenuItem.Text = "タブを閉じる";
            this.CloseTabToolStripMenuItem.Visible = false;
            this.CloseTabToolStripMenuItem.Click += new System.EventHandler(this.CloseTabToolStripMenuItem_Click);
            this.TabSaveToolStripMenuItem.Text = "タブを保存";
            this.TabSaveToolStripMenuItem.Visible = false;
            this.TabSaveToolStripMenuItem.Click += new System.EventHandler(this.TabSaveToolStripMenuItem_Click);
            this.PauseToolStripMenuItem.Text = "一時停止";
            this.PauseToolStripMenuItem.Click += new System.EventHandler(this.PauseToolStripMenuItem_Click);
            // 
            // splitContainer1
            // 
            this.splitContainer1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.splitContainer1.Orientation = System.Windows.Forms.Orientation.Horizontal;
            this.splitContainer1.Panel1.Controls.Add(this.tabControl4);
            this.splitContainer1.Panel2.Controls.Add(this.textBox1);
            this.splitContainer1.Panel2.Controls.Add(this.button1);
            this.splitContainer1.Size = new System.Drawing.Size(600, 498);
            this.splitContainer1.SplitterDistance = 420;
            // 
            // tabControl4
            // 
            this.tabControl4.Controls.Add(this.tabPage1);
            this.tabControl4.Controls.Add(this.tabPage2);
            this.tabControl4.Controls.Add(this.tabPage5);
            this.tabControl4.Controls.Add(this.tabPage3);
            this.tabControl4.Controls.Add(this.tabPage4);
            this.tabControl4.ContextMenuStrip = this.contextMenuStrip2;
            this.tabControl4.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tabControl4.SelectedIndexChanged += new System.EventHandler(this.tabControl4_SelectedIndexChanged);
            this.tabControl4.MouseDown += new System.Windows.Forms.MouseEventHandler(this.tabControl4_MouseDown);
            // 
            // tabPage1
            // 
            this.tabPage1.Controls.Add(this.dataGridView1);
            this.tabPage1.Text = "Home";
            this.dataGridView1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.dataGridView1.AfterDataRefresh += new System.ComponentModel.ListChangedEventHandler(this.dataGridView1_AfterDataRefresh);
            this.dataGridView1.MouseUp += new System.Windows.Forms.MouseEventHandler(this.dataGridView1_MouseUp);
            this.dataGridView1.MouseDoubleClick += new System.Windows.Forms.MouseEventHandler(this.dataGridView1_MouseDoubleClick);
            this.dataGridView1.KeyDown += new System.Windows.Forms.KeyEventHandler(this.dataGridView1_KeyDown);
            this.dataGridView1.SelChange += new System.EventHandler(this.dataGridView1_SelChange);
            // 
            // tabPage2
            // 
            this.tabPage2.Controls.Add(this.dataGridView2);
            this.tabPage2.Text = "Mentions";
            this.dataGridView2.Dock = System.Windows.Forms.DockStyle.Fill;
            this.dataGridView2.MouseUp += new System.Windows.Forms.MouseEventHandler(this.dataGridView1_MouseUp);
            this.dataGridView2.MouseDoubleClick += new System.Windows.Forms.MouseEventHandler(this.dataGridView1_MouseDoubleClick);
            this.dataGridView2.KeyDown += new System.Windows.Forms.KeyEventHandler(this.dataGridView1_KeyDown);
            this.dataGridView2.SelChange += new System.EventHandler(this.dataGridView1_SelChange);
            // 
            // tabPage5
            // 
            this.tabPage5.Controls.Add(this.c1FlexGrid1);
            this.tabPage5.Controls.Add(this.panel1);
            this.tabPage5.Text = "Search";
            this.panel1.Controls.Add(this.textBox3);
            this.panel1.Controls.Add(this.button7);
            this.panel1.Dock = System.Windows.Forms.DockStyle.Top;
            this.panel1.Height = 28;
            this.textBox3.Location = new System.Drawing.Point(3, 3);
            this.textBox3.Size = new System.Drawing.Size(250, 21);
            this.button7.Location = new System.Drawing.Point(259, 2);
            this.button7.Size = new System.Drawing.Size(75, 23);
            this.button7.Text = "検索";
            this.button7.Click += new System.EventHandler(this.button7_Click);
            this.c1FlexGrid1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.c1FlexGrid1.MouseUp += new System.Windows.Forms.MouseEventHandler(this.dataGridView1_MouseUp);
            this.c1FlexGrid1.MouseDoubleClick += new System.Windows.Forms.MouseEventHandler(this.dataGridView1_MouseDoubleClick);
            this.c1FlexGrid1.KeyDown += new System.Windows.Forms.KeyEventHandler(this.dataGridView1_KeyDown);
            this.c1FlexGrid1.SelChange += new System.EventHandler(this.dataGridView1_SelChange);
            // 
            // tabPage3
            // 
            this.tabPage3.Controls.Add(settingPanel);
            this.tabPage3.Text = "Settings";
            settingPanel.AutoScroll = true;
            settingPanel.Dock = System.Windows.Forms.DockStyle.Fill;
            settingPanel.FlowDirection = System.Windows.Forms.FlowDirection.TopDown;
            settingPanel.Controls.AddRange(new System.Windows.Forms.Control[] {
            this.label1, this.comboBox1, this.button2, this.label2, this.textBox2, this.button3,
            this.label3, this.numericUpDown3, this.label21, this.logMaxLineN, this.label22, this.scMaxLineN,
            this.checkBox3, this.checkBox1, this.checkBox2, this.label4, this.textBox4,
            this.label18, this.FooterText, this.label19, this.nameVisibleList, this.label20, this.NgWordText,
            this.checkBox4, this.inTaskTray, this.chkLogWrite, this.MoreReadCheck, this.showClientCheck,
            this.ShowUserReTweet, this.InReplyToRT, this.jpSearchCheck, this.MensColorChg, this.ViewSelection,
            this.deleteEnable, this.rtViewSource, this.chgTcoModeChk, this.chgShortUrl,
            this.fontChangeCheck, this.fontTargetCheck, this.fontSetButton, this.button6, this.button5});
            this.label1.Text = "アカウント";
            this.comboBox1.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBox1.Size = new System.Drawing.Size(150, 21);
            this.button2.Text = "アカウント追加";
            this.button2.Size = new System.Drawing.Size(150, 23);
            this.button2.Click += new System.EventHandler(this.button2_Click);
            this.label2.Text = "PIN";
            this.textBox2.Size = new System.Drawing.Size(150, 21);
            this.button3.Text = "PINで認証";
            this.button3.Size = new System.Drawing.Size(150, 23);
            this.button3.Click += new System.EventHandler(this.button3_Click);
            this.label3.Text = "取得件数";
            this.numericUpDown3.Minimum = 1;
            this.numericUpDown3.Maximum = 200;
            this.label21.Text = "Home最大行数";
            this.logMaxLineN.Maximum = 100000;
            this.label22.Text = "検索最大行数";
            this.scMaxLineN.Maximum = 100000;
            this.checkBox3.Text = "自動更新";
            this.checkBox1.Text = "アイコンをキャッシュ";
            this.checkBox2.Text = "アイコンを表示";
            this.label4.Text = "RTの書式";
            this.label18.Text = "フッター(Ctrl+H)";
            this.label19.Text = "名前の表示";
            this.nameVisibleList.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.nameVisibleList.Items.AddRange(new object[] { "スクリーン名", "名前", "名前(スクリーン名)" });
            this.label20.Text = "NGワード(,区切り)";
            this.checkBox4.Text = "新着でウィンドウ表示";
            this.inTaskTray.Text = "最小化でトレイへ";
            this.chkLogWrite.Text = "ログを書き込む";
            this.MoreReadCheck.Text = "さかのぼりで消去しない";
            this.showClientCheck.Text = "クライアント名を表示";
            this.ShowUserReTweet.Text = "ユーザーTLにRTを含む";
            this.InReplyToRT.Text = "引用RTを返信にする";
            this.jpSearchCheck.Text = "日本語のみ検索";
            this.MensColorChg.Text = "自分宛に色を付ける";
            this.ViewSelection.Text = "選択行をステータスバーに表示";
            this.deleteEnable.Text = "削除されたツイートを消す";
            this.rtViewSource.Text = "RTは元の発言者で表示";
            this.chgTcoModeChk.Text = "短縮URLを展開";
            this.chgShortUrl.Text = "投稿時にURLを短縮";
            this.fontChangeCheck.Text = "フォントを変更";
            this.fontTargetCheck.Text = "フォームにも適用";
            this.fontSetButton.Text = "フォント選択";
            this.fontSetButton.Size = new System.Drawing.Size(150, 23);
            this.fontSetButton.Click += new System.EventHandler(this.fontSetButton_Click);
            this.button6.Text = "API残り回数";
            this.button6.Size = new System.Drawing.Size(150, 23);
            this.button6.Click += new System.EventHandler(this.button6_Click);
            this.button5.Text = "最新版を確認";
            this.button5.Size = new System.Drawing.Size(150, 23);
            this.button5.Click += new System.EventHandler(this.button5_Click);
            // 
            // tabPage4
            // 
            this.tabPage4.Controls.Add(mailPanel);
            this.tabPage4.Text = "Mail";
            mailPanel.AutoScroll = true;
            mailPanel.Dock = System.Windows.Forms.DockStyle.Fill;
            mailPanel.FlowDirection = System.Windows.Forms.FlowDirection.TopDown;
            mailPanel.Controls.AddRange(new System.Windows.Forms.Control[] {
            this.useTLMail, this.label6, this.mailFilterText, this.useMnMail, this.label9, this.mailTimeSpan,
            this.label10, this.sendToAddrText, this.label11, this.fromAddr, this.label12, this.smtpServerText,
            this.label13, this.portNumber, this.useSmtpAuth, this.label14, this.userIDText, this.label15,
            this.passwordText, this.usePbS, this.label16, this.popServer, this.label7, this.popPortNo});
            this.useTLMail.Text = "Homeの新着をメール";
            this.label6.Text = "Homeのフィルタ";
            this.useMnMail.Text = "自分宛の新着をメール";
            this.label9.Text = "送信間隔(分)";
            this.mailTimeSpan.Maximum = 1440;
            this.label10.Text = "送信先";
            this.label11.Text = "送信元";
            this.label12.Text = "SMTPサーバー";
            this.smtpServerText.TextChanged += new System.EventHandler(this.smtpServerText_TextChanged);
            this.label13.Text = "SMTPポート";
            this.portNumber.Maximum = 65535;
            this.useSmtpAuth.Text = "SMTP認証";
            this.label14.Text = "ユーザーID";
            this.label15.Text = "パスワード";
            this.passwordText.PasswordChar = '*';
            this.usePbS.Text = "POP before SMTP";
            this.label16.Text = "POPサーバー";
            this.label7.Text = "POPポート";
            this.popPortNo.Maximum = 65535;
            foreach (System.Windows.Forms.Control c in settingPanel.Controls)
                if (c is System.Windows.Forms.CheckBox || c is System.Windows.Forms.Label) c.AutoSize = true;
            foreach (System.Windows.Forms.Control c in mailPanel.Controls)
            {
                if (c is System.Windows.Forms.CheckBox || c is System.Windows.Forms.Label) c.AutoSize = true;
                else c.Width = 200;
            }
            // 
            // textBox1 / button1
            // 
            this.textBox1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.textBox1.Multiline = true;
            this.button1.Dock = System.Windows.Forms.DockStyle.Right;
            this.button1.Text = "POST";
            this.button1.Width = 100;
            this.button1.Click += new System.EventHandler(this.button1_Click);
            this.button1.MouseDown += new System.Windows.Forms.MouseEventHandler(this.button1_MouseDown);
            // 
            // MainForm
            // 
            this.ClientSize = new System.Drawing.Size(600, 520);
            this.Controls.Add(this.splitContainer1);
            this.Controls.Add(this.statusStrip1);
            this.KeyPreview = true;
            this.Text = "NorsaTec";
            this.Load += new System.EventHandler(this.MainForm_Load);
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.MainForm_FormClosing);
            this.Resize += new System.EventHandler(this.MainForm_Resize);
            this.ClientSizeChanged += new System.EventHandler(this.MainForm_ClientSizeChanged);
            // Monoでは最小化でClientSizeChangedが来ないため、Resizeでも確認する
            this.Resize += new System.EventHandler(this.MainForm_ClientSizeChanged);
            this.KeyDown += new System.Windows.Forms.KeyEventHandler(this.MainForm_KeyDown);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion
    }
}
