/*
 * Exercises the configuration tool's window and its helper class against Mono's emulated registry
 * and process environment variables. Each test starts from the wiped state the constructor sets
 * up, then builds a machine from a Dramevel key, ARAXIHOME or systemdrive and policy values. It
 * then either checks the values the helpers write and read back, or opens the window, waits for
 * its analysis and inspects the controls. Window tests must pump messages through WaitFor, because
 * the window's results arrive on its own thread.
 */
using Microsoft.Win32;
using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using WSUS_Configuration_Tool;
using Xunit;

// the registry, ARAXIHOME and systemdrive are process-wide: one test at a time
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WSUS_Configuration_Tool.Tests
{
public class ToolTests
{
    /// <summary>
    /// Policy values are split between this key and its AU child; Value reads either one by full
    /// path under LocalMachine.
    /// </summary>
    private const string WINDOWS_UPDATE_KEY = @"SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate";
    private const string WINDOWS_UPDATE_AU_KEY = WINDOWS_UPDATE_KEY + @"\AU";

    // Mono's registry emulation reads MONO_REGISTRY_PATH once, at its first use: point it at a fresh folder before that
    static ToolTests()
    {
        // A random folder name gives every test run an empty registry store, so values left by an
        // earlier run cannot leak in.
        string folder = Path.Combine(Path.GetTempPath(), "wsus-tests-" + Path.GetRandomFileName());
        Directory.CreateDirectory(folder);
        Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", folder);
    }

    // each test starts on a machine with no Dramevel key, no policy values, no ARAXIHOME and no systemdrive
    public ToolTests()
    {
        // The false argument lets this pass when SOFTWARE does not exist yet; it removes the
        // Dramevel key and the policy keys together.
        Registry.LocalMachine.DeleteSubKeyTree("SOFTWARE", false);
        Environment.SetEnvironmentVariable("ARAXIHOME", null);
        Environment.SetEnvironmentVariable("systemdrive", null);
    }

    /// <summary>
    /// The key alone is not enough: ARAXIHOME must also be set, here to the temp folder, which
    /// exists.
    /// </summary>
    private static void MakeVelnetoServer()
    {
        Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Dramevel");
        Environment.SetEnvironmentVariable("ARAXIHOME", Path.GetTempPath());
    }

    /// <summary>
    /// Returns null both for a missing key and for a missing value, so absence checks need not tell
    /// the two apart.
    /// </summary>
    private static object Value(string key, string name)
    {
        RegistryKey found = Registry.LocalMachine.OpenSubKey(key);
        return (found == null) ? null : found.GetValue(name);
    }

    // new MainForm() starts the analysis thread, which hands its work to the window's thread: run that, at most ten seconds
    private static void WaitFor(Func<bool> done)
    {
        // 100 rounds of 100 ms give the ten-second limit; on timeout the loop just ends, and the
        // caller's asserts report the failure.
        for (int i = 0; i < 100 && !done(); i++)
        {
            Thread.Sleep(100);
            // DoEvents runs the work the analysis thread queued to this thread; without it the
            // condition would never become true.
            Application.DoEvents();
        }
    }

    private static MainForm StartAnalysed()
    {
        MainForm form = new MainForm();
        // The OK button is enabled only once analysis finds a usable server, so this helper suits
        // only tests that call MakeVelnetoServer first.
        WaitFor(() => form.Controls["okButton"].Enabled);
        return form;
    }

    [Fact]
    public void StartOnVelnetoServerWithoutVelnetoUpdatesOffersChange()
    {
        MakeVelnetoServer();
        using (MainForm form = StartAnalysed())
        {
            // With the key and ARAXIHOME but no policy values, the status is the not-Velneto
            // message followed by the change question after a blank line.
            Assert.Equal(UIStrings.CONFIG_MESSAGE_NOT_VELNETO + "\n\n" + UIStrings.CHANGE_SETTINGS_MESSAGE, form.Controls["updatesStatusLabel"].Text);
            Assert.True(form.Controls["okButton"].Enabled);
        }
    }

    [Fact]
    public void StartOnSusServerMakesRoomForTheQuestion()
    {
        MakeVelnetoServer();
        Utilities.SetUseWUServer(true);
        Utilities.SetWUSServer(Utilities.VELNETO_SUS_SERVER, null);
        using (MainForm form = new MainForm())
        {
            int height = form.Height;
            Thread changedOn = null;
            // The handler is attached before any pumping, so the analysis result, queued to this
            // thread, cannot change the text before the handler is in place.
            form.Controls["updatesStatusLabel"].TextChanged += delegate { changedOn = Thread.CurrentThread; };
            WaitFor(() => form.Controls["okButton"].Enabled);
            form.Show();
            Application.DoEvents();

            Assert.Equal(UIStrings.CONFIG_MESSAGE_VELNETO_SUS + "\n\n" + UIStrings.CHANGE_SETTINGS_MESSAGE, form.Controls["updatesStatusLabel"].Text);
            // Showing the SUS status grows the window by exactly 30 pixels to fit the longer text.
            Assert.Equal(height + 30, form.Height);
            // Proves the label was changed on the test's own thread, that is through the window's
            // thread rather than the analysis thread.
            Assert.Same(Thread.CurrentThread, changedOn);
        }
    }

    [Fact]
    public void StartOnOtherMachineRefusesChange()
    {
        using (MainForm form = new MainForm())
        {
            Control status = form.Controls["updatesStatusLabel"];
            // On a machine that is not a Velneto server the OK button never becomes enabled, so
            // the wait is on the status text instead.
            WaitFor(() => status.Text.Length > 0);
            Assert.Equal(UIStrings.NOT_VELNETO_SERVER_MESSAGE, status.Text);
            Assert.False(form.Controls["okButton"].Enabled);
        }
    }

    [Fact]
    public void StartOnPrinergyWsusServerTurnsAutomaticUpdatesBackOn()
    {
        MakeVelnetoServer();
        Utilities.EnableWSUSUse(true);
        Utilities.SetAutoUpdateState(false);

        using (MainForm form = StartAnalysed())
        {
            Assert.Equal(UIStrings.CONFIG_MESSAGE_VELNETO_WSUS_PRINERGY + "\n\n" + UIStrings.CHANGE_SETTINGS_MESSAGE, form.Controls["updatesStatusLabel"].Text);
            // Auto-update was set off just before the window opened; reading 0 afterwards shows
            // the analysis changed the state.
            Assert.Equal(0, Utilities.GetAutoUpdateState());
        }
    }

    [Fact]
    public void YesShowsTheChoiceOfSources()
    {
        MakeVelnetoServer();
        using (MainForm form = StartAnalysed())
        {
            Button okButton = (Button) form.Controls["okButton"];
            RadioButton noneRadioButton = (RadioButton) form.Controls["noneRadioButton"];
            RadioButton defaultRadioButton = (RadioButton) form.Controls["defaultRadioButton"];
            // PerformClick does nothing unless the button can be selected, which needs the form
            // shown.
            form.Show();
            // The first click switches the window from the question to the choice of sources, with
            // the default source preselected.
            okButton.PerformClick();

            Assert.True(noneRadioButton.Visible);
            Assert.True(defaultRadioButton.Visible);
            Assert.Equal(UIStrings.SELECT_SETTING_NONE, noneRadioButton.Text);
            Assert.Equal(UIStrings.SELECT_SETTING_PRINERGY, defaultRadioButton.Text);
            Assert.True(defaultRadioButton.Checked);
            Assert.Equal("OK", okButton.Text);
        }
    }

    [Fact]
    public void ChoosingVelnetoWsusWritesThePolicyForTheServersGroup()
    {
        Utilities.EnableWSUSUse(true);

        // The registry returns DWORDs as boxed ints, so these compare equal to int literals.
        Assert.Equal(1, Value(WINDOWS_UPDATE_AU_KEY, "UseWUServer"));
        Assert.Equal(0, Value(WINDOWS_UPDATE_AU_KEY, "NoAutoUpdate"));
        Assert.Equal(3, Value(WINDOWS_UPDATE_AU_KEY, "AUOptions"));
        Assert.Equal(Utilities.VELNETO_WSUS_SERVER, Value(WINDOWS_UPDATE_KEY, "WUServer"));
        Assert.Equal(Utilities.VELNETO_WSUS_SERVER, Value(WINDOWS_UPDATE_KEY, "WUStatusServer"));
        Assert.Equal("Prinergy Servers", Value(WINDOWS_UPDATE_KEY, "TargetGroup"));
        Assert.Equal(1, Value(WINDOWS_UPDATE_KEY, "TargetGroupEnabled"));
        Assert.Equal(0, Value(WINDOWS_UPDATE_KEY, "ElevateNonAdmins"));
        Assert.Equal(1, Value(WINDOWS_UPDATE_AU_KEY, "NoAutoRebootWithLoggedOnUsers"));
        Assert.Equal(60, Value(WINDOWS_UPDATE_AU_KEY, "RebootLaunchTimeout"));
        Assert.Equal(30, Value(WINDOWS_UPDATE_AU_KEY, "RebootWarningTimeout"));
        Assert.Equal(60, Value(WINDOWS_UPDATE_AU_KEY, "RescheduleWaitTime"));
        Assert.Equal(UpdateMode.velneto_wsus_prinergy, Utilities.GetUpdateMode());

        // Only the presence of this Insite key changes the outcome: the same call then writes the
        // InSite group, and the mode read back follows it.
        Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Dramevel\Araxi\Products\Insite");
        Utilities.EnableWSUSUse(true);
        Assert.Equal("InSite Servers", Value(WINDOWS_UPDATE_KEY, "TargetGroup"));
        Assert.Equal(UpdateMode.velneto_wsus_insite, Utilities.GetUpdateMode());
    }

    [Fact]
    public void ChoosingNoneStopsUsingVelnetoWsus()
    {
        Utilities.EnableWSUSUse(true);
        Utilities.EnableWSUSUse(false);

        // Turning the server off keeps auto-update on (NoAutoUpdate 0) but removes AUOptions
        // entirely.
        Assert.Equal(0, Value(WINDOWS_UPDATE_AU_KEY, "UseWUServer"));
        Assert.Equal(0, Value(WINDOWS_UPDATE_AU_KEY, "NoAutoUpdate"));
        Assert.Null(Value(WINDOWS_UPDATE_AU_KEY, "AUOptions"));
        Assert.Equal(UpdateMode.not_velneto, Utilities.GetUpdateMode());
    }

    [Fact]
    public void CloseClosesTheWindow()
    {
        using (MainForm form = new MainForm())
        {
            WaitFor(() => form.Controls["updatesStatusLabel"].Text.Length > 0);
            form.Show();
            ((Button) form.Controls["closeButton"]).PerformClick();
            // Closing a non-modal shown form disposes it, so the later Dispose from using has
            // nothing left to do.
            Assert.True(form.IsDisposed);
        }
    }

    [Fact]
    public void UpdateModeKnowsSusAndNeedsAKnownGroup()
    {
        Utilities.SetUseWUServer(true);
        Utilities.SetWUSServer(Utilities.VELNETO_SUS_SERVER, null);
        // The SUS address counts as SUS mode with no target group at all.
        Assert.Equal(UpdateMode.velneto_sus, Utilities.GetUpdateMode());

        Utilities.SetWUSServer(Utilities.VELNETO_WSUS_SERVER, "Other Servers");
        // For the WSUS address the target group must be a known one; another name falls back to
        // not_velneto.
        Assert.Equal(UpdateMode.not_velneto, Utilities.GetUpdateMode());

        Utilities.SetWUSServer(Utilities.VELNETO_WSUS_SERVER, Utilities.WINDOWS_UPDATE_PRINERGY_TARGETGROUP);
        Utilities.SetUseWUServer(false);
        // Even with the Velneto WSUS address and its group, turning UseWUServer off gives
        // not_velneto.
        Assert.Equal(UpdateMode.not_velneto, Utilities.GetUpdateMode());
    }

    [Fact]
    public void PrinergyServerNeedsKeyAndAraxiHomeOrADriversFolder()
    {
        Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Dramevel");
        // The key without ARAXIHOME is not enough.
        Assert.False(Utilities.ConfirmPrinergyServer());
        MakeVelnetoServer();
        Assert.True(Utilities.ConfirmPrinergyServer());

        // Without false this would throw if SOFTWARE were missing; it exists here because it was
        // created above.
        Registry.LocalMachine.DeleteSubKeyTree("SOFTWARE");
        Environment.SetEnvironmentVariable("ARAXIHOME", null);
        // A random path keeps the drivers folder from clashing with anything else in the temp
        // folder.
        string systemDrive = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        Environment.SetEnvironmentVariable("systemdrive", systemDrive);
        Directory.CreateDirectory(systemDrive + @"\drivers"); // on Linux one folder, whose name holds the backslash
        try
        {
            Assert.True(Utilities.ConfirmPrinergyServer());
        }
        finally
        {
            // In finally, so the folder is removed even when the assert fails and no later test
            // sees it.
            Directory.Delete(systemDrive + @"\drivers");
        }
    }
}
}
