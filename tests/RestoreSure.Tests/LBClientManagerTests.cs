using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using DDSErrorLib;
using DDSProfileManagement;
using LBClientManager;
using Microsoft.Win32;
using Telerik.WinControls.UI;
using Xunit;

// The Client Manager on a policy file and registry of its own; its prompts are answered from a timer on the form's thread.
public class LBClientManagerTests : IDisposable
{
    const string SchedulerKey = "Software\\TelroLin Software\\RestoreSure\\RestoreSure Scheduler";
    const string LoggingKey = "Software\\TelroLin Software\\RestoreSure\\Logging";
    const string SaveQuestion = "You you want to save this policy before exiting?";
    readonly string _oldPolicy = ClientPolicyManager.PolicyPathname;
    readonly string _folder = Path.Combine(Path.GetTempPath(), "lbcm-" + Path.GetRandomFileName());
    readonly List<string> _prompts = new List<string>();

    public LBClientManagerTests()
    {
        Directory.CreateDirectory(_folder);
        ClientPolicyManager.PolicyPathname = Path.Combine(_folder, "ClientPolicy.xml");
    }

    public void Dispose()
    {
        ClientPolicyManager.PolicyPathname = _oldPolicy;
        Registry.LocalMachine.DeleteSubKey(SchedulerKey, false);
        Registry.LocalMachine.DeleteSubKey(LoggingKey, false);
        Directory.Delete(_folder, true);
    }

    static T Find<T>(Form form, string name) where T : Control
    {
        return (T)form.Controls.Find(name, true)[0];
    }

    // Runs action; each message box it shows gets the next of answers.
    void Answer(Action action, params DialogResult[] answers)
    {
        HashSet<Form> asked = new HashSet<Form>();
        int answered = 0;
        using (Timer timer = new Timer { Interval = 50 })
        {
            timer.Tick += delegate
            {
                foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => f.Visible && f.GetType().Name == "MessageBoxForm" && asked.Add(f)).ToList())
                {
                    _prompts.Add((string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box));
                    box.DialogResult = answers[answered++];
                }
            };
            timer.Start();
            action();
        }
    }

    MainForm Open(params DialogResult[] answers)
    {
        MainForm form = new MainForm();
        Answer(form.Show, answers);
        return form;
    }

    // What a value typed into the grid does.
    static void Edit(MainForm form, string name, object value)
    {
        object bag = Find<PropertyGrid>(form, "propertyGridPolicy").SelectedObject;
        TypeDescriptor.GetProperties(bag)[name].SetValue(bag, value);
    }

    static object Saved(string name)
    {
        ClientPolicyManager cpm = new ClientPolicyManager(false, true);
        cpm.Load();
        PropertyBag bag = cpm.GetPropertyBag();
        return TypeDescriptor.GetProperties(bag)[name].GetValue(bag);
    }

    // No policy, then a damaged one: Yes saves the default policy, shown with its first item selected.
    [Fact]
    public void FirstStartCreatesTheDefaultPolicy()
    {
        foreach (string damaged in new[] { null, "<ClientPolicy" })
        {
            if (damaged != null)
                File.WriteAllText(ClientPolicyManager.PolicyPathname, damaged);
            using (MainForm form = Open(DialogResult.Yes))
            {
                PropertyGrid grid = Find<PropertyGrid>(form, "propertyGridPolicy");
                Assert.IsType<PropertyBag>(grid.SelectedObject);
                Assert.Equal("LBNetworkNameLAN", grid.SelectedGridItem.Label);
                // Mono has no ServiceController: the form's own "not installed" path.
                Assert.Equal("Error: Client Service Not Installed", Find<Label>(form, "m_ServerStatusLabel").Text);
                Assert.False(Find<RadButton>(form, "radButtonStart").Enabled || Find<RadButton>(form, "radButtonStop").Enabled || Find<RadButton>(form, "radButtonOK").Enabled);
                Assert.StartsWith("RestoreSure Client Manager.\r\n\r\nCopyright (C) 2002-2014", Find<Label>(form, "labelAbout1").Text);
            }
            Assert.Equal("BackupLAN", Saved("LBNetworkNameLAN"));
        }
        Assert.StartsWith("No existing policy has been found", _prompts[0]);
        Assert.StartsWith("There appears to be a problem with the local", _prompts[1]);
        Assert.Equal(2, _prompts.Count);
    }

    // An edited value: closing asks to save; Cancel keeps the window, as does Yes when the save fails (a path under a
    // file); Yes then saves it and touches the scheduler value.
    [Fact]
    public void EditedPolicyIsSavedWhenClosingSaysYes()
    {
        using (RegistryKey key = Registry.LocalMachine.CreateSubKey(SchedulerKey))
            key.SetValue("StartRandomizeMinutes", "0");
        using (MainForm form = Open(DialogResult.Yes))
        {
            object port = Saved("ServerPort");
            Edit(form, "ServerPort", 12001);
            Answer(form.Close, DialogResult.Cancel);
            Assert.True(form.Visible);
            Assert.Equal(port, Saved("ServerPort"));

            string policy = ClientPolicyManager.PolicyPathname;
            ClientPolicyManager.PolicyPathname = Path.Combine(policy, "ClientPolicy.xml");
            Answer(form.Close, DialogResult.Yes, DialogResult.OK);    // then the save's error is shown
            ClientPolicyManager.PolicyPathname = policy;
            Assert.True(form.Visible);

            Answer(form.Close, DialogResult.Yes, DialogResult.OK);    // then the services' error is shown
            Assert.False(form.Visible);
        }
        Assert.Equal(12001, Saved("ServerPort"));
        Assert.Equal("3", Registry.LocalMachine.OpenSubKey(SchedulerKey).GetValue("StartRandomizeMinutes"));
        Assert.Equal(new[] { SaveQuestion, SaveQuestion, SaveQuestion }, new[] { 1, 2, 4 }.Select(i => _prompts[i]));
    }

    // Cancel with an edited value, answered No: asked once, nothing saved.
    [Fact]
    public void CancelAnsweredNoAsksOnceAndSavesNothing()
    {
        object port;
        using (MainForm form = Open(DialogResult.Yes))
        {
            port = Saved("ServerPort");
            Edit(form, "ServerPort", 12002);
            Answer(Find<RadButton>(form, "radButtonCancel").PerformClick, DialogResult.No, DialogResult.No);
            Application.DoEvents();    // takes the quit that Application.Exit posts, so later message loops run
            Assert.False(form.Visible);
        }
        Assert.Equal(new[] { SaveQuestion }, _prompts.Skip(1));
        Assert.Equal(port, Saved("ServerPort"));
    }

    // The registry's mode is shown; a new one saved is what loggers made after it follow.
    [Fact]
    public void LoggingModeIsShownAndSaved()
    {
        using (RegistryKey key = Registry.LocalMachine.CreateSubKey(LoggingKey))
            key.SetValue("LoggingMode", "verbose");
        using (MainForm form = Open(DialogResult.Yes))
        {
            RadDropDownList modes = Find<RadDropDownList>(form, "radDropDownListLoggingMode");
            Assert.Equal("Verbose", modes.SelectedItem.Text);
            modes.SelectedItem = modes.Items.Cast<RadListDataItem>().Single(item => item.Text == "Full");
            typeof(MainForm).GetMethod("SavePolicy", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, null);    // OK's save
        }
        Assert.Equal("Full", Registry.LocalMachine.OpenSubKey(LoggingKey).GetValue("LoggingMode"));

        string category = "LBClientManagerTests" + Guid.NewGuid().ToString("N");
        LBLogger log = new LBLogger(category);
        log.Log(LBLogger.Level.Debug, "detail");
        string file = Path.Combine(log.OutputFolder, category + ".log");
        Assert.Contains("detail", File.ReadAllText(file));
        File.Delete(file);
    }
}
