/*
 * Shows a window with Add, Play, Pause, Resume and Stop buttons above a status label and a
 * read-only text box, and passes each button click to a Player built with this form. A one-second
 * timer polls the player's status, queue count and current text file. Window messages numbered
 * Player.WM_GRAPHNOTIFY go to player.Completed before default handling.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace Read4Children
{
    public class frmMain : Form
    {
        internal Player player;
        internal Label lblStatus;
        internal TextBox txtText;
        private Timer timerRefresh;
        private string strShownTextFile = "";

        public frmMain()
        {
            InitializeComponent();
            player = new Player(this);
        }

        private void InitializeComponent()
        {
            Text = "Read4Children";
            ClientSize = new System.Drawing.Size(560, 400);
            FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 35 };
            string[] captions = { "Add...", "Play", "Pause", "Resume", "Stop" };
            EventHandler[] handlers = { btnAdd_Click, btnPlay_Click, btnPause_Click, btnResume_Click, btnStop_Click };
            for (int i = 0; i < captions.Length; i++)
            {
                Button button = new Button { Text = captions[i] };
                button.Click += handlers[i];
                buttons.Controls.Add(button);
            }
            lblStatus = new Label { Dock = DockStyle.Top };
            txtText = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill };
            Controls.AddRange(new Control[] { txtText, lblStatus, buttons });
            timerRefresh = new Timer { Interval = 1000 };
            timerRefresh.Tick += delegate { RefreshStatus(); };
            timerRefresh.Start();
        }

        protected override void WndProc(ref Message m)
        {
            if (m.Msg == Player.WM_GRAPHNOTIFY)
                player.Completed();
            base.WndProc(ref m);
        }

        private void RefreshStatus()
        {
            Player.MediaStatus status = player.GetStatus();
            string strStatus = status == Player.MediaStatus.Running || status == Player.MediaStatus.Paused
                ? player.GetPlayerStatusString() : status.ToString();
            lblStatus.Text = strStatus + "  Queue " + player.GetPlayQueue();

            string strTextFile = player.GetCurrentTextFile();
            // The file is reread only when its name changes, not on every tick; an empty name or a
            // missing file clears the box.
            if (strTextFile != strShownTextFile)
            {
                strShownTextFile = strTextFile;
                txtText.Text = strTextFile != "" && File.Exists(strTextFile) ? File.ReadAllText(strTextFile) : "";
            }
        }

        private void btnAdd_Click(object sender, EventArgs e)
        {
            using (OpenFileDialog dialog = new OpenFileDialog { Multiselect = true })
            {
                if (dialog.ShowDialog(this) != DialogResult.OK)
                    return;
                foreach (string strFile in dialog.FileNames)
                    player.AddFileToPlay(new FileToPlay { m_strFileName = strFile, m_strTextFile = Path.ChangeExtension(strFile, ".txt") });
            }
        }

        private void btnPlay_Click(object sender, EventArgs e)
        {
            player.Play();
        }

        private void btnPause_Click(object sender, EventArgs e)
        {
            // Pause acts only from Running, and Resume only from Paused, so a click in any other
            // state does nothing.
            if (player.GetStatus() == Player.MediaStatus.Running)
                player.Pause();
        }

        private void btnResume_Click(object sender, EventArgs e)
        {
            if (player.GetStatus() == Player.MediaStatus.Paused)
                player.Resume();
        }

        private void btnStop_Click(object sender, EventArgs e)
        {
            player.Stop();
        }
    }
}
