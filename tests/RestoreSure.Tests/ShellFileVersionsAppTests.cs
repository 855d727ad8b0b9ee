using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using DDSClientServices;
using ShellFileVersionsApp;
using Xunit;

// The browser against the started, unlicensed server: it logs in, and every listing and restore is refused.
// Restores run on entries a test hands the form; the prompts are answered from a timer on the form's thread.
public class ShellFileVersionsAppTests : IDisposable
{
    const string Refusal = "The server is not licensed (-103)";
    readonly ServerFixture _server = new ServerFixture();
    readonly string _target = Path.Combine(Path.GetTempPath(), "sfva-" + Path.GetRandomFileName());
    readonly List<string> _prompts = new List<string>();
    Form1 _form;

    public ShellFileVersionsAppTests()
    {
        Directory.CreateDirectory(Path.Combine(_target, "Docs"));
    }

    public void Dispose()
    {
        _form?.Dispose();
        Directory.Delete(_target, true);
        _server.Dispose();
    }

    void Open(string productKey)
    {
        NameValueCollection settings = new NameValueCollection();
        settings["ServerAddress"] = "127.0.0.1";
        settings["ServerPort"] = _server.Port.ToString();
        settings["ProductKey"] = productKey;
        settings["ComputerName"] = "PC1";
        settings["BackupSetName"] = "Set1";
        _form = new Form1(settings);
        _form.Show();
    }

    T Find<T>(Form form, string name) where T : Control
    {
        return (T)form.Controls.Find(name, true)[0];
    }

    BaseTreeNode BackupSet
    {
        get { return (BaseTreeNode)Find<TreeView>(_form, "treeView").Nodes[0].Nodes[0]; }
    }

    static BaseTreeNode Folder(string name, bool populated, params string[] files)
    {
        BaseTreeNode node = new BaseTreeNode(name);
        foreach (string file in files)
            node.m_alFolderContents.Add(new BaseFileFolderEntry(file) { m_szBackupTime = "BT1", m_dtCreated = DateTime.Today, m_dtLastModified = DateTime.Today, m_lOriginalSize = 3 });
        node.m_tnStatus = populated ? BaseTreeNode.TreeNodeStatus.tnsPopulated : BaseTreeNode.TreeNodeStatus.tnsEmpty;
        return node;
    }

    string Error(int item, string path)
    {
        return item + "/3 An error occurred whilst restoring the file:\n\n" + _target + "\\" + path + "\n\n" + Refusal + "\n\nContinue restoring files?";
    }

    string Replace(int item, string name)
    {
        return item + "/3 The file " + name + " already exists:\n\n" + _target + "\\Docs\\" + name + "\n\nReplace it with the version backed up BT1 (3 bytes)?";
    }

    // Shows drive C: of the backup set, holding the folder Docs and the given drive entries, selects all its
    // entries and restores them with Form1's Restore command; each prompt is noted with the progress bar's
    // value/maximum and answered in turn ("Stop" presses the progress dialog's Cancel, then answers Yes; an
    // unexpected prompt gets Cancel).
    DialogResult Restore(BaseTreeNode docs, string[] files, params string[] answers)
    {
        Open(ServerFixture.ProductKey);
        BaseTreeNode drive = Folder("C:", true, files);
        drive.m_alFolderContents.Add(new BaseFolderEntry(BaseFolderEntry.enumEntryType.enFolder, "Docs"));
        drive.Nodes.Add(docs);
        BackupSet.Nodes.Add(drive);
        Find<TreeView>(_form, "treeView").SelectedNode = drive;
        foreach (ListViewItem item in Find<ListView>(_form, "radListView").Items)
            item.Selected = true;

        HashSet<Form> asked = new HashSet<Form>();
        using (Timer timer = new Timer { Interval = 50 })
        {
            timer.Tick += delegate
            {
                foreach (Form prompt in Application.OpenForms.Cast<Form>().Where(f => f.Visible && (f is SFVAFileOverwriteDlg || f.GetType().Name == "MessageBoxForm") && asked.Add(f)).ToList())
                {
                    SFVAFileOverwriteDlg replace = prompt as SFVAFileOverwriteDlg;
                    Form progress = Application.OpenForms.OfType<SFVARestoreProgressDlg>().Single();
                    ProgressBar bar = Find<ProgressBar>(progress, "radProgressBar");
                    string answer = _prompts.Count < answers.Length ? answers[_prompts.Count] : "Cancel";
                    _prompts.Add(bar.Value + "/" + bar.Maximum + " " + (replace != null ? Find<Label>(prompt, "MessageLabel").Text
                        : (string)prompt.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(prompt)));
                    if (replace != null)
                        Find<Button>(prompt, "radButton" + answer).PerformClick();
                    else if (answer == "Stop")
                    {
                        progress.Enabled = true;  // as between two prompts
                        Find<Button>(progress, "radButtonCancel").PerformClick();
                        prompt.DialogResult = DialogResult.Yes;
                    }
                    else
                        prompt.DialogResult = (DialogResult)Enum.Parse(typeof(DialogResult), answer);
                }
            };
            timer.Start();
            return _form.RestoreSelectedItems(_target);
        }
    }

    [Theory]
    [InlineData(ServerFixture.ProductKey, "Logged in to the backup server 127.0.0.1:{0}")]
    [InlineData("OTHER-KEY", "Unable to log in to the backup server 127.0.0.1:{0}: Invalid server product key (-114)")]
    public void TheWindowShowsTheComputerAndBackupSetAndLogsIn(string productKey, string status)
    {
        Open(productKey);

        Assert.Equal("PC1", BackupSet.Parent.Text);
        Assert.Equal("Set1", BackupSet.Text);
        Assert.Equal(string.Format(status, _server.Port), Find<Label>(_form, "StatusLabel").Text);
    }

    // Names without an extension share one icon entry and its type name
    [Fact]
    public void FilesWithoutAnExtensionAllGetTheShellsTypeName()
    {
        Open(ServerFixture.ProductKey);
        BaseTreeNode drive = Folder("C:", true, "Makefile", "README", "a.txt");
        BackupSet.Nodes.Add(drive);
        Find<TreeView>(_form, "treeView").SelectedNode = drive;
        Assert.Equal(new[] { "File", "File", "TXT File" }, Find<ListView>(_form, "radListView").Items.Cast<ListViewItem>().Select(i => i.SubItems[1].Text));
    }

    // A path the shell can't find has no icon
    [Fact]
    public void APathTheShellCannotFindGivesNoIcon()
    {
        Assert.Null(new ShellIconManager().GetFileIcon(Path.Combine(_target, "gone.txt"), true));
    }

    [Fact]
    public void BrowsingAFolderShowsTheServersRefusal()
    {
        Open(ServerFixture.ProductKey);
        Find<TreeView>(_form, "treeView").SelectedNode = BackupSet;

        Assert.Equal("Unable to list Set1: " + Refusal, Find<Label>(_form, "StatusLabel").Text);
        Assert.Equal(BaseTreeNode.TreeNodeStatus.tnsEmpty, BackupSet.m_tnStatus);
        Assert.Empty(Find<ListView>(_form, "radListView").Items);
    }

    // Every file is asked of the server in turn; a refusal asks whether to go on
    [Theory]
    [InlineData("Yes Yes Yes", DialogResult.OK)]
    [InlineData("No", DialogResult.OK)]
    [InlineData("Stop", DialogResult.Cancel)]
    public void EachFileIsRequestedAndARefusalAsksWhetherToGoOn(string answers, DialogResult result)
    {
        string[] names = { "a.txt", "b.txt", "c.txt" };

        Assert.Equal(result, Restore(Folder("Docs", true), names, answers.Split(' ')));

        Assert.Equal(names.Take(answers.Split(' ').Length).Select((name, i) => Error(i + 1, name)), _prompts);
    }

    // Files inside a selected folder that already exist in the target are only restored when the user agrees;
    // expected: R<file> = the replace prompt, E<file> = the refusal, for files a, b and c (the 1st to 3rd)
    [Theory]
    [InlineData("No YesToAll Yes Yes", "Ra Rb Eb Ec")]
    [InlineData("Cancel", "Ra")]
    public void AnExistingFileIsReplacedOnlyAsAnswered(string answers, string expected)
    {
        foreach (string name in new[] { "a.txt", "b.txt", "c.txt" })
            File.WriteAllText(Path.Combine(_target, "Docs", name), "old");

        Assert.Equal(DialogResult.OK, Restore(Folder("Docs", true, "a.txt", "b.txt", "c.txt"), new string[0], answers.Split(' ')));

        Assert.Equal(expected.Split(' ').Select(p => p[0] == 'R' ? Replace(p[1] - 'a' + 1, p[1] + ".txt") : Error(p[1] - 'a' + 1, "Docs\\" + p[1] + ".txt")), _prompts);
    }

    // A folder not yet browsed is loaded through the form from the dialog's worker; the refusal ends the restore
    [Fact]
    public void AFolderNotYetBrowsedIsAskedOfTheServer()
    {
        BaseTreeNode docs = Folder("Docs", false);

        Assert.Equal(DialogResult.OK, Restore(docs, new string[0]));

        Assert.Empty(_prompts);
        Assert.Equal(BaseTreeNode.TreeNodeStatus.tnsEmpty, docs.m_tnStatus);
        Assert.Equal("Unable to list Set1\\C:\\Docs: " + Refusal, Find<Label>(_form, "StatusLabel").Text);
    }
}
