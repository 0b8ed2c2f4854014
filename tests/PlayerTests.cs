/*
 * Checks the player's queue, status and text-file reporting through a frmMain made for each test,
 * writing silent WAV files and their text files into a fresh temporary folder. WaitFor pumps the
 * form's messages so that its refresh timer and posted end-of-file notices run while a test waits.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace Read4Children.Tests
{
    public class PlayerTests : IDisposable
    {
        private readonly string strFolder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        private readonly frmMain form = new frmMain();
        private Player player { get { return form.player; } }

        /// <summary>
        /// xUnit disposes each test's instance after the test, so every test gets its own form and
        /// folder, and the folder is deleted with all its files.
        /// </summary>
        public void Dispose()
        {
            player.Stop();
            form.Dispose();
            Directory.Delete(strFolder, true);
        }

        // Queues an 8-bit mono WAV of 8 bytes a second, with its text file beside it.
        private string Queue(string strName, int nSeconds)
        {
            string strFile = Path.Combine(strFolder, strName + ".wav"), strText = Path.ChangeExtension(strFile, ".txt");
            using (BinaryWriter w = new BinaryWriter(File.Create(strFile)))
            {
                // The header declares PCM, 1 channel, 8 samples a second, 8 bytes a second, 1-byte
                // blocks and 8 bits, and the data is nSeconds * 8 bytes, so dividing data size by
                // byte rate gives nSeconds; for example, 3725 gives 29800 bytes, which is
                // 01:02:05.
                w.Write("RIFF".ToCharArray()); w.Write(36 + nSeconds * 8); w.Write("WAVEfmt ".ToCharArray());
                w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(8); w.Write(8); w.Write((short)1); w.Write((short)8);
                w.Write("data".ToCharArray()); w.Write(nSeconds * 8); w.Write(new byte[nSeconds * 8]);
            }
            File.WriteAllText(strText, "Text of " + strName);
            player.AddFileToPlay(new FileToPlay { m_strFileName = strFile, m_strTextFile = strText });
            return strText;
        }

        private static bool WaitFor(Func<bool> condition)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition() && watch.Elapsed.TotalSeconds < 30)
            {
                // The test holds the UI thread, so DoEvents is what lets timer ticks and
                // BeginInvoke calls run.
                Application.DoEvents();
                System.Threading.Thread.Sleep(10);
            }
            // The condition is checked once more after the loop, so a condition that turns true on
            // the last step still passes.
            return condition();
        }

        [Fact]
        public void PlaysTheQueueInOrderAndShowsEachText()
        {
            string strFirst = Queue("first", 202), strSecond = Queue("second", 202);
            player.Play();
            Assert.Equal(Player.MediaStatus.Running, player.GetStatus());
            Assert.Equal(strFirst, player.GetCurrentTextFile());
            Assert.Equal(2, player.GetPlayQueue());
            Assert.True(WaitFor(() => form.txtText.Text == "Text of first"));
            Assert.True(WaitFor(() => player.GetCurrentTextFile() == strSecond));
            Assert.True(WaitFor(() => player.GetStatus() == Player.MediaStatus.Stopped));
            Assert.Equal(0, player.GetPlayQueue());
            Assert.Equal(strSecond, player.GetCurrentTextFile());
        }

        [Fact]
        public void PauseLeavesTheCurrentFileOutOfTheQueueAndResumeRunsIt()
        {
            Queue("first", 600); Queue("second", 600);
            player.Play();
            player.Pause();
            Assert.Equal(Player.MediaStatus.Paused, player.GetStatus());
            // The queue count here includes the running file: it is one lower while paused and
            // back to two after Resume.
            Assert.Equal(1, player.GetPlayQueue());
            player.Resume();
            Assert.Equal(Player.MediaStatus.Running, player.GetStatus());
            Assert.Equal(2, player.GetPlayQueue());
        }

        [Fact]
        public void StopEmptiesTheQueue()
        {
            Queue("first", 600); Queue("second", 600);
            player.Play();
            player.Stop();
            Assert.Equal(Player.MediaStatus.Stopped, player.GetStatus());
            Assert.Equal(0, player.GetPlayQueue());
            // An empty current text file is what the form's refresh turns into an empty text box.
            Assert.Equal("", player.GetCurrentTextFile());
        }

        [Fact]
        public void StatusStringShowsNameTotalAndCurrentTime()
        {
            Queue("long", 3725);
            player.Play();
            player.Pause();
            Assert.Equal("File long.wav Total 01:02:05 Current 00:03:20", player.GetPlayerStatusString());
        }

        [Fact]
        public void PlayWithNothingQueuedStops()
        {
            // Play with an empty queue must leave the player Stopped, not Running.
            player.Play();
            Assert.Equal(Player.MediaStatus.Stopped, player.GetStatus());
        }
    }
}
