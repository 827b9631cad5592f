/*
 * Reads and writes the Windows Update policy values under HKLM to point this machine at a WSUS
 * server, or to release it from one, and reports which of the enum's modes the machine is in.
 * EnableWSUSUse is the main writer: it sets the use-server flag, the auto-update switch and
 * AUOptions, then for a server picks the target group via ConfirmInsiteServer and writes the
 * server and schedule values. GetUpdateMode reads them back through UsesWUS and
 * GetWindowsUpdateValue. All writes need rights to HKLM, which IsAdmin can check beforehand.
 */
using System;
using System.IO;
using System.Security.Principal;
using Microsoft.Win32;
using System.Windows.Forms;

namespace WSUS_Configuration_Tool
{
	public class Utilities
	{
		private const bool DEBUG						= false;
		private const string WORKFLOW_KEY				= @"SOFTWARE\Dramevel";
		private const string INSITE_KEY					= @"SOFTWARE\Dramevel\Araxi\Products\Insite";

		private const string WINDOWS_UPDATE_KEY						= @"SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate";
		private const string WINDOWS_UPDATE_WUSERVER_KEY			= "WUServer";
		private const string WINDOWS_UPDATE_WUSTATUSSERVER_KEY		= "WUStatusServer";
		private const string WINDOWS_UPDATE_TARGETGROUP_KEY			= "TargetGroup";
		private const string WINDOWS_UPDATE_TARGETGROUPENABLED_KEY	= "TargetGroupEnabled";

		private const string WINDOWS_UPDATE_AU_KEY						= @"SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate\AU";
		private const string WINDOWS_UPDATE_AU_USEWUSERVER_KEY			= "UseWUServer";
		private const string WINDOWS_UPDATE_AU_AUOPTIONS_KEY			= "AUOptions";
		private const string WINDOWS_UPDATE_AU_AUDISABLED_KEY			= "NoAutoUpdate";

		private const string ARAXI_ENVIRONMENT							= "ARAXIHOME";

		private const string SYSTEM_DRIVE								= "systemdrive";
		private const string PRINERGY_SYS								= @"\drivers";

		/// <summary>
		/// Written to both WUServer and WUStatusServer when WSUS use is enabled; GetUpdateMode
		/// tells machines on this server apart only by their target group, while VELNETO_SUS_SERVER
		/// is matched by exact string.
		/// </summary>
		public const string VELNETO_WSUS_SERVER							= "http://updates.example/";
		public const string VELNETO_SUS_SERVER							= "http://sus-legacy.example";

		public const string WINDOWS_UPDATE_PRINERGY_TARGETGROUP			= "Prinergy Servers";
		public const string WINDOWS_UPDATE_INSITE_TARGETGROUP			= "InSite Servers";

		/// <summary>
		/// Each name and default pair from here down is written by EnableWSUSUse only when WSUS use
		/// is turned on; nothing in this class reads them back.
		/// </summary>
		private const string WINDOWS_UPDATE_ELEVATE_NON_ADMINS							= "ElevateNonAdmins";
		private const int WINDOWS_UPDATE_ELEVATE_NON_ADMINS_DEFAULT_VALUE				= 0;

		private const string WINDOWS_UPDATE_AU_AUTO_INSTALL_MINOR_UPDATES				= "AutoInstallMinorUpdates";
		private const int WINDOWS_UPDATE_AU_AUTO_INSTALL_MINOR_UPDATES_DEFAULT_VALUE	= 0;

		private const string WINDOWS_UPDATE_AU_NO_AUTO_REBOOT							= "NoAutoRebootWithLoggedOnUsers";
		private const int WINDOWS_UPDATE_AU_NO_AUTO_REBOOT_DEFAULT_VALUE				= 1;

		private const string WINDOWS_UPDATE_AU_DETECTION_FREQUENCY						= "DetectionFrequency";
		private const int WINDOWS_UPDATE_AU_DETECTION_FREQUENCY_DEFAULT_VALUE			= 0;

		private const string WINDOWS_UPDATE_AU_DETECTION_FREQUENCY_ENABLED				= "DetectionFrequencyEnabled";
		private const int WINDOWS_UPDATE_AU_DETECTION_FREQUENCY_ENABLED_DEFAULT_VALUE	= 0;

		private const string WINDOWS_UPDATE_AU_REBOOT_LAUNCH_TIMEOUT					= "RebootLaunchTimeout";
		private const int WINDOWS_UPDATE_AU_REBOOT_LAUNCH_TIMEOUT_DEFAULT_VALUE			= 60;

		private const string WINDOWS_UPDATE_AU_REBOOT_LAUNCH_TIMEOUT_ENABLED				= "RebootLaunchTimeoutEnabled";
		private const int WINDOWS_UPDATE_AU_REBOOT_LAUNCH_TIMEOUT_ENABLED_DEFAULT_VALUE		= 1;

		private const string WINDOWS_UPDATE_AU_REBOOT_WARNING_TIMEOUT					= "RebootWarningTimeout";
		private const int WINDOWS_UPDATE_AU_REBOOT_WARNING_TIMEOUT_DEFAULT_VALUE		= 30;

		private const string WINDOWS_UPDATE_AU_REBOOT_WARNING_TIMEOUT_ENABLED			= "RebootWarningTimeoutEnabled";
		private const int WINDOWS_UPDATE_AU_REBOOT_WARNING_TIMEOUT_ENABLED_DEFAULT_VALUE	= 0;

		private const string WINDOWS_UPDATE_AU_RESCHEDULE_WAIT_TIME						= "RescheduleWaitTime";
		private const int WINDOWS_UPDATE_AU_RESCHEDULE_WAIT_TIME_DEFAULT_VALUE 			= 60;

		private const string WINDOWS_UPDATE_AU_RESCHEDULE_WAIT_TIME_ENABLED				= "RescheduleWaitTimeEnabled";
		private const int WINDOWS_UPDATE_AU_RESCHEDULE_WAIT_TIME_ENABLED_DEFAULT_VALUE	= 0;

		/// <summary>
		/// Returns true as soon as a drivers folder exists on the system drive; otherwise it needs
		/// both WORKFLOW_KEY under HKLM and the ARAXIHOME environment variable. If systemdrive is
		/// unset, null concatenates as empty and the check falls to "\drivers" on the current
		/// drive.
		/// </summary>
		public static bool ConfirmPrinergyServer()
		{
			string systemDrive = Environment.GetEnvironmentVariable(SYSTEM_DRIVE);
			DirectoryInfo prinergyWorkflow = new DirectoryInfo(systemDrive + PRINERGY_SYS);
			if (prinergyWorkflow.Exists) return true;

			RegistryKey prinergyKey = Registry.LocalMachine;
			prinergyKey = prinergyKey.OpenSubKey(WORKFLOW_KEY);
			if (prinergyKey == null) return false;

			return (Environment.GetEnvironmentVariable(ARAXI_ENVIRONMENT) != null);
		}

		/// <summary>
		/// For true: UseWUServer 1, NoAutoUpdate 0, AUOptions deleted, then server, target group
		/// and the fixed AU defaults. For false: UseWUServer 0, NoAutoUpdate 0, AUOptions set to 3,
		/// and the server values already stored stay in place.
		/// </summary>
		public static void EnableWSUSUse(bool enabled)
		{
			SetUseWUServer(enabled);
			SetAutoUpdateState(true); // Automatic updates cannot be disabled when use WSUS is disabled in wup UI
			SetAUOptions(!enabled);
			if (enabled)
			{
				// The InSite group is checked first, so a machine that has INSITE_KEY gets that
				// group even if it also passes ConfirmPrinergyServer.
				string targetGroup = ConfirmInsiteServer() ? WINDOWS_UPDATE_INSITE_TARGETGROUP : WINDOWS_UPDATE_PRINERGY_TARGETGROUP;
				SetWUSServer(VELNETO_WSUS_SERVER, targetGroup);

				SetLocalMachineIntKey(WINDOWS_UPDATE_KEY, WINDOWS_UPDATE_ELEVATE_NON_ADMINS, WINDOWS_UPDATE_ELEVATE_NON_ADMINS_DEFAULT_VALUE);
				SetLocalMachineIntKey(WINDOWS_UPDATE_AU_KEY, WINDOWS_UPDATE_AU_AUTO_INSTALL_MINOR_UPDATES, WINDOWS_UPDATE_AU_AUTO_INSTALL_MINOR_UPDATES_DEFAULT_VALUE);
				SetLocalMachineIntKey(WINDOWS_UPDATE_AU_KEY, WINDOWS_UPDATE_AU_NO_AUTO_REBOOT, WINDOWS_UPDATE_AU_NO_AUTO_REBOOT_DEFAULT_VALUE);
				SetLocalMachineIntKey(WINDOWS_UPDATE_AU_KEY, WINDOWS_UPDATE_AU_DETECTION_FREQUENCY, WINDOWS_UPDATE_AU_DETECTION_FREQUENCY_DEFAULT_VALUE);
				SetLocalMachineIntKey(WINDOWS_UPDATE_AU_KEY, WINDOWS_UPDATE_AU_DETECTION_FREQUENCY_ENABLED, WINDOWS_UPDATE_AU_DETECTION_FREQUENCY_ENABLED_DEFAULT_VALUE);
				SetLocalMachineIntKey(WINDOWS_UPDATE_AU_KEY, WINDOWS_UPDATE_AU_REBOOT_LAUNCH_TIMEOUT, WINDOWS_UPDATE_AU_REBOOT_LAUNCH_TIMEOUT_DEFAULT_VALUE);
				SetLocalMachineIntKey(WINDOWS_UPDATE_AU_KEY, WINDOWS_UPDATE_AU_REBOOT_LAUNCH_TIMEOUT_ENABLED, WINDOWS_UPDATE_AU_REBOOT_LAUNCH_TIMEOUT_ENABLED_DEFAULT_VALUE);
				SetLocalMachineIntKey(WINDOWS_UPDATE_AU_KEY, WINDOWS_UPDATE_AU_REBOOT_WARNING_TIMEOUT, WINDOWS_UPDATE_AU_REBOOT_WARNING_TIMEOUT_DEFAULT_VALUE);
				SetLocalMachineIntKey(WINDOWS_UPDATE_AU_KEY, WINDOWS_UPDATE_AU_REBOOT_WARNING_TIMEOUT_ENABLED, WINDOWS_UPDATE_AU_REBOOT_WARNING_TIMEOUT_ENABLED_DEFAULT_VALUE);
				SetLocalMachineIntKey(WINDOWS_UPDATE_AU_KEY, WINDOWS_UPDATE_AU_RESCHEDULE_WAIT_TIME, WINDOWS_UPDATE_AU_RESCHEDULE_WAIT_TIME_DEFAULT_VALUE);
				SetLocalMachineIntKey(WINDOWS_UPDATE_AU_KEY, WINDOWS_UPDATE_AU_RESCHEDULE_WAIT_TIME_ENABLED, WINDOWS_UPDATE_AU_RESCHEDULE_WAIT_TIME_ENABLED_DEFAULT_VALUE);
			}
		}

		/// <summary>
		/// Only the presence of the key is tested, not any value in it.
		/// </summary>
		public static bool ConfirmInsiteServer()
		{
			RegistryKey insiteKey = Registry.LocalMachine;
			insiteKey = insiteKey.OpenSubKey(INSITE_KEY);

			return (insiteKey != null);
		}

		/// <summary>
		/// Example: UseWUServer 1, WUServer equal to VELNETO_WSUS_SERVER and TargetGroup "InSite
		/// Servers" gives velneto_wsus_insite. The same server with no group, or with another
		/// group, gives not_velneto.
		/// </summary>
		public static UpdateMode GetUpdateMode()
		{
			if (!UsesWUS()) return UpdateMode.not_velneto;

			string server = GetWindowsUpdateValue(WINDOWS_UPDATE_WUSERVER_KEY);
			// A blank or whitespace-only server counts as no server at all.
			if (server == null || server.Trim().Length < 1) return UpdateMode.not_velneto;
			// Equals is exact and case-sensitive, so a trailing slash or a change of case makes
			// the SUS server fall through to the target group checks.
			if (server.Equals(VELNETO_SUS_SERVER)) return UpdateMode.velneto_sus;

			string targetGroup = GetWindowsUpdateValue(WINDOWS_UPDATE_TARGETGROUP_KEY);
			if (targetGroup != null)
			{
				if (targetGroup.Equals(WINDOWS_UPDATE_PRINERGY_TARGETGROUP)) return UpdateMode.velneto_wsus_prinergy;
				if (targetGroup.Equals(WINDOWS_UPDATE_INSITE_TARGETGROUP))   return UpdateMode.velneto_wsus_insite;
			}

			return UpdateMode.not_velneto;
		}

		/// <summary>
		/// True only when the AU key holds UseWUServer equal to 1 and the WindowsUpdate key also
		/// has a WUServer value; a missing key or value gives false.
		/// </summary>
		private static bool UsesWUS()
		{
			RegistryKey windowsUpdateKey = Registry.LocalMachine;
			windowsUpdateKey = windowsUpdateKey.OpenSubKey(WINDOWS_UPDATE_AU_KEY);
			if (windowsUpdateKey != null)
			{
				object usesWUS = windowsUpdateKey.GetValue(WINDOWS_UPDATE_AU_USEWUSERVER_KEY);
				if (usesWUS == null) return false;
				if ((int) usesWUS != 1) return false;
				if (windowsUpdateKey != null)
				{
					return (GetWindowsUpdateValue(WINDOWS_UPDATE_WUSERVER_KEY) != null);
				}
			}
			return false;
		}

		/// <summary>
		/// NoAutoUpdate stores the inverse of the flag: enabled writes 0 and disabled writes 1.
		/// </summary>
		public static void SetAutoUpdateState(bool enabled)
		{
			SetLocalMachineIntKey(WINDOWS_UPDATE_AU_KEY, WINDOWS_UPDATE_AU_AUDISABLED_KEY, (enabled) ? 0 : 1);
		}

		/// <summary>
		/// Returns the raw NoAutoUpdate value, so 0 means updates are on, 1 means off, and -1 means
		/// the key or value is absent.
		/// </summary>
		public static int GetAutoUpdateState()
		{
			return GetLocalMachineIntKey (WINDOWS_UPDATE_AU_KEY, WINDOWS_UPDATE_AU_AUDISABLED_KEY);
		}

		/// <summary>
		/// Reads a named value from the WindowsUpdate policy key; null covers both a missing key
		/// and a missing value.
		/// </summary>
		private static string GetWindowsUpdateValue(string key)
		{
			RegistryKey windowsUpdateKey = Registry.LocalMachine;
			windowsUpdateKey = windowsUpdateKey.OpenSubKey(WINDOWS_UPDATE_KEY);
			if (windowsUpdateKey != null)
			{
				object value = windowsUpdateKey.GetValue(key);
				return (value == null) ? null : (string) value;
			}
			return null;
		}

		/// <summary>
		/// Creates the policy key if it is missing. A null group sets TargetGroupEnabled to 0 but
		/// leaves any TargetGroup already stored.
		/// </summary>
		public static void SetWUSServer(string WUSServerName, string targetGroup)
		{
			RegistryKey windowsUpdateKey = Registry.LocalMachine;
			windowsUpdateKey = windowsUpdateKey.OpenSubKey(WINDOWS_UPDATE_KEY, true);
			if (windowsUpdateKey == null) windowsUpdateKey= Registry.LocalMachine.CreateSubKey(WINDOWS_UPDATE_KEY);

			windowsUpdateKey.SetValue(WINDOWS_UPDATE_WUSERVER_KEY, WUSServerName);
			windowsUpdateKey.SetValue(WINDOWS_UPDATE_WUSTATUSSERVER_KEY, WUSServerName);

			if (targetGroup != null)
			{
				windowsUpdateKey.SetValue(WINDOWS_UPDATE_TARGETGROUP_KEY, targetGroup);
				windowsUpdateKey.SetValue(WINDOWS_UPDATE_TARGETGROUPENABLED_KEY, 1);
			}
			else windowsUpdateKey.SetValue(WINDOWS_UPDATE_TARGETGROUPENABLED_KEY, 0);
		}

		/// <summary>
		/// Checks the current process token for the built-in Administrators role.
		/// </summary>
		public static bool IsAdmin()
		{
			WindowsIdentity currentWindowsUser = WindowsIdentity.GetCurrent();
			WindowsPrincipal currentWindowsPrincipal = new WindowsPrincipal(currentWindowsUser);
			return currentWindowsPrincipal.IsInRole(WindowsBuiltInRole.Administrator);
		}

		public static void SetUseWUServer(bool enabled)
		{
			SetLocalMachineIntKey (WINDOWS_UPDATE_AU_KEY, WINDOWS_UPDATE_AU_USEWUSERVER_KEY, (enabled) ? 1 : 0);
		}

		/// <summary>
		/// True deletes AUOptions, and a missing value raises no error because of the false
		/// argument; false writes the integer 3.
		/// </summary>
		public static void SetAUOptions (bool enabled)
		{
			RegistryKey windowsUpdateAUKey = Registry.LocalMachine;
			windowsUpdateAUKey = windowsUpdateAUKey.OpenSubKey(WINDOWS_UPDATE_AU_KEY, true);
			if (windowsUpdateAUKey == null) windowsUpdateAUKey= Registry.LocalMachine.CreateSubKey(WINDOWS_UPDATE_AU_KEY);
			if (enabled) windowsUpdateAUKey.DeleteValue (WINDOWS_UPDATE_AU_AUOPTIONS_KEY, false);
			else windowsUpdateAUKey.SetValue (WINDOWS_UPDATE_AU_AUOPTIONS_KEY, 3);
		}

		/// <summary>
		/// Opens the HKLM subkey for writing or creates it, then stores the int as a DWORD,
		/// replacing any value of that name.
		/// </summary>
		public static void SetLocalMachineIntKey(string key, string name, int regValue)
		{
			RegistryKey myKey = Registry.LocalMachine;
			myKey = myKey.OpenSubKey(key, true);
			if (myKey == null) myKey = Registry.LocalMachine.CreateSubKey(key);
			myKey.SetValue(name, regValue);
		}

		/// <summary>
		/// Returns -1 when either the key or the named value is missing, so callers can tell
		/// "unset" from a stored 0.
		/// </summary>
		public static int GetLocalMachineIntKey(string key, string name)
		{
			RegistryKey localMachineKey = Registry.LocalMachine;
			localMachineKey = localMachineKey.OpenSubKey(key);
			if (localMachineKey != null)
			{
				object value = localMachineKey.GetValue(name);
				return (value == null) ? -1 : (int) value;
			}
			return -1;
		}

		/// <summary>
		/// Debugging methods.
		/// </summary>
		public class Debug
		{
			/// <summary>
			/// Created on the first Write and kept for every later call; the relative path puts the
			/// file in the process's current directory.
			/// </summary>
			private static FileInfo _debugFile;

			public static void Write(string text)
			{
				// Lazy create of file object.
				if (_debugFile == null)
					_debugFile = new FileInfo(@".\debug.txt");

				StreamWriter sw = null;

				try
				{
					// Appends to the file, creating it if needed, so each call adds one
					// timestamped line and keeps earlier ones.
					sw = _debugFile.AppendText();

					sw.WriteLine(DateTime.Now + " : " + text);
				}
				catch 
				{ 
					//Do nothing.
				}
				finally
				{
					// Closing in finally releases the file even when writing fails, since the
					// catch above swallows every exception.
					if (sw != null)
						sw.Close();
				}
			}
		}
	}

	/// <summary>
	/// Results of GetUpdateMode; not_velneto covers every case where WSUS is off or neither the
	/// server nor the target group matches.
	/// </summary>
	public enum UpdateMode
	{
		not_velneto,
		velneto_sus,
		velneto_wsus_prinergy,
		velneto_wsus_insite
	};
}
