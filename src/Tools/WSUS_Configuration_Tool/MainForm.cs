/*
 * Builds a small Windows Forms dialog that reports how automatic updates are set up on this
 * machine and lets an administrator change the update source. The constructor sets the header
 * text, and that change starts a worker thread. The worker only queues ThreadedAnalysis back onto
 * the window's thread, which fills in the status label and decides whether okButton is enabled.
 * okButton then works in two steps: the first click swaps in the radio-button choice, and the
 * second applies it through Utilities.EnableWSUSUse and exits the application. UIStrings supplies
 * all the user-facing text.
 */
using Microsoft.Win32;
using System;
using System.Security;
using System.Threading;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

// WSUS_Configuration_Tool.MainForm.cs -- the primary program user interface form

namespace WSUS_Configuration_Tool
{
/// <summary>
/// Summary description for MainForm.
/// </summary>
public class MainForm : Form
{
    private const bool      DEBUG = false;
    private const int       ANALYSIS_MAX_INCREMENT = 5;
    private const int       ANALYSIS_SLEEP_MILLI = 500;

    /// <summary>
    /// Holds the probe thread from TestSecurityPrivledges until the real analysis thread replaces
    /// it; it is set back to null when starting a thread throws a SecurityException.
    /// </summary>
    private Thread          _threadedAnalysisExecution = null;
    private Thread          _threadedUpdateExecution = null;
    /// <summary>
    /// Set only by ThreadedAnalysis; the value picks which status message is shown and whether the
    /// form grows.
    /// </summary>
    private UpdateMode      _updateMode;
    private System.Windows.Forms.Label headerLabel;
    private System.Windows.Forms.Button closeButton;
    private System.Windows.Forms.Label updatesStatusLabel;
    private System.Windows.Forms.Button okButton;
    private System.Windows.Forms.GroupBox aboutGroupBox;
    private System.Windows.Forms.RadioButton noneRadioButton;
    private System.Windows.Forms.RadioButton defaultRadioButton;
    /// <summary>
    /// Required designer variable.
    /// </summary>
    private System.ComponentModel.IContainer components = null;

    public MainForm()
    {
        //
        // Required for Windows Form Designer support
        //
        InitializeComponent();
        this.CreateHandle(); // the analysis thread hands its work to this window's thread
        // The handler must be attached before the next line, so that the Text assignment raises
        // TextChanged and the analysis starts from inside the constructor.
        headerLabel.TextChanged += new System.EventHandler(this.headerLabel_TextChanged);
        headerLabel.Text = UIStrings.INTRO_MESSAGE;
        this.Closing += new System.ComponentModel.CancelEventHandler(this.MainForm_Closing);
    }

    private void MainForm_Closing(object sender, System.ComponentModel.CancelEventArgs e)
    {
        // Aborts any thread still referenced when the form closes; after a security failure the
        // field is null, so nothing is aborted.
        if (_threadedAnalysisExecution != null)
            _threadedAnalysisExecution.Abort();
        if (_threadedUpdateExecution != null)
            _threadedUpdateExecution.Abort();
    }

    //****************************************************
    //
    // * the threaded analysis is run by design once the intro message is flashed in
    //
    //****************************/
    private void headerLabel_TextChanged(object sender, System.EventArgs e)
    {
        try
        {
            // Throws SecurityException when the process may not start threads, so the catch below
            // shows the trust message instead.
            TestSecurityPrivledges();
            _threadedAnalysisExecution = new System.Threading.Thread(new System.Threading.ThreadStart(ThreadedAnalysis));
            _threadedAnalysisExecution.Start();
        }
        catch (System.Security.SecurityException)
        {
            // okButton keeps the disabled state set in InitializeComponent, so the user can only
            // close the form.
            _threadedAnalysisExecution = null;
            updatesStatusLabel.Text = UIStrings.NO_SYSTEM_PRIVLEDGES;
        }
    }

    //****************************************************
    //
    // * this function is called to test to ensure the user can run a thread
    //
    //****************************/
    private void TestSecurityPrivledges()
    {
        // Throwaway thread with an empty body; it is started and aborted only to surface a
        // SecurityException, and the field is overwritten on success.
        _threadedAnalysisExecution = new System.Threading.Thread(new System.Threading.ThreadStart(delegate { }));
        _threadedAnalysisExecution.Start();
        _threadedAnalysisExecution.Abort();
    }

    //****************************************************
    //
    // * this thread is designed to report on the items of interest in the machine heirarchy
    //
    //****************************/
    private void ThreadedAnalysis()
    {
        // controls may only be changed on the window's own thread
        if (this.InvokeRequired)
        {
            // Queues this same method on the window's thread and lets the worker end. The queued
            // call sees InvokeRequired as false and runs the body; it only runs once
            // Application.Run pumps messages.
            this.BeginInvoke(new System.Threading.ThreadStart(ThreadedAnalysis));
            return;
        }
        // The admin check comes first; on failure the status is shown and okButton stays disabled.
        if (!Utilities.IsAdmin())
        {
            updatesStatusLabel.Text = UIStrings.NO_ADMIN_PRIVLEDGES;
            okButton.Enabled = false;

            // bail out here
        }
        else if (Utilities.ConfirmPrinergyServer())
        {
            // Each of the four known modes sets its own message plus the change prompt. A mode
            // outside these four leaves the label text unchanged but still enables okButton.
            _updateMode = Utilities.GetUpdateMode();
            if (_updateMode == UpdateMode.not_velneto)
            {
                updatesStatusLabel.Text = UIStrings.CONFIG_MESSAGE_NOT_VELNETO + "\n\n" + UIStrings.CHANGE_SETTINGS_MESSAGE;
            }
            else if (_updateMode == UpdateMode.velneto_sus)
            {
                updatesStatusLabel.Text = UIStrings.CONFIG_MESSAGE_VELNETO_SUS + "\n\n" + UIStrings.CHANGE_SETTINGS_MESSAGE;
                // Adds 30 pixels of height for the longer message text; the same step is repeated
                // for the last mode.
                this.Size = new Size(this.Width, this.Height + 30);
                this.ResumeLayout(true);
            }
            else if (_updateMode == UpdateMode.velneto_wsus_prinergy)
            {
                // Only when GetAutoUpdateState returns 1 is EnableWSUSUse(true) applied again
                // before the current setting is reported.
                if (Utilities.GetAutoUpdateState() == 1)
                    Utilities.EnableWSUSUse(true);
                updatesStatusLabel.Text = UIStrings.CONFIG_MESSAGE_VELNETO_WSUS_PRINERGY + "\n\n" + UIStrings.CHANGE_SETTINGS_MESSAGE;
            }
            else if (_updateMode == UpdateMode.velneto_wsus_insite)
            {
                updatesStatusLabel.Text = UIStrings.CONFIG_MESSAGE_VELNETO_WSUS_INSITE + "\n\n" + UIStrings.CHANGE_SETTINGS_MESSAGE;
                this.Size = new Size(this.Width, this.Height + 30);
                this.ResumeLayout(true);
            }
            okButton.Enabled = true;
        }
        else
        {
            updatesStatusLabel.Text = UIStrings.NOT_VELNETO_SERVER_MESSAGE;
            okButton.Enabled = false;
        }
        updatesStatusLabel.Visible = true;
    }

    private void okButton_Click(object sender, System.EventArgs e)
    {
        // The radio buttons' visibility serves as the step flag: while they are hidden, a click
        // switches to the selection view, and once they are visible, a click applies the choice.
        if (!noneRadioButton.Visible)
        {
            okButton.Text = "OK";

            // Resizes to a fixed 465 by 290 and shrinks the group box by 15 pixels to fit the two
            // radio buttons.
            this.Size = new Size(465,290);
            aboutGroupBox.Size = new Size(aboutGroupBox.Width, aboutGroupBox.Height - 15);
            updatesStatusLabel.Text = UIStrings.SELECT_SETTING_MESSAGE;
            noneRadioButton.Text = UIStrings.SELECT_SETTING_NONE;
            defaultRadioButton.Text = UIStrings.SELECT_SETTING_PRINERGY;
            // The default option is preselected, so pressing OK without a choice enables the
            // update server.
            defaultRadioButton.Checked = true;
            noneRadioButton.Visible = true;
            defaultRadioButton.Visible = true;
            this.ResumeLayout();
        }
        else
        {
            // Starts as the "no longer configured" message. It is replaced when the default option
            // was applied without error, or by the error text plus the exception details if
            // EnableWSUSUse throws.
            string changecompleteMessage = UIStrings.CHANGE_SETTINGS_COMPLETE_MESSAGE_NONE;
            try
            {
                Utilities.EnableWSUSUse(defaultRadioButton.Checked);
                if (defaultRadioButton.Checked)
                    changecompleteMessage = UIStrings.CHANGE_SETTINGS_COMPLETE_MESSAGE_VELNETO;
            }
            catch(Exception ex)
            {
                changecompleteMessage = UIStrings.CHANGE_SETTINGS_ERROR_MESSAGE + ":" + ex.ToString();
            }
            MessageBox.Show(changecompleteMessage);

            // Runs after the modal message box is dismissed, and even when the apply step failed.
            if (noneRadioButton.Checked)
                DisplayWindowsUpdateWindow();

            // Close raises MainForm_Closing, which aborts any remaining threads before
            // Application.Exit ends the message loop.
            this.Close();
            Application.Exit();
        }
    }

    private void DisplayWindowsUpdateWindow()
    {
        OperatingSystem operatingSystem = Environment.OSVersion;
        // Only Win32NT with major version 5 is handled, with minors 0, 2 and 1 each mapped to a
        // control panel launch; any other version opens nothing.
        if (operatingSystem.Platform == PlatformID.Win32NT && operatingSystem.Version.Major == 5)
        {
            if (operatingSystem.Version.Minor == 0)
                Process.Start("wuaucpl.cpl",""); // actually, no specific automatic update toggle in windows 2000. launches control panel at least
            else if (operatingSystem.Version.Minor == 2)
                Process.Start("sysdm.cpl","0,4");
            else if (operatingSystem.Version.Minor == 1)
                Process.Start("sysdm.cpl","0,5");
        }
    }
    /// <summary>
    /// Closes the form the same way as the final OK step, but without changing any setting.
    /// </summary>
    private void closeButton_Click(object sender, System.EventArgs e)
    {
        this.Close();
        Application.Exit();
    }
    /// <summary>
    /// Clean up any resources being used.
    /// </summary>
    protected override void Dispose( bool disposing )
    {
        // Designer-created components are released only on an explicit Dispose, not from the
        // finalizer path.
        if( disposing )
        {
            if(components != null)
            {
                components.Dispose();
            }
        }
        base.Dispose( disposing );
    }

    #region Windows Form Designer generated code
    /// <summary>
    /// okButton starts disabled with the text "Yes", and both radio buttons start hidden;
    /// ThreadedAnalysis and okButton_Click later change these states.
    /// </summary>
    private void InitializeComponent()
    {
        this.headerLabel = new System.Windows.Forms.Label();
        this.closeButton = new System.Windows.Forms.Button();
        this.updatesStatusLabel = new System.Windows.Forms.Label();
        this.okButton = new System.Windows.Forms.Button();
        this.aboutGroupBox = new System.Windows.Forms.GroupBox();
        this.noneRadioButton = new System.Windows.Forms.RadioButton();
        this.defaultRadioButton = new System.Windows.Forms.RadioButton();
        this.aboutGroupBox.SuspendLayout();
        this.SuspendLayout();
        //
        // headerLabel
        //
        this.headerLabel.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                    | System.Windows.Forms.AnchorStyles.Left)
                    | System.Windows.Forms.AnchorStyles.Right)));
        this.headerLabel.BackColor = System.Drawing.SystemColors.ControlLight;
        this.headerLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
        this.headerLabel.ForeColor = System.Drawing.Color.RoyalBlue;
        this.headerLabel.Location = new System.Drawing.Point(6, 18);
        this.headerLabel.Name = "headerLabel";
        this.headerLabel.Size = new System.Drawing.Size(342, 54);
        this.headerLabel.TabIndex = 0;
        //
        // closeButton
        //
        this.closeButton.Anchor = System.Windows.Forms.AnchorStyles.Bottom;
        this.closeButton.FlatStyle = System.Windows.Forms.FlatStyle.System;
        this.closeButton.Location = new System.Drawing.Point(109, 175);
        this.closeButton.Name = "closeButton";
        this.closeButton.Size = new System.Drawing.Size(85, 25);
        this.closeButton.TabIndex = 6;
        this.closeButton.Text = "Close";
        this.closeButton.Click += new System.EventHandler(this.closeButton_Click);
        //
        // updatesStatusLabel
        //
        this.updatesStatusLabel.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                    | System.Windows.Forms.AnchorStyles.Left)
                    | System.Windows.Forms.AnchorStyles.Right)));
        this.updatesStatusLabel.BackColor = System.Drawing.SystemColors.ControlLight;
        this.updatesStatusLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F);
        this.updatesStatusLabel.ForeColor = System.Drawing.Color.DimGray;
        this.updatesStatusLabel.Location = new System.Drawing.Point(12, 88);
        this.updatesStatusLabel.Name = "updatesStatusLabel";
        this.updatesStatusLabel.Size = new System.Drawing.Size(353, 84);
        this.updatesStatusLabel.TabIndex = 7;
        //
        // okButton
        //
        this.okButton.Anchor = System.Windows.Forms.AnchorStyles.Bottom;
        this.okButton.Enabled = false;
        this.okButton.FlatStyle = System.Windows.Forms.FlatStyle.System;
        this.okButton.Location = new System.Drawing.Point(200, 175);
        this.okButton.Name = "okButton";
        this.okButton.Size = new System.Drawing.Size(85, 25);
        this.okButton.TabIndex = 8;
        this.okButton.Text = "Yes";
        this.okButton.Click += new System.EventHandler(this.okButton_Click);
        //
        // aboutGroupBox
        //
        this.aboutGroupBox.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                    | System.Windows.Forms.AnchorStyles.Right)));
        this.aboutGroupBox.Controls.Add(this.headerLabel);
        this.aboutGroupBox.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
        this.aboutGroupBox.ForeColor = System.Drawing.Color.RoyalBlue;
        this.aboutGroupBox.Location = new System.Drawing.Point(12, 5);
        this.aboutGroupBox.Name = "aboutGroupBox";
        this.aboutGroupBox.Size = new System.Drawing.Size(354, 75);
        this.aboutGroupBox.TabIndex = 9;
        this.aboutGroupBox.TabStop = false;
        this.aboutGroupBox.Text = "About";
        //
        // noneRadioButton
        //
        this.noneRadioButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
        this.noneRadioButton.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F);
        this.noneRadioButton.ForeColor = System.Drawing.Color.Black;
        this.noneRadioButton.Location = new System.Drawing.Point(21, 71);
        this.noneRadioButton.Name = "noneRadioButton";
        this.noneRadioButton.Size = new System.Drawing.Size(401, 55);
        this.noneRadioButton.TabIndex = 10;
        this.noneRadioButton.TabStop = true;
        this.noneRadioButton.Text = "radioButton1";
        this.noneRadioButton.TextAlign = System.Drawing.ContentAlignment.TopLeft;
        this.noneRadioButton.Visible = false;
        //
        // defaultRadioButton
        //
        this.defaultRadioButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
        this.defaultRadioButton.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F);
        this.defaultRadioButton.ForeColor = System.Drawing.Color.Black;
        this.defaultRadioButton.Location = new System.Drawing.Point(21, 126);
        this.defaultRadioButton.Name = "defaultRadioButton";
        this.defaultRadioButton.Size = new System.Drawing.Size(401, 37);
        this.defaultRadioButton.TabIndex = 11;
        this.defaultRadioButton.TabStop = true;
        this.defaultRadioButton.Text = "radioButton2";
        this.defaultRadioButton.TextAlign = System.Drawing.ContentAlignment.TopLeft;
        this.defaultRadioButton.Visible = false;
        //
        // MainForm
        //
        this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
        this.BackColor = System.Drawing.SystemColors.ControlLight;
        this.ClientSize = new System.Drawing.Size(378, 212);
        this.Controls.Add(this.defaultRadioButton);
        this.Controls.Add(this.noneRadioButton);
        this.Controls.Add(this.aboutGroupBox);
        this.Controls.Add(this.okButton);
        this.Controls.Add(this.closeButton);
        this.Controls.Add(this.updatesStatusLabel);
        this.ForeColor = System.Drawing.SystemColors.ControlLight;
        this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.Fixed3D;
        this.MaximizeBox = false;
        this.Name = "MainForm";
        this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
        this.Text = "Prinergy WSUS Configuration Tool";
        this.aboutGroupBox.ResumeLayout(false);
        this.ResumeLayout(false);

    }
    #endregion

    //****************************************************
    //
    // * the program entrypoint is:
    //
    //****************************/
    [STAThread]
    static void Main()
    {
        // Visual styles must be enabled before the form is built. Because the constructor already
        // queues the analysis, that work runs as soon as Run starts the message loop.
        System.Windows.Forms.Application.EnableVisualStyles();
        MainForm main = new MainForm();
        System.Windows.Forms.Application.Run(main);
    }
}

/// <summary>
/// Message constants shown by MainForm; ThreadedAnalysis joins each configuration message with the
/// change prompt using a blank line.
/// </summary>
public class UIStrings
{
    // individual UI strings
    public const string INTRO_MESSAGE =     "This utility is used to specify the source for automatic downloads of Windows® critical and security updates for Velneto® workflow servers.";
    public const string ANALYSIS_LABEL_TEXT = "Analyzing System";
    public const string CONFIG_MESSAGE_NOT_VELNETO = "This Velneto server is not currently configured to download automatic updates from Velneto’s SUS or WSUS servers.";
    public const string CONFIG_MESSAGE_VELNETO_SUS = "This Velneto server is currently configured to download automatic updates from Velneto’s SUS server. The SUS server will be retired on July 10, 2007. You will need to get updates from Microsoft or from Velneto’s WSUS server.";
    public const string CONFIG_MESSAGE_VELNETO_WSUS_PRINERGY = "This Velneto server is currently configured to download automatic updates from Velneto’s WSUS server, using the Prinergy group settings.";
    public const string CONFIG_MESSAGE_VELNETO_WSUS_INSITE = "This Velneto server is currently configured to download automatic updates from Velneto’s WSUS server, using the InSite group settings. Changing this setting is not recommended.";
    public const string CHANGE_SETTINGS_MESSAGE = "Do you want to change the source of automatic updates?";
    public const string NOT_VELNETO_SERVER_MESSAGE = "This is not a Velneto workflow server, you should not program this server to get updates from the Velneto’s WSUS server.";
    public const string SELECT_SETTING_MESSAGE = "Select one of the following sources for automatic updates from Velneto: ";
    public const string SELECT_SETTING_NONE = "None (I’ll use Windows Update to manually download and install the updates, or use Windows options to specify automatic downloads from Microsoft)";
    public const string SELECT_SETTING_PRINERGY = "Download updates directly from Velneto’s WSUS server, using the Prinergy group settings";
    public const string SELECT_SETTING_INSITE = "Download updates directly from Velneto’s WSUS server, using the InSite group settings";
    public const string CHANGE_SETTINGS_COMPLETE_MESSAGE_VELNETO = "This Velneto server is now configured to download automatic updates from Velneto’s WSUS server";
    public const string CHANGE_SETTINGS_COMPLETE_MESSAGE_NONE = "This Velneto server is no longer configured to download automatic updates from Velneto’s WSUS server";
    public const string CHANGE_SETTINGS_ERROR_MESSAGE = "An error was encountered configuring this server's WSUS settings";
    public const string NO_ADMIN_PRIVLEDGES = "Error: This application can only be run by a user with Administrator privileges";
    public const string NO_SYSTEM_PRIVLEDGES = "Error: This application must be run from a trusted zone.\n\nIf this application has been run from a network location, it is recommended that it be moved to and run from a local disk.";
}
}
