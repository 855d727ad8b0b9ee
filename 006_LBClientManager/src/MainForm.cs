/*
 * Runs a Windows Forms manager window for a local client. It loads a client policy into a property
 * grid, lets the user pick a logging mode stored under HKLM, and starts, stops or restarts two
 * Windows services. On load, the logging mode is read from the registry and the policy is loaded;
 * if that fails and the user agrees, a default policy is created and saved, and if no policy can
 * be had the application exits. Saving writes the policy, sets a scheduler registry value, and
 * writes the logging mode only when it differs from _oldLoggingMode. OK, Cancel and closing the
 * window all lead to the same save-then-start-or-restart sequence, and Cancel and Closing share
 * DoCancel; service start and stop poll each service's CanStop once per second on the calling
 * thread.
 */
#region Using Directives

using System;
using System.Drawing;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.ServiceProcess;
using System.Xml.Serialization;

using Microsoft.Win32;

using DDSErrorLib;
using DDSProfileManagement;

using Telerik.WinControls;

#endregion

namespace LBClientManager
{
  /// <summary>
  /// Summary description for MainForm.
  /// </summary>
  public class MainForm : Telerik.WinControls.UI.RadForm
  {
    #region Designer Fields

    /// <summary>
    /// Designer-created controls; InitializeComponent builds them and wires the button, Load and
    /// Closing handlers, so renaming one here means changing it there too.
    /// </summary>
    private System.Windows.Forms.Panel panelTop;
    private System.Windows.Forms.Panel panelBottom;
    private System.Windows.Forms.Panel panelMiddle;
    private System.Windows.Forms.Label m_ServerStatusLabel;
    private System.Windows.Forms.PropertyGrid propertyGridPolicy;
    private System.ComponentModel.Container components;
    private System.Windows.Forms.Panel panel1;
    private System.Windows.Forms.Label labelAbout1;
    private System.Windows.Forms.Panel panelButtons;
    private F2FPanelFX.TabPanelFX tabPanelFXAbout;
    private System.Windows.Forms.PictureBox pictureBoxStatus;
    private Telerik.WinControls.UI.RadButton radButtonCancel;
    private Telerik.WinControls.UI.RadButton radButtonOK;
    private Telerik.WinControls.UI.RadButton radButtonStop;
    private Telerik.WinControls.UI.RadButton radButtonStart;
    private F2FPanelFX.TabPanelFX tabPanelFXLogging;
    private Telerik.WinControls.UI.RadGroupBox radGroupBoxLoggingOptions;
    private System.Windows.Forms.Label labelLoggingOff;
    private System.Windows.Forms.Label labelLoggingMode;
    private Telerik.WinControls.UI.RadDropDownList radDropDownListLoggingMode;
    private System.Windows.Forms.Label labelLoggingFull;
    private System.Windows.Forms.Label labelLoggingNormal;
    private System.Windows.Forms.Label labelLoggingVerbose;
    private System.Windows.Forms.Label labelLoggingPath;
    private System.Windows.Forms.Label labelLogging;
    private Telerik.WinControls.UI.RadPageView radPageView;
    private Telerik.WinControls.UI.RadPageViewPage radPageViewPageLocalPolicy;
    private Telerik.WinControls.UI.RadPageViewPage radPageViewPageLogging;
    private Telerik.WinControls.UI.RadPageViewPage radPageViewPageAbout;
    private Telerik.WinControls.Themes.TelerikMetroBlueTheme telerikMetroBlueTheme;
    private Telerik.WinControls.UI.RadButton radButtonOpenLoggingFolder;
    private Telerik.WinControls.Themes.VisualStudio2012LightTheme visualStudio2012LightTheme;

    #endregion

    #region Private Fields

    /// <summary>
    /// Text of the assembly's description attribute, set once in the static constructor and used
    /// for the window title, the About panel title and the About text.
    /// </summary>
    private static readonly string m_szDescription;

    /// <summary>
    /// Logger used for exceptions throughout; its OutputFolder is what the Open Logging Folder
    /// button opens.
    /// </summary>
    private LBLogger _log = new LBLogger("LBClientManager");
    /// <summary>
    /// Holds the client policy: loaded in MainForm_Load, shown in the property grid through a
    /// PropertyBag, and saved by SavePolicy when Modified is set.
    /// </summary>
    private ClientPolicyManager m_cpm = new ClientPolicyManager(false, true);
    /// <summary>
    /// Logging mode last read from or written to the registry; LoggingChanged compares the
    /// drop-down's text against it, so it must be updated after every successful write.
    /// </summary>
    private string _oldLoggingMode = "";
    /// <summary>
    /// Controller for the client service; its CanStop value decides running versus stopped, and
    /// StartServices starts it before the scheduler service.
    /// </summary>
    private ServiceController m_ServiceController = new ServiceController("RestoreSure Client Service");
    /// <summary>
    /// Controller for the scheduler service; StopServices stops it before the client service, the
    /// reverse of the start order.
    /// </summary>
    private ServiceController m_SchedulerServiceController = new ServiceController("RestoreSure Scheduler Service");

    #endregion

    /// <summary>
    /// Static constructor
    /// </summary>
    static MainForm()
    {
      // Takes the first AssemblyDescriptionAttribute, so the assembly must carry one: with none,
      // the [0] index throws and the type fails to initialize.
      m_szDescription = ((AssemblyDescriptionAttribute)Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyDescriptionAttribute), false)[0]).Description;

      // Force loading of all custom controls and components
      Telerik.WinControls.RadTypeResolver.Instance.ResolveTypesInCurrentAssembly = true;
    }

    /// <summary>
    /// Constructor
    /// </summary>
    public MainForm()
    {
      //
      // Required for Windows Form Designer support
      //
      this.InitializeComponent();

      // The theme is applied after InitializeComponent has created the themed controls.
      ThemeResolutionService.ApplicationThemeName = "VisualStudio2012Light";

      // The About text is built from the assembly description, then the build number from
      // Application.ProductVersion, then a warning paragraph, each separated by a blank line.
      this.labelAbout1.Text = m_szDescription + ".\r\n\r\nCopyright (C) 2002-2014 TelroLin Software Limited.\r\n\r\n" +
        "All rights reserved.";
      this.labelAbout1.Text += "\r\n\r\nBuild: " + Application.ProductVersion;

      this.labelAbout1.Text += "\r\n\r\nWarning: This software is protected by international copyright laws and treaties. Unauthorized " +
        "reproduction, distribution or reverse engineering of this product may result in civil or criminal penalties.";

      this.Text = MainForm.m_szDescription;
      this.tabPanelFXAbout.Title = MainForm.m_szDescription;

      try
      {
        // Replaces the designer's fixed folder text with the real CommonApplicationData path,
        // which varies by machine; if this fails, the error is only logged and the designer text
        // stays.
        string path = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        path = System.IO.Path.Combine(path, "TelroLin", "RestoreSure Logs");
        this.labelLoggingPath.Text = "Log path: " + path;
      }
      catch (Exception ex)
      {
        _log.LogException(ex);
      }
    }

    /// <summary>
    /// InitLoggingFromRegistry()
    /// </summary>
    private bool InitLoggingFromRegistry()
    {
      // Returns true only when the logging key opened and was read. If the key is absent,
      // OpenSubKey returns null, GetValue throws, the empty catch swallows it, and false comes
      // back with the drop-down left at its designer default of Normal.
      bool success = false;

      try
      {
        string szKey = "Software\\TelroLin Software\\RestoreSure\\Logging";
        object objectValue = "";

        RegistryKey registryKey = Registry.LocalMachine.OpenSubKey(szKey, false);

        // Read the LoggingMode
        objectValue = registryKey.GetValue("LoggingMode");
        // A missing LoggingMode value leaves _oldLoggingMode empty, so LoggingChanged reports true
        // and the next save writes the drop-down's current mode.
        if (objectValue != null)
        {
          this._oldLoggingMode = objectValue.ToString();
          foreach (Telerik.WinControls.UI.RadListDataItem item in this.radDropDownListLoggingMode.Items)
          {
            // Matching ignores case, so a stored "verbose" selects the Verbose item; a value that
            // matches no item leaves the selection unchanged while _oldLoggingMode still holds the
            // stored text.
            if (String.Compare(item.Text, this._oldLoggingMode, true) == 0)
            {
              item.Selected = true;
              this.radDropDownListLoggingMode.SelectedItem = item;
              break;
            }
          }
        }

        registryKey.Close();

        success = true;
      }
      catch
      {
      }

      return success;
    }

    /// <summary>
    /// True when the selected mode differs, ignoring case, from _oldLoggingMode. Any failure, such
    /// as there being no selected item, counts as changed, so a save is attempted rather than
    /// skipped. Example: stored "NORMAL" with Normal selected gives false.
    /// </summary>
    private bool LoggingChanged
    {
      get
      {
        bool changed = true;

        try
        {
          changed = (String.Compare(this.radDropDownListLoggingMode.SelectedItem.Text, this._oldLoggingMode, true) != 0);
        }
        catch (Exception)
        {
          changed = true;
        }

        return changed;
      }
    }

    /// <summary>
    /// Writes the selected mode's text to LoggingMode under HKLM, creating the key if it does not
    /// exist. Only after the write succeeds is the text recorded in _oldLoggingMode, which makes
    /// LoggingChanged false; errors go back to the caller and the key is closed in every case.
    /// </summary>
    private void UpdateLoggingSettings()
    {
      RegistryKey registryKey = null;
      try
      {
        string szKey = "Software\\TelroLin Software\\RestoreSure\\Logging";

        registryKey = Registry.LocalMachine.OpenSubKey(szKey, true);
        if (registryKey == null)
        {
          registryKey = Registry.LocalMachine.CreateSubKey(szKey);
        }

        registryKey.SetValue("LoggingMode", this.radDropDownListLoggingMode.SelectedItem.Text);

        this._oldLoggingMode = this.radDropDownListLoggingMode.SelectedItem.Text;
      }
      catch (Exception ex)
      {
        throw ex;
      }
      finally
      {
        if (registryKey != null)
        {
          registryKey.Close();
        }
      }
    }

    /// <summary>
    /// Clean up any resources being used.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
      // Designer components are released only on an explicit dispose, not from a finalizer.
      if (disposing)
      {
        if (components != null)
        {
          components.Dispose();
        }
      }
      base.Dispose(disposing);
    }

    #region Windows Form Designer generated code

    /// <summary>
    /// Designer-generated layout: a top status strip, a three-page view (policy grid, logging
    /// options, About) and the button row. The logging drop-down holds Off, Normal, Verbose and
    /// Full with Normal preselected; these item texts are exactly what is written to and matched
    /// against the registry.
    /// </summary>
    private void InitializeComponent()
    {
      System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainForm));
      Telerik.WinControls.UI.RadListDataItem listDataItem1 = new Telerik.WinControls.UI.RadListDataItem();
      Telerik.WinControls.UI.RadListDataItem listDataItem2 = new Telerik.WinControls.UI.RadListDataItem();
      Telerik.WinControls.UI.RadListDataItem listDataItem3 = new Telerik.WinControls.UI.RadListDataItem();
      Telerik.WinControls.UI.RadListDataItem listDataItem4 = new Telerik.WinControls.UI.RadListDataItem();
      this.panelTop = new System.Windows.Forms.Panel();
      this.pictureBoxStatus = new System.Windows.Forms.PictureBox();
      this.m_ServerStatusLabel = new System.Windows.Forms.Label();
      this.panelBottom = new System.Windows.Forms.Panel();
      this.panelButtons = new System.Windows.Forms.Panel();
      this.radButtonCancel = new Telerik.WinControls.UI.RadButton();
      this.radButtonOK = new Telerik.WinControls.UI.RadButton();
      this.radButtonStop = new Telerik.WinControls.UI.RadButton();
      this.radButtonStart = new Telerik.WinControls.UI.RadButton();
      this.panelMiddle = new System.Windows.Forms.Panel();
      this.radPageView = new Telerik.WinControls.UI.RadPageView();
      this.radPageViewPageLocalPolicy = new Telerik.WinControls.UI.RadPageViewPage();
      this.propertyGridPolicy = new System.Windows.Forms.PropertyGrid();
      this.radPageViewPageLogging = new Telerik.WinControls.UI.RadPageViewPage();
      this.tabPanelFXLogging = new F2FPanelFX.TabPanelFX();
      this.radGroupBoxLoggingOptions = new Telerik.WinControls.UI.RadGroupBox();
      this.radButtonOpenLoggingFolder = new Telerik.WinControls.UI.RadButton();
      this.labelLoggingOff = new System.Windows.Forms.Label();
      this.labelLoggingMode = new System.Windows.Forms.Label();
      this.radDropDownListLoggingMode = new Telerik.WinControls.UI.RadDropDownList();
      this.labelLoggingFull = new System.Windows.Forms.Label();
      this.labelLoggingNormal = new System.Windows.Forms.Label();
      this.labelLoggingVerbose = new System.Windows.Forms.Label();
      this.labelLoggingPath = new System.Windows.Forms.Label();
      this.labelLogging = new System.Windows.Forms.Label();
      this.radPageViewPageAbout = new Telerik.WinControls.UI.RadPageViewPage();
      this.panel1 = new System.Windows.Forms.Panel();
      this.tabPanelFXAbout = new F2FPanelFX.TabPanelFX();
      this.labelAbout1 = new System.Windows.Forms.Label();
      this.telerikMetroBlueTheme = new Telerik.WinControls.Themes.TelerikMetroBlueTheme();
      this.visualStudio2012LightTheme = new Telerik.WinControls.Themes.VisualStudio2012LightTheme();
      this.panelTop.SuspendLayout();
      ((System.ComponentModel.ISupportInitialize)(this.pictureBoxStatus)).BeginInit();
      this.panelBottom.SuspendLayout();
      this.panelButtons.SuspendLayout();
      ((System.ComponentModel.ISupportInitialize)(this.radButtonCancel)).BeginInit();
      ((System.ComponentModel.ISupportInitialize)(this.radButtonOK)).BeginInit();
      ((System.ComponentModel.ISupportInitialize)(this.radButtonStop)).BeginInit();
      ((System.ComponentModel.ISupportInitialize)(this.radButtonStart)).BeginInit();
      this.panelMiddle.SuspendLayout();
      ((System.ComponentModel.ISupportInitialize)(this.radPageView)).BeginInit();
      this.radPageView.SuspendLayout();
      this.radPageViewPageLocalPolicy.SuspendLayout();
      this.radPageViewPageLogging.SuspendLayout();
      this.tabPanelFXLogging.SuspendLayout();
      ((System.ComponentModel.ISupportInitialize)(this.radGroupBoxLoggingOptions)).BeginInit();
      this.radGroupBoxLoggingOptions.SuspendLayout();
      ((System.ComponentModel.ISupportInitialize)(this.radButtonOpenLoggingFolder)).BeginInit();
      ((System.ComponentModel.ISupportInitialize)(this.radDropDownListLoggingMode)).BeginInit();
      this.radPageViewPageAbout.SuspendLayout();
      this.panel1.SuspendLayout();
      this.tabPanelFXAbout.SuspendLayout();
      ((System.ComponentModel.ISupportInitialize)(this)).BeginInit();
      this.SuspendLayout();
      // 
      // panelTop
      // 
      this.panelTop.Controls.Add(this.pictureBoxStatus);
      this.panelTop.Controls.Add(this.m_ServerStatusLabel);
      this.panelTop.Dock = System.Windows.Forms.DockStyle.Top;
      this.panelTop.Location = new System.Drawing.Point(0, 0);
      this.panelTop.Name = "panelTop";
      this.panelTop.Size = new System.Drawing.Size(645, 37);
      this.panelTop.TabIndex = 1;
      // 
      // pictureBoxStatus
      // 
      this.pictureBoxStatus.Location = new System.Drawing.Point(10, 6);
      this.pictureBoxStatus.Name = "pictureBoxStatus";
      this.pictureBoxStatus.Size = new System.Drawing.Size(24, 27);
      this.pictureBoxStatus.TabIndex = 1;
      this.pictureBoxStatus.TabStop = false;
      // 
      // m_ServerStatusLabel
      // 
      this.m_ServerStatusLabel.Location = new System.Drawing.Point(34, 4);
      this.m_ServerStatusLabel.Name = "m_ServerStatusLabel";
      this.m_ServerStatusLabel.Size = new System.Drawing.Size(139, 27);
      this.m_ServerStatusLabel.TabIndex = 0;
      this.m_ServerStatusLabel.Text = "Status";
      this.m_ServerStatusLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
      // 
      // panelBottom
      // 
      this.panelBottom.Controls.Add(this.panelButtons);
      this.panelBottom.Dock = System.Windows.Forms.DockStyle.Bottom;
      this.panelBottom.Location = new System.Drawing.Point(0, 396);
      this.panelBottom.Name = "panelBottom";
      this.panelBottom.Size = new System.Drawing.Size(645, 47);
      this.panelBottom.TabIndex = 2;
      // 
      // panelButtons
      // 
      this.panelButtons.Controls.Add(this.radButtonCancel);
      this.panelButtons.Controls.Add(this.radButtonOK);
      this.panelButtons.Controls.Add(this.radButtonStop);
      this.panelButtons.Controls.Add(this.radButtonStart);
      this.panelButtons.Dock = System.Windows.Forms.DockStyle.Right;
      this.panelButtons.Location = new System.Drawing.Point(301, 0);
      this.panelButtons.Name = "panelButtons";
      this.panelButtons.Size = new System.Drawing.Size(344, 47);
      this.panelButtons.TabIndex = 9;
      // 
      // radButtonCancel
      // 
      this.radButtonCancel.Location = new System.Drawing.Point(251, 9);
      this.radButtonCancel.Name = "radButtonCancel";
      this.radButtonCancel.Size = new System.Drawing.Size(75, 27);
      this.radButtonCancel.TabIndex = 12;
      this.radButtonCancel.Text = "Cancel";
      this.radButtonCancel.Click += new System.EventHandler(this.radButtonCancel_Click);
      // 
      // radButtonOK
      // 
      this.radButtonOK.Location = new System.Drawing.Point(170, 9);
      this.radButtonOK.Name = "radButtonOK";
      this.radButtonOK.Size = new System.Drawing.Size(75, 27);
      this.radButtonOK.TabIndex = 11;
      this.radButtonOK.Text = "OK";
      this.radButtonOK.Click += new System.EventHandler(this.radButtonOK_Click);
      // 
      // radButtonStop
      // 
      this.radButtonStop.Location = new System.Drawing.Point(89, 9);
      this.radButtonStop.Name = "radButtonStop";
      this.radButtonStop.Size = new System.Drawing.Size(75, 27);
      this.radButtonStop.TabIndex = 10;
      this.radButtonStop.Text = "Stop";
      this.radButtonStop.Click += new System.EventHandler(this.radButtonStop_Click);
      // 
      // radButtonStart
      // 
      this.radButtonStart.Location = new System.Drawing.Point(8, 9);
      this.radButtonStart.Name = "radButtonStart";
      this.radButtonStart.Size = new System.Drawing.Size(75, 27);
      this.radButtonStart.TabIndex = 9;
      this.radButtonStart.Text = "Start";
      this.radButtonStart.Click += new System.EventHandler(this.radButtonStart_Click);
      // 
      // panelMiddle
      // 
      this.panelMiddle.Controls.Add(this.radPageView);
      this.panelMiddle.Dock = System.Windows.Forms.DockStyle.Fill;
      this.panelMiddle.Location = new System.Drawing.Point(0, 37);
      this.panelMiddle.Margin = new System.Windows.Forms.Padding(0);
      this.panelMiddle.Name = "panelMiddle";
      this.panelMiddle.Padding = new System.Windows.Forms.Padding(10, 0, 10, 0);
      this.panelMiddle.Size = new System.Drawing.Size(645, 359);
      this.panelMiddle.TabIndex = 3;
      // 
      // radPageView
      // 
      this.radPageView.Controls.Add(this.radPageViewPageLocalPolicy);
      this.radPageView.Controls.Add(this.radPageViewPageLogging);
      this.radPageView.Controls.Add(this.radPageViewPageAbout);
      this.radPageView.Dock = System.Windows.Forms.DockStyle.Fill;
      this.radPageView.Location = new System.Drawing.Point(10, 0);
      this.radPageView.Name = "radPageView";
      this.radPageView.SelectedPage = this.radPageViewPageLocalPolicy;
      this.radPageView.Size = new System.Drawing.Size(625, 359);
      this.radPageView.TabIndex = 1;
      this.radPageView.Text = "radPageView1";
      ((Telerik.WinControls.UI.RadPageViewStripElement)(this.radPageView.GetChildAt(0))).StripButtons = Telerik.WinControls.UI.StripViewButtons.None;
      // 
      // radPageViewPageLocalPolicy
      // 
      this.radPageViewPageLocalPolicy.Controls.Add(this.propertyGridPolicy);
      this.radPageViewPageLocalPolicy.Location = new System.Drawing.Point(10, 37);
      this.radPageViewPageLocalPolicy.Name = "radPageViewPageLocalPolicy";
      this.radPageViewPageLocalPolicy.Size = new System.Drawing.Size(604, 311);
      this.radPageViewPageLocalPolicy.Text = "Local Policy";
      // 
      // propertyGridPolicy
      // 
      this.propertyGridPolicy.CommandsBackColor = System.Drawing.SystemColors.Control;
      this.propertyGridPolicy.Dock = System.Windows.Forms.DockStyle.Fill;
      this.propertyGridPolicy.HelpBackColor = System.Drawing.Color.White;
      this.propertyGridPolicy.LineColor = System.Drawing.SystemColors.ScrollBar;
      this.propertyGridPolicy.Location = new System.Drawing.Point(0, 0);
      this.propertyGridPolicy.Name = "propertyGridPolicy";
      this.propertyGridPolicy.Size = new System.Drawing.Size(604, 311);
      this.propertyGridPolicy.TabIndex = 0;
      this.propertyGridPolicy.ToolbarVisible = false;
      // 
      // radPageViewPageLogging
      // 
      this.radPageViewPageLogging.Controls.Add(this.tabPanelFXLogging);
      this.radPageViewPageLogging.Location = new System.Drawing.Point(10, 37);
      this.radPageViewPageLogging.Name = "radPageViewPageLogging";
      this.radPageViewPageLogging.Size = new System.Drawing.Size(604, 311);
      this.radPageViewPageLogging.Text = "Logging";
      // 
      // tabPanelFXLogging
      // 
      this.tabPanelFXLogging.Body = "";
      this.tabPanelFXLogging.BodyBorderWidth = 16;
      this.tabPanelFXLogging.BorderAlpha = 255;
      this.tabPanelFXLogging.BorderColor = System.Drawing.Color.FromArgb(((int)(((byte)(0)))), ((int)(((byte)(122)))), ((int)(((byte)(204)))));
      this.tabPanelFXLogging.BorderWidth = 1;
      this.tabPanelFXLogging.Controls.Add(this.radGroupBoxLoggingOptions);
      this.tabPanelFXLogging.Controls.Add(this.labelLoggingPath);
      this.tabPanelFXLogging.Controls.Add(this.labelLogging);
      this.tabPanelFXLogging.Dock = System.Windows.Forms.DockStyle.Fill;
      this.tabPanelFXLogging.FillAlpha = 255;
      this.tabPanelFXLogging.FillColor = System.Drawing.Color.Transparent;
      this.tabPanelFXLogging.Icon = ((global::System.Drawing.Bitmap)(resources.GetObject("tabPanelFXLogging.Icon")));
      this.tabPanelFXLogging.Location = new System.Drawing.Point(0, 0);
      this.tabPanelFXLogging.Name = "tabPanelFXLogging";
      this.tabPanelFXLogging.Padding = new System.Windows.Forms.Padding(10, 30, 10, 3);
      this.tabPanelFXLogging.ShowBottomBorder = true;
      this.tabPanelFXLogging.Size = new System.Drawing.Size(604, 311);
      this.tabPanelFXLogging.TabIndex = 4;
      this.tabPanelFXLogging.Title = "Logging";
      this.tabPanelFXLogging.TitleBarHeight = 20;
      // 
      // radGroupBoxLoggingOptions
      // 
      this.radGroupBoxLoggingOptions.AccessibleRole = System.Windows.Forms.AccessibleRole.Grouping;
      this.radGroupBoxLoggingOptions.BackColor = System.Drawing.Color.Transparent;
      this.radGroupBoxLoggingOptions.Controls.Add(this.radButtonOpenLoggingFolder);
      this.radGroupBoxLoggingOptions.Controls.Add(this.labelLoggingOff);
      this.radGroupBoxLoggingOptions.Controls.Add(this.labelLoggingMode);
      this.radGroupBoxLoggingOptions.Controls.Add(this.radDropDownListLoggingMode);
      this.radGroupBoxLoggingOptions.Controls.Add(this.labelLoggingFull);
      this.radGroupBoxLoggingOptions.Controls.Add(this.labelLoggingNormal);
      this.radGroupBoxLoggingOptions.Controls.Add(this.labelLoggingVerbose);
      this.radGroupBoxLoggingOptions.GroupBoxStyle = Telerik.WinControls.UI.RadGroupBoxStyle.Office;
      this.radGroupBoxLoggingOptions.HeaderText = "Logging Options";
      this.radGroupBoxLoggingOptions.Location = new System.Drawing.Point(13, 96);
      this.radGroupBoxLoggingOptions.Name = "radGroupBoxLoggingOptions";
      // 
      // 
      // 
      this.radGroupBoxLoggingOptions.RootElement.Padding = new System.Windows.Forms.Padding(2, 18, 2, 2);
      this.radGroupBoxLoggingOptions.Size = new System.Drawing.Size(578, 169);
      this.radGroupBoxLoggingOptions.TabIndex = 6;
      this.radGroupBoxLoggingOptions.Text = "Logging Options";
      // 
      // radButtonOpenLoggingFolder
      // 
      this.radButtonOpenLoggingFolder.Location = new System.Drawing.Point(402, 126);
      this.radButtonOpenLoggingFolder.Name = "radButtonOpenLoggingFolder";
      this.radButtonOpenLoggingFolder.Size = new System.Drawing.Size(156, 24);
      this.radButtonOpenLoggingFolder.TabIndex = 7;
      this.radButtonOpenLoggingFolder.Text = "Open Logging Folder";
      this.radButtonOpenLoggingFolder.Click += new System.EventHandler(this.radButtonOpenLoggingFolder_Click);
      // 
      // labelLoggingOff
      // 
      this.labelLoggingOff.BackColor = System.Drawing.Color.Transparent;
      this.labelLoggingOff.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
      this.labelLoggingOff.ForeColor = System.Drawing.SystemColors.ControlText;
      this.labelLoggingOff.Location = new System.Drawing.Point(18, 40);
      this.labelLoggingOff.Name = "labelLoggingOff";
      this.labelLoggingOff.Size = new System.Drawing.Size(485, 19);
      this.labelLoggingOff.TabIndex = 5;
      this.labelLoggingOff.Text = "Off - No logging.";
      // 
      // labelLoggingMode
      // 
      this.labelLoggingMode.BackColor = System.Drawing.Color.Transparent;
      this.labelLoggingMode.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
      this.labelLoggingMode.ForeColor = System.Drawing.SystemColors.ControlText;
      this.labelLoggingMode.Location = new System.Drawing.Point(18, 130);
      this.labelLoggingMode.Name = "labelLoggingMode";
      this.labelLoggingMode.Size = new System.Drawing.Size(95, 19);
      this.labelLoggingMode.TabIndex = 4;
      this.labelLoggingMode.Text = "Logging Mode: ";
      // 
      // radDropDownListLoggingMode
      // 
      this.radDropDownListLoggingMode.DropDownStyle = Telerik.WinControls.RadDropDownStyle.DropDownList;
      listDataItem1.Text = "Off";
      listDataItem1.TextWrap = true;
      listDataItem2.Selected = true;
      listDataItem2.Text = "Normal";
      listDataItem2.TextWrap = true;
      listDataItem3.Text = "Verbose";
      listDataItem3.TextWrap = true;
      listDataItem4.Text = "Full";
      listDataItem4.TextWrap = true;
      this.radDropDownListLoggingMode.Items.Add(listDataItem1);
      this.radDropDownListLoggingMode.Items.Add(listDataItem2);
      this.radDropDownListLoggingMode.Items.Add(listDataItem3);
      this.radDropDownListLoggingMode.Items.Add(listDataItem4);
      this.radDropDownListLoggingMode.Location = new System.Drawing.Point(119, 129);
      this.radDropDownListLoggingMode.Name = "radDropDownListLoggingMode";
      this.radDropDownListLoggingMode.Size = new System.Drawing.Size(266, 20);
      this.radDropDownListLoggingMode.TabIndex = 3;
      this.radDropDownListLoggingMode.Text = "Normal";
      // 
      // labelLoggingFull
      // 
      this.labelLoggingFull.BackColor = System.Drawing.Color.Transparent;
      this.labelLoggingFull.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
      this.labelLoggingFull.ForeColor = System.Drawing.SystemColors.ControlText;
      this.labelLoggingFull.Location = new System.Drawing.Point(18, 97);
      this.labelLoggingFull.Name = "labelLoggingFull";
      this.labelLoggingFull.Size = new System.Drawing.Size(485, 19);
      this.labelLoggingFull.TabIndex = 5;
      this.labelLoggingFull.Text = "Full - Full engineering trace.";
      // 
      // labelLoggingNormal
      // 
      this.labelLoggingNormal.BackColor = System.Drawing.Color.Transparent;
      this.labelLoggingNormal.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
      this.labelLoggingNormal.ForeColor = System.Drawing.SystemColors.ControlText;
      this.labelLoggingNormal.Location = new System.Drawing.Point(18, 59);
      this.labelLoggingNormal.Name = "labelLoggingNormal";
      this.labelLoggingNormal.Size = new System.Drawing.Size(485, 19);
      this.labelLoggingNormal.TabIndex = 5;
      this.labelLoggingNormal.Text = "Normal - Exception tracing only.";
      // 
      // labelLoggingVerbose
      // 
      this.labelLoggingVerbose.BackColor = System.Drawing.Color.Transparent;
      this.labelLoggingVerbose.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
      this.labelLoggingVerbose.ForeColor = System.Drawing.SystemColors.ControlText;
      this.labelLoggingVerbose.Location = new System.Drawing.Point(18, 78);
      this.labelLoggingVerbose.Name = "labelLoggingVerbose";
      this.labelLoggingVerbose.Size = new System.Drawing.Size(485, 19);
      this.labelLoggingVerbose.TabIndex = 5;
      this.labelLoggingVerbose.Text = "Verbose - Exception and operations logging.";
      // 
      // labelLoggingPath
      // 
      this.labelLoggingPath.BackColor = System.Drawing.Color.Transparent;
      this.labelLoggingPath.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
      this.labelLoggingPath.ForeColor = System.Drawing.SystemColors.ControlText;
      this.labelLoggingPath.Location = new System.Drawing.Point(10, 58);
      this.labelLoggingPath.Name = "labelLoggingPath";
      this.labelLoggingPath.Size = new System.Drawing.Size(581, 19);
      this.labelLoggingPath.TabIndex = 2;
      this.labelLoggingPath.Text = "RestoreSure log files can be found in the \'ProgramData\\TelroLin\\RestoreSure Lo" +
    "gs\' folder.";
      // 
      // labelLogging
      // 
      this.labelLogging.BackColor = System.Drawing.Color.Transparent;
      this.labelLogging.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
      this.labelLogging.ForeColor = System.Drawing.SystemColors.ControlText;
      this.labelLogging.Location = new System.Drawing.Point(10, 30);
      this.labelLogging.Name = "labelLogging";
      this.labelLogging.Size = new System.Drawing.Size(485, 19);
      this.labelLogging.TabIndex = 2;
      this.labelLogging.Text = "Select a logging mode from the dropdown below.";
      // 
      // radPageViewPageAbout
      // 
      this.radPageViewPageAbout.Controls.Add(this.panel1);
      this.radPageViewPageAbout.Location = new System.Drawing.Point(10, 37);
      this.radPageViewPageAbout.Name = "radPageViewPageAbout";
      this.radPageViewPageAbout.Size = new System.Drawing.Size(604, 311);
      this.radPageViewPageAbout.Text = "About";
      // 
      // panel1
      // 
      this.panel1.Controls.Add(this.tabPanelFXAbout);
      this.panel1.Dock = System.Windows.Forms.DockStyle.Fill;
      this.panel1.Location = new System.Drawing.Point(0, 0);
      this.panel1.Name = "panel1";
      this.panel1.Size = new System.Drawing.Size(604, 311);
      this.panel1.TabIndex = 1;
      // 
      // tabPanelFXAbout
      // 
      this.tabPanelFXAbout.BackColor = System.Drawing.Color.White;
      this.tabPanelFXAbout.Body = "";
      this.tabPanelFXAbout.BodyBorderWidth = 16;
      this.tabPanelFXAbout.BorderAlpha = 255;
      this.tabPanelFXAbout.BorderColor = System.Drawing.Color.FromArgb(((int)(((byte)(0)))), ((int)(((byte)(122)))), ((int)(((byte)(204)))));
      this.tabPanelFXAbout.BorderWidth = 1;
      this.tabPanelFXAbout.Controls.Add(this.labelAbout1);
      this.tabPanelFXAbout.Dock = System.Windows.Forms.DockStyle.Fill;
      this.tabPanelFXAbout.FillAlpha = 255;
      this.tabPanelFXAbout.FillColor = System.Drawing.Color.Transparent;
      this.tabPanelFXAbout.Icon = ((global::System.Drawing.Bitmap)(resources.GetObject("tabPanelFXAbout.Icon")));
      this.tabPanelFXAbout.Location = new System.Drawing.Point(0, 0);
      this.tabPanelFXAbout.Name = "tabPanelFXAbout";
      this.tabPanelFXAbout.Padding = new System.Windows.Forms.Padding(10, 30, 10, 0);
      this.tabPanelFXAbout.ShowBottomBorder = true;
      this.tabPanelFXAbout.Size = new System.Drawing.Size(604, 311);
      this.tabPanelFXAbout.TabIndex = 2;
      this.tabPanelFXAbout.Title = "About";
      this.tabPanelFXAbout.TitleBarHeight = 20;
      // 
      // labelAbout1
      // 
      this.labelAbout1.BackColor = System.Drawing.Color.Transparent;
      this.labelAbout1.Dock = System.Windows.Forms.DockStyle.Fill;
      this.labelAbout1.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
      this.labelAbout1.ForeColor = System.Drawing.SystemColors.ControlText;
      this.labelAbout1.Location = new System.Drawing.Point(10, 30);
      this.labelAbout1.Name = "labelAbout1";
      this.labelAbout1.Size = new System.Drawing.Size(584, 281);
      this.labelAbout1.TabIndex = 1;
      this.labelAbout1.Text = "RestoreSure Client Manager";
      // 
      // MainForm
      // 
      this.AutoScaleBaseSize = new System.Drawing.Size(5, 15);
      this.ClientSize = new System.Drawing.Size(645, 443);
      this.Controls.Add(this.panelMiddle);
      this.Controls.Add(this.panelBottom);
      this.Controls.Add(this.panelTop);
      this.Icon = ((global::System.Drawing.Icon)(resources.GetObject("$this.Icon")));
      this.MaximizeBox = false;
      this.MinimumSize = new System.Drawing.Size(653, 473);
      this.Name = "MainForm";
      this.RootElement.ApplyShapeToControl = true;
      this.ShowItemToolTips = false;
      this.Text = "TelroLin RestoreSure Client Manager";
      this.Closing += new System.ComponentModel.CancelEventHandler(this.MainForm_Closing);
      this.Load += new System.EventHandler(this.MainForm_Load);
      this.panelTop.ResumeLayout(false);
      ((System.ComponentModel.ISupportInitialize)(this.pictureBoxStatus)).EndInit();
      this.panelBottom.ResumeLayout(false);
      this.panelButtons.ResumeLayout(false);
      ((System.ComponentModel.ISupportInitialize)(this.radButtonCancel)).EndInit();
      ((System.ComponentModel.ISupportInitialize)(this.radButtonOK)).EndInit();
      ((System.ComponentModel.ISupportInitialize)(this.radButtonStop)).EndInit();
      ((System.ComponentModel.ISupportInitialize)(this.radButtonStart)).EndInit();
      this.panelMiddle.ResumeLayout(false);
      ((System.ComponentModel.ISupportInitialize)(this.radPageView)).EndInit();
      this.radPageView.ResumeLayout(false);
      this.radPageViewPageLocalPolicy.ResumeLayout(false);
      this.radPageViewPageLogging.ResumeLayout(false);
      this.tabPanelFXLogging.ResumeLayout(false);
      ((System.ComponentModel.ISupportInitialize)(this.radGroupBoxLoggingOptions)).EndInit();
      this.radGroupBoxLoggingOptions.ResumeLayout(false);
      this.radGroupBoxLoggingOptions.PerformLayout();
      ((System.ComponentModel.ISupportInitialize)(this.radButtonOpenLoggingFolder)).EndInit();
      ((System.ComponentModel.ISupportInitialize)(this.radDropDownListLoggingMode)).EndInit();
      this.radPageViewPageAbout.ResumeLayout(false);
      this.panel1.ResumeLayout(false);
      this.tabPanelFXAbout.ResumeLayout(false);
      ((System.ComponentModel.ISupportInitialize)(this)).EndInit();
      this.ResumeLayout(false);

    }
    #endregion

    /// <summary>
    /// The main entry point for the application.
    /// </summary>
    [STAThread]
    static void Main() 
    {
      // Runs the message loop until Application.Exit, which OK, Cancel and a failed policy load
      // call.
      Application.Run(new MainForm());
    }

    /// <summary>
    /// Ensures that the dialog contents reflect the sessions current settings
    /// </summary>
    private void MainForm_Load(object sender, EventArgs e)
    {
      // Becomes true only once a policy is in m_cpm, either loaded or freshly created and saved.
      bool initialized = false;

      // Logging is read first and on its own; its result does not affect whether the form
      // continues.
      this.InitLoggingFromRegistry();

      try
      {
        // Load the Client policy from the local machine
        m_cpm.Load();
        initialized = true;
      }
      catch (Exception ex)
      {
        _log.LogException(ex);
      }

      if (!initialized)
      {
        string szMessage;
        // The prompt differs only by whether the policy file exists: present means it failed to
        // load, absent means there never was one.
        if (File.Exists(ClientPolicyManager.PolicyPathname))
        {
          szMessage = "There appears to be a problem with the local " + Application.ProductName + " client policy on this computer.\r\n\r\n" +
            "Do you wish to create a new default policy?";
        }
        else
        {
          szMessage = "No existing policy has been found on this " + Application.ProductName + " client.\r\n\r\n" +
            "Do you wish to create a new default policy?";
        }

        DialogResult dialogResult = RadMessageBox.Show(this, szMessage, "Client Policy", MessageBoxButtons.YesNo);
        if (dialogResult == DialogResult.Yes)
        {
          try
          {
            // Creating the policy is not enough: Save must also succeed, otherwise initialized
            // stays false and the application exits.
            m_cpm.CreateDefaultPolicy();
            m_cpm.Save();
            initialized = true;
          }
          catch (Exception ex)
          {
            _log.LogException(ex);
          }
        }
      }

      // If we didn't load the
      // Client Policy,
      // terminate the Client
      if (!initialized)
      {
        RadMessageBox.Show(this, "Unable to load the local Client policy for this computer.", "Invalid Client Policy", MessageBoxButtons.OK);

        // Application.Exit returns to this method, so the service status update at the end still
        // runs.
        Application.Exit();
      }
      else
      {
        // Get the policy as a PropertyBag
        PropertyBag pb = m_cpm.GetPropertyBag();
        ArrayList attributes = new ArrayList();
        attributes.Add(pb);
        pb.OwnerWindow = this.propertyGridPolicy;
        this.propertyGridPolicy.SelectedObject = pb;

        // Ensure that the first item in the
        // property view is selected.
        this.SelectTopGridItem(this.propertyGridPolicy);
      }

      // Runs on every load path, so the status icon and the Start and Stop buttons are set even
      // when the policy failed.
      this.UpdateServiceStatus();
    }

    /// <summary>
    /// Selects the first property by walking up from the current selection to the root. In
    /// alphabetical view the root is the selection's parent and its first child is a property; in
    /// categorized view the root is two levels up and the first property is the first child of the
    /// first category.
    /// </summary>
    private void SelectTopGridItem(PropertyGrid propertyGrid)
    {
      // Get the currently selected grid item
      GridItem selectedItem = propertyGrid.SelectedGridItem;

      // If the properties are sorted with no categories displayed...
      if (propertyGrid.PropertySort == PropertySort.Alphabetical)
      {
        // .. get the parent (the root)
        GridItem parentItem = selectedItem.Parent;

        parentItem.GridItems[0].Select();
        return;
      }

      // Otherwise categories are displayed...
      {
        // .. get the root above the category
        GridItem parentItem = selectedItem.Parent.Parent;

        parentItem.GridItems[0].GridItems[0].Select();
      }
    }

    private void StartButton_Click(object sender, EventArgs e)
    {
    }

    private void StopButton_Click(object sender, EventArgs e)
    {
    }

    private void buttonOK_Click(object sender, EventArgs e)
    {
    }

    private void buttonCancel_Click(object sender, EventArgs e)
    {
    }

    /// <summary>
    /// Decides whether the window may close. It returns true when nothing was modified, when the
    /// user declines to save, or after saving; it returns false when the user picks Cancel at
    /// either prompt. Answering No to the start prompt leaves the services stopped but still allows
    /// closing.
    /// </summary>
    private bool DoCancel()
    {
      try
      {
        // Called before Modified is read, as in every path in this form that checks it.
        m_cpm.CommitPropertyChanges();
        if (m_cpm.Modified)
        {
          DialogResult dialogResult = RadMessageBox.Show(this, "You you want to save this policy before exiting?", "Save Policy", MessageBoxButtons.YesNoCancel);
          if (dialogResult == DialogResult.Yes)
          {
            // Save the policy Data
            this.SavePolicy();

            // If the Service is not running,
            // give the Administrator an opportunity
            // to start it Automatically.
            if (!AreServicesRunning())
            {
              // Yes starts both services and No closes without starting them; Cancel keeps the
              // form open even though the policy is already saved.
              dialogResult = RadMessageBox.Show(this, "Start the backup system now?", "System Manager", MessageBoxButtons.YesNoCancel);
              if (dialogResult == DialogResult.Yes)
              {
                Cursor.Current = Cursors.WaitCursor;

                this.StartServices();
              }
              else if (dialogResult == DialogResult.Cancel)
              {
                return false;
              }
            }
            else
            {
              Cursor.Current = Cursors.WaitCursor;

              // Running services are stopped and started again after a save; RestartServices
              // reports its own errors, so a failed restart does not keep the form open.
              this.RestartServices();
            }
          }
          else if (dialogResult == DialogResult.Cancel)
          {
            return false;
          }
        }
      }
      catch (Exception ex)
      {
        Cursor.Current = Cursors.Default;

        RadMessageBox.Show(this, ex.Message, "Client Manager", MessageBoxButtons.OK);

        // A policy that could not be saved keeps the form open
        return !m_cpm.Modified;
      }
      finally
      {
        // Runs on every exit, including the early returns, so the wait cursor never outlives this
        // method.
        Cursor.Current = Cursors.Default;
      }

      return true;
    }

    /// <summary>
    /// Writes only what changed: the policy and the scheduler registry value when m_cpm.Modified is
    /// set, and the logging mode when LoggingChanged is true. If Save throws, the registry and
    /// logging steps do not run.
    /// </summary>
    private void SavePolicy()
    {
      if (m_cpm.Modified)
      {
        // Save the updated policy
        m_cpm.Save();

        // Tweak the Registry to 
        // force the Client Service to reload 
        // policy and state information.
        UpdateRegistry();
      }

      if (this.LoggingChanged)
      {
        this.UpdateLoggingSettings();
      }
    }

    /// <summary>
    /// UpdateRegistry()
    /// </summary>
    private void UpdateRegistry()
    {
      // Sets StartRandomizeMinutes to the string "3" under the scheduler key. If the key is
      // missing, OpenSubKey returns null and the resulting exception is only logged, so the policy
      // save still counts as successful.
      RegistryKey registryKey = null;

      try
      {
        // Needed now that CentralControl is gone
        // to tweak the value to cause the Client to update
        // this.

        string szSubKey = "Software\\TelroLin Software\\RestoreSure\\RestoreSure Scheduler\\";
        registryKey = Registry.LocalMachine.OpenSubKey(szSubKey, true);
        registryKey.SetValue("StartRandomizeMinutes", "3");
      }
      catch (Exception ex)
      {
        _log.LogException(ex);
      }
      finally
      {
        if (registryKey != null)
        {
          registryKey.Close();
          registryKey = null;
        }
      }
    }

    /// <summary>
    /// Update the Services status indicator.
    /// </summary>
    private void UpdateServiceStatus()
    {
      // CanStop stands in for "running": true shows green and enables only Stop, false shows red
      // and enables only Start. If querying the controller throws, as ServiceController does for a
      // service that does not exist, Start, Stop and OK are all disabled.
      string resourceName = null;

      try
      {
        // Connect to the Client Service
        this.m_ServiceController.Refresh();
        this.m_ServerStatusLabel.Text = this.m_ServiceController.CanStop ? "Service Status: Started." : "Service Status: Stopped.";
        if (this.m_ServiceController.CanStop)
        {
          this.radButtonStart.Enabled = false;
          this.radButtonStop.Enabled = true;

          resourceName = "LBClientManager.bullet_ball_green.png";
        }
        else
        {
          this.radButtonStart.Enabled = true;
          this.radButtonStop.Enabled = false;

          resourceName = "LBClientManager.bullet_ball_red.png";
        }
      }
      catch (Exception ex)
      {
        this._log.LogException(ex);

        this.radButtonStart.Enabled = false;
        this.radButtonStop.Enabled = false;
        this.radButtonOK.Enabled = false;

        resourceName = "LBClientManager.bullet_ball_red.png";

        this.m_ServerStatusLabel.Text = "Error: Client Service Not Installed";
      }

      // The icon is read from an embedded resource named by namespace plus file name; every branch
      // above sets one of the two names.
      System.IO.Stream stream = this.GetType().Assembly.GetManifestResourceStream(resourceName);
      this.pictureBoxStatus.Image = new Bitmap(stream);
    }

    /// <summary>
    /// Checks only the client service; the scheduler's state is not considered.
    /// </summary>
    private bool AreServicesRunning()
    {
      m_ServiceController.Refresh();
      return m_ServiceController.CanStop;
    }

    /// <summary>
    /// Starts the client service, then the scheduler, each only if it is not already running,
    /// polling once a second. retries starts at 60 and is decremented before each check, so a
    /// service that never becomes stoppable gets 59 one-second waits before the status is refreshed
    /// and the method throws; if the client service is the one that failed, the scheduler is never
    /// started.
    /// </summary>
    private void StartServices()
    {
      int retries = 60;

      this.m_ServerStatusLabel.Text = "Service Status: Starting...";
      // Update forces an immediate repaint, because the polling below keeps the message loop from
      // painting.
      this.m_ServerStatusLabel.Update();

      // Connect to the Client Service
      m_ServiceController.Refresh();
      if (!m_ServiceController.CanStop)
      {
        m_ServiceController.Start();
        while (!m_ServiceController.CanStop)
        {
          retries--;
          if (retries == 0)
          {
            this.UpdateServiceStatus();

            throw new Exception("The Client Service Failed to Start.  Check the Event Log for more information.");
          }

          Thread.Sleep(1000);
          m_ServiceController.Refresh();
        }
      }

      // Connect to the Scheduler Service
      retries = 60;

      m_SchedulerServiceController.Refresh();
      if (!m_SchedulerServiceController.CanStop)
      {
        m_SchedulerServiceController.Start();

        while (!m_SchedulerServiceController.CanStop)
        {
          retries--;
          if (retries == 0)
          {
            this.UpdateServiceStatus();

            throw new Exception("The Client Service Failed to Start.  Check the Event Log for more information.");
          }

          Thread.Sleep(1000);
          m_SchedulerServiceController.Refresh();
        }
      }

      this.UpdateServiceStatus();
    }

    /// <summary>
    /// Stops the scheduler first, then the client service. Each wait loop allows up to 60
    /// one-second sleeps; unlike StartServices, a timeout does not throw, and UpdateServiceStatus
    /// then shows whatever state the client service reached.
    /// </summary>
    private void StopServices()
    {
      this.m_ServerStatusLabel.Text = "Service Status: Stopping...";
      this.m_ServerStatusLabel.Update();

      // Stop the Client Scheduler Service if running
      m_SchedulerServiceController.Refresh();
      if (m_SchedulerServiceController.CanStop)
      {
        m_SchedulerServiceController.Stop();
        // These stop loops wait a minute at most for a service to leave its stoppable state.
        for (int iWait = 0; m_SchedulerServiceController.CanStop && iWait != 60; iWait++)
        {
          Thread.Sleep(1000);
          m_SchedulerServiceController.Refresh();
        }
      }

      // Stop the Client Service if running
      m_ServiceController.Refresh();
      if (m_ServiceController.CanStop)
      {
        m_ServiceController.Stop();
        for (int iWait = 0; m_ServiceController.CanStop && iWait != 60; iWait++)
        {
          Thread.Sleep(1000);
          m_ServiceController.Refresh();
        }
      }

      this.UpdateServiceStatus();
    }

    /// <summary>
    /// Stops and then starts the services. An exception from either step is logged and shown here
    /// rather than passed on, so callers carry on as if the restart had been attempted.
    /// </summary>
    private void RestartServices()
    {
      try
      {
        this.StopServices();
        this.StartServices();
      }
      catch (Exception ex)
      {
        _log.LogException(ex);

        RadMessageBox.Show(this, ex.Message, "Client Manager - Service Restart", MessageBoxButtons.OK);
      }
    }

    private void MainForm_Closing(object sender, System.ComponentModel.CancelEventArgs e)
    {
      // When DoCancel returns false (the user chose Cancel, or the policy is still unsaved after
      // an error), the window stays open.
      e.Cancel = !this.DoCancel();
    }

    /// <summary>
    /// Commits and saves any pending policy or logging changes before starting, so the services
    /// start after the save. A save or start failure is logged and shown, and the form stays open.
    /// </summary>
    private void radButtonStart_Click(object sender, EventArgs e)
    {
      Cursor.Current = Cursors.WaitCursor;

      try
      {
        m_cpm.CommitPropertyChanges();

        if (m_cpm.Modified || this.LoggingChanged)
        {
          this.SavePolicy();
        }

        this.StartServices();
      }
      catch (Exception ex)
      {
        // The cursor is reset before the message box so the dialog does not show the wait cursor;
        // finally resets it again on all paths.
        Cursor.Current = Cursors.Default;

        _log.LogException(ex);

        RadMessageBox.Show(this, ex.Message, "Client Manager - Service Start", MessageBoxButtons.OK);
      }
      finally
      {
        Cursor.Current = Cursors.Default;
      }
    }

    /// <summary>
    /// Stops both services; unlike Start, it saves nothing.
    /// </summary>
    private void radButtonStop_Click(object sender, EventArgs e)
    {
      Cursor.Current = Cursors.WaitCursor;

      try
      {
        this.StopServices();
      }
      catch (Exception ex)
      {
        Cursor.Current = Cursors.Default;

        _log.LogException(ex);

        RadMessageBox.Show(this, ex.Message, "Client Manager - Service Stop", MessageBoxButtons.OK);
      }
      finally
      {
        Cursor.Current = Cursors.Default;
      }
    }

    /// <summary>
    /// Saves any changes, then starts the services (after asking) or restarts them, and exits. Only
    /// choosing Cancel at the start prompt keeps the form open; after an error, the message is
    /// shown and the application still exits. With no changes, it exits at once without touching
    /// the services.
    /// </summary>
    private void radButtonOK_Click(object sender, EventArgs e)
    {
      try
      {
        m_cpm.CommitPropertyChanges();

        if (m_cpm.Modified || this.LoggingChanged)
        {
          // Save the policy Data
          this.SavePolicy();

          if (!AreServicesRunning())
          {
            // If the Service is not running,
            // give the Administrator an opportunity
            // to start it Automatically.

            DialogResult dialogResult = RadMessageBox.Show(this, "Start the backup system now?", "System Manager", MessageBoxButtons.YesNoCancel);
            if (dialogResult == DialogResult.Yes)
            {
              Cursor.Current = Cursors.WaitCursor;

              this.StartServices();
            }
            else if (dialogResult == DialogResult.Cancel)
            {
              return;
            }
          }
          else
          {
            Cursor.Current = Cursors.WaitCursor;

            this.RestartServices();
          }
        }
      }
      catch (Exception ex)
      {
        Cursor.Current = Cursors.Default;

        RadMessageBox.Show(this, ex.Message, "Client Manager", MessageBoxButtons.OK);
      }
      finally
      {
        Cursor.Current = Cursors.Default;
      }

      Application.Exit();
    }

    private void radButtonCancel_Click(object sender, EventArgs e)
    {
      // Cancel returns true if shutdown can occur
      if (this.DoCancel())
      {
        // Application.Exit raises Closing, which must not ask the same question again
        this.Closing -= new System.ComponentModel.CancelEventHandler(this.MainForm_Closing);
        Application.Exit();
      }
    }

    /// <summary>
    /// Opens _log.OutputFolder by starting a process on the folder path, which the default
    /// shell-execute setting opens in the shell; failures are logged and shown.
    /// </summary>
    private void radButtonOpenLoggingFolder_Click(object sender, EventArgs e)
    {
      try
      {
        using (Process process = new Process())
        {
          process.StartInfo.FileName = this._log.OutputFolder;
          process.Start();
        }
      }
      catch (Exception ex)
      {
        this._log.LogException(ex);

        RadMessageBox.Show(this, ex.Message);
      }
    }
  }
}
