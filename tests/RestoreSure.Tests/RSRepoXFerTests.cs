/*
 * Exercises the long-path tree copy on a three-file tree with subfolders, copied from src to dst
 * under a fresh temp folder. Each handler records its event as text. Copy hands a form to the
 * copier as its synchronization object, then pumps that thread's messages until completion is
 * signalled or 20 s pass. This lets prompt answers come from a scripted list. Tests then compare
 * the recorded event string and count which destination files hold the old or the new text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Win32FUtils;
using Xunit;

// The repository copy as MainForm starts it: \\?\ paths, events marshalled through a form.
public class RSRepoXFerTests : IDisposable
{
    /// <summary>
    /// Names use backslashes, and prompts must report names from this list; Local converts them to
    /// the platform separator.
    /// </summary>
    private static readonly string[] Names = { "a.txt", @"sub\b.txt", @"sub\deeper\c.txt" };
    /// <summary>
    /// xUnit creates a new instance per test, so each test gets its own uniquely named tree.
    /// </summary>
    private readonly string m_Folder = Path.Combine(Path.GetTempPath(), "RSRepoXFerTests" + Guid.NewGuid().ToString("N"));
    private readonly List<string> m_Events = new List<string>();

    /// <summary>
    /// Each source file holds "new " plus its name, which CountAtDestination later matches.
    /// </summary>
    public RSRepoXFerTests()
    {
        foreach (string name in Names)
        {
            Write("src", name, "new " + name);
        }
        Directory.CreateDirectory(Path.Combine(m_Folder, "dst"));
    }

    public void Dispose()
    {
        Directory.Delete(m_Folder, true);
    }

    private string Local(string side, string name)
    {
        return Path.Combine(m_Folder, side, name.Replace('\\', Path.DirectorySeparatorChar));
    }

    private void Write(string side, string name, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Local(side, name)));
        File.WriteAllText(Local(side, name), text);
    }

    // Runs the copy with the form's thread pumping messages; answers[i] is the user's answer to the i-th prompt.
    private void Copy(params LXCopy.CopyOptions[] answers)
    {
        using (Form form = new Form())
        using (ManualResetEvent done = new ManualResetEvent(false))
        {
            // Reading Handle creates the window, so calls marshalled through the form can run on
            // this thread.
            IntPtr handle = form.Handle;
            LXCopy lxc = new LXCopy(@"\\?\" + Path.Combine(m_Folder, "src"), @"\\?\" + Path.Combine(m_Folder, "dst"));
            LongXCopy.LTreeXCopy lc = new LongXCopy.LTreeXCopy();
            lc.SynchronizationObject = form;
            int prompts = 0;
            lxc.EV_calcPrompt += close => m_Events.Add("calc " + close);
            lxc.EV_skipPrompt += (ref LXCopy.CopyOptions CO, string filename) =>
            {
                Assert.False(form.InvokeRequired);
                Assert.Contains(filename, Names);
                m_Events.Add("prompt");
                // prompts counts the callbacks. There must be at least as many answers as prompts
                // raised.
                CO = answers[prompts++];
            };
            lxc.EV_copyCanceled += files => m_Events.Add("canceled " + files.Count);
            lxc.EV_copyComplete += files => { m_Events.Add("complete " + files.Count); done.Set(); };
            lxc.CopyAsync(lc);
            DateTime until = DateTime.Now.AddSeconds(20);
            // Waits in 10 ms slices and pumps messages between them, so the marshalled handlers
            // run here.
            while (!done.WaitOne(10) && DateTime.Now < until)
            {
                Application.DoEvents();
            }
        }
    }

    private int CountAtDestination(string prefix)
    {
        int count = 0;
        foreach (string name in Names)
        {
            // Counts destination files whose text equals the prefix plus the name, for example
            // "old a.txt".
            if (File.ReadAllText(Local("dst", name)) == prefix + name)
                count++;
        }
        return count;
    }

    // MainForm's prompt on its own thread: the answer picked in its dialog reaches the copy
    [Fact]
    public void TheAnswerToThePromptOnTheFormsThreadReachesTheCopy()
    {
        using (RSRepoXFer.MainForm form = new RSRepoXFer.MainForm())
        using (System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 50 })
        {
            // The timer ticks on this thread while the prompt's dialog is open, clicking Overwrite
            // on each visible SkipOverwriteForm.
            timer.Tick += delegate
            {
                foreach (RSRepoXFer.SkipOverwriteForm prompt in Application.OpenForms.OfType<RSRepoXFer.SkipOverwriteForm>().Where(f => f.Visible).ToList())
                    ((Button)prompt.Controls.Find("radButtonOverwrite", true)[0]).PerformClick();
            };
            timer.Start();
            // The CopyOptions sits in args, so the answer written back by reference is read from
            // args[0] after Invoke.
            object[] args = { new LXCopy.CopyOptions(), "a.txt" };
            typeof(RSRepoXFer.MainForm).GetMethod("Temp_EV_skipPrompt", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, args);
            Assert.True(((LXCopy.CopyOptions)args[0]).Overwrite);
        }
    }

    [Fact]
    public void CopiesTheTreeWithItsSubfolders()
    {
        UInt64 totalBytes;
        new Win32FolderAndFiles().GetDirectories(@"\\?\" + Path.Combine(m_Folder, "src"), true, true, out totalBytes);
        // 9 + 13 + 20 bytes for "new a.txt", "new sub\b.txt" and "new sub\deeper\c.txt" give 42.
        Assert.Equal(42UL, totalBytes);  // "new " and the name, for each file

        Copy();

        // Two calc events, False then True, come before completion, and no prompt is raised
        // because dst is empty.
        Assert.Equal("calc False,calc True,complete 3", string.Join(",", m_Events));
        Assert.Equal(3, CountAtDestination("new "));
    }

    [Fact]
    public void ExistingFilesFollowTheAnswersUntilOneIsForAll()
    {
        foreach (string name in Names)
        {
            Write("dst", name, "old " + name);
        }
        Write("src", "d.txt", "new d.txt");

        // The first answer skips one file only, and the second overwrites for all, so the third
        // existing file gets no prompt. d.txt copies without a prompt. Four files minus the
        // skipped one gives "complete 3".
        Copy(new LXCopy.CopyOptions { Overwrite = false }, new LXCopy.CopyOptions { Overwrite = true, ApplyToAll = true });

        Assert.Equal("calc False,calc True,prompt,prompt,complete 3", string.Join(",", m_Events));
        Assert.Equal(1, CountAtDestination("old "));
        Assert.Equal(2, CountAtDestination("new "));
        Assert.Equal("new d.txt", File.ReadAllText(Local("dst", "d.txt")));
    }

    [Fact]
    public void CancelStopsTheCopyAndIsReportedBeforeCompletion()
    {
        foreach (string name in Names)
        {
            Write("dst", name, "old " + name);
        }

        Copy(new LXCopy.CopyOptions { Overwrite = true, Cancel = true });

        // Cancel at the first prompt reports zero files both canceled and completed, and every
        // destination keeps its old text.
        Assert.Equal("calc False,calc True,prompt,canceled 0,complete 0", string.Join(",", m_Events));
        Assert.Equal(3, CountAtDestination("old "));
    }
}
