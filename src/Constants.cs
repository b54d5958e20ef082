/*
 * Holds the installer's string and number constants: folder and file names, executable and process
 * names, registry key names, user-facing messages and the web addresses of the QA and production
 * services. Most come in pairs that code chooses between, either by environment (the _QA suffix
 * versus none) or by install layout (the Before6Dot2 and After6Dot2 suffixes, or old versus new
 * names). The class is internal, so only this assembly can read them.
 */
namespace Updater
{
    internal class Constants
    {
		/// <summary>
		/// Folder names for the layout marked Before6Dot2; each has an After6Dot2 counterpart
		/// below, and each T1LogDirectory path starts with the first two names of its own set.
		/// </summary>
		public const string MinerexCalleriaDirectoryNameBefore6Dot2 = "Minerex Calleria";
		public const string MinerexOneDirectoryNameBefore6Dot2 = "Minerex ONE 5.0";
		public const string MinerexOneThomletDirectoryNameBefore6Dot2 = "Minerex ONE 5.0 Thomlet";

        public const string MinerexCalleriaDirectoryNameAfter6Dot2 = "Minerex ONE Data";
		public const string MinerexOneDirectoryNameAfter6Dot2 = "Minerex ONE";
		public const string MinerexOneThomletDirectoryNameAfter6Dot2 = "Minerex ONE Thomlet";

		public const string RDCDirectoryName = "RDC";
		public const string TopLevelApplicationDirectory = "MELTANO Wealth";
		public const string ApplicationInstallDirectory = "Install";
		public const string LogFile = "installation.log";
        /// <summary>
        /// Written in the "/name" form that CommandLineSwitchUtility recognises; "s" is the
        /// abbreviation CommandLineSwitches accepts for silent.
        /// </summary>
        public const string SilentSwitch = "/s";
        public const string UninstallSwitch = "/uninstall";
        public const string MinerexProcessName = "Minerex One 5.0";
        public const string MeltanoProcessName = "MELTANO ONE";
		public const int ProcessWaitTime = 120000;

        //platform URL's
        public const string LogonPageUrl_QA = @"https://login.qa.product.example/Security.DirectoryServices/2006-10-13/Web.StandAlone/Login.aspx?brandname=clickonce&target=https://login.qa.product.example/Security.DirectoryServices/2006-10-13/Web.StandAlone/T1LoginCompleted.htm";
        public const string LogonPageCookieDomain_QA = "https://login.qa.product.example/";
        public const string SuccessPageUrl_QA = @"https://install.qa.product.example/SmartOneFullDeploy/install/complete.html?installer=1";
        public const string LocatePackageUrl_QA = "https://install.qa.product.example/SmartOneFullDeploy/LocatePackage.aspx";
        /// <summary>
        /// Production counterparts of the QA addresses above; FreshInstallWizard picks these for
        /// any Environment other than exactly "QA", including the default "Prod".
        /// </summary>
        public const string LogonPageUrl = @"https://login.product.example/Security.DirectoryServices/2006-10-13/Web.StandAlone/Login.aspx?brandname=clickonce&target=https://login.product.example/Security.DirectoryServices/2006-10-13/Web.StandAlone/T1LoginCompleted.htm";
        public const string LogonPageCookieDomain = "https://login.product.example/";
        public const string SuccessPageUrl = @"https://install.product.example/download/SmartOneFullDeploy/install/complete.html?installer=1";
        public const string LocatePackageUrl = "https://install.product.example/download/SmartOneFullDeploy/LocatePackage.aspx";
        public const string UpdateInformationUrl = "https://www.product.example/t1";

        /// <summary>
        /// FreshInstallWizard.LogonPageCookieLegacyDomain exposes these legacy cookie domains
        /// separately from the current ones, using the same QA rule.
        /// </summary>
        public const string LogonPageCookieDomain_QA_Legacy = "https://login.legacyqa.example/";
        public const string LogonPageCookieDomain_Legacy = "https://login.legacy.example/";
        public const string HelpLinkUrl = @"https://www.product.example";
        /// <summary>
        /// Each download address pairs with a Name constant; FreshInstallWizard.DownloadAndInstall
        /// saves the file under that name in a new temporary folder and runs it.
        /// </summary>
        public const string VCPlus2015RedistributableUrl = "https://download.microsoft.com/download/6/A/A/6AA4EDFF-645B-48C5-81CC-ED5963AEAD48/vc_redist.x86.exe";
		public const string VCPlus2015RedistributableName = "vc_redist.x86.exe";
		public const string DotNet48Url = "https://dotnet.microsoft.com/en-us/download/dotnet-framework/thank-you/net48-offline-installer";
		public const string DotNet48Name = "ndp48-x86-x64-allos-enu.exe";

		public const string ApplicationFiles = "Application Files";
		public const string PackageDirectory = "Packages";
		public const string UninstallClickOnceDirectory = "UninstallClickOnce";
		public const string BrandingDirectory = "Branding";
		public const string ApplicationIconFile = "app.ico";
		public const string InstallDateFile = "InstallationDate.txt";

		/// <summary>
		/// These three are absolute paths with a fixed drive, unlike the log and package
		/// directories below, which carry no root.
		/// </summary>
		public const string LatestHybridInstallDir = @"C:\ProgramData\MELTANO Wealth Install";
		public const string T1SmartInstallDir = @"C:\ProgramData\T1SmartInstall";
		public const string TRSmartInstallDir = @"C:\ProgramData\TRSmartInstall";

		public const string T1LogDirectoryBefore6Dot2 = @"Minerex Calleria\Minerex ONE 5.0\Logs\Install";
		public const string T1LogDirectoryAfter6Dot2 = @"Minerex ONE Data\Minerex ONE\Logs\Install";
		public const string InstallLogDirectory = @"MELTANO Wealth\Data\Framework\Logs\Install";
		public const string latestLocalPackageDir = @"MELTANO Wealth\Install\Packages";

		/// <summary>
		/// Each message uses "\n" for its line break and pairs with a Caption constant, one pair
		/// for each application that must be closed before installing.
		/// </summary>
		public const string T1RunningNotificationMessage = "An instance of Minerex ONE is currently running.\nPlease close the instance of Minerex ONE, and try launching the installation again.";
		public const string T1RunningNotificationCaption = "Minerex ONE is running";

		public const string SSRunningNotificationMessage = "An instance of SmartStation is currently running.\nPlease close the instance of SmartStation, and try launching the installation again.";
		public const string SSRunningNotificationCaption = "SmartStation is running";
		
		public const string MeltanoRunningNotificationMessage = "An instance of MELTANO T1 is currently running.\nPlease close the instance of MELTANO T1, and try launching the installation again.";
		public const string MeltanoRunningNotificationCaption = "MELTANO T1 is running";
		
		/// <summary>
		/// File names of the restart executable under the new and old naming;
		/// RestartExeDependentFiles lists the libraries the newer one needs.
		/// </summary>
		public const string latestRestartExecutable = "MELTANO.Wealth.Framework.Restart.exe";
		public const string oldRestartExecutable = "Minerex.Financial.SmartOne.Restart.exe";

		//MELTANO T1/Minerex ONE Launcher Protocol handle key
		public const string ProtocolHandleKeyName = @"SOFTWARE\Classes\MELTANO-ONE-launcher";
		/// <summary>
		/// ProtocolHandleKeyName is this root plus one more segment, so the handler key sits
		/// directly under it.
		/// </summary>
		public const string ProtocolHandleKeyRoot = @"SOFTWARE\Classes";

		//  Uninstall reg keys
		public const string UninstallOldRegKeyAppNameInQA = "MinerexONE-QA";
		/// <summary>
		/// Uninstall key names come under both old and new naming, each with a variant ending in
		/// "-QA" for the QA environment and one for production.
		/// </summary>
		public const string UninstallOldRegKeyAppNameInProd = "MinerexONE";
		public const string UninstallNewRegKeyAppNameInQA = "MELTANO ONE-QA";
		public const string UninstallNewRegKeyAppNameInProd = "MELTANO ONE";

		// assigned to all SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\XXXX --> DisplayName i.e keynames
		public const string oldDisplayName = "Minerex ONE";
		public const string newExecutableName = "MELTANO ONE";
		public const string displayName = "MELTANO T1";
		public const string meltanoWealth="MELTANO Wealth";


		//Files on which MELTANO.Wealth.Framework.Restart.exe depend
		public static string[] RestartExeDependentFiles = new string[] {    "CoreServices.Core.Logging.Common.dll",
																			"CoreServices.Framework.Security.CoreInterfaces.dll",
																			"CoreServices.Logging.LoggingInterface.dll",
																			"CoreServices.Logging.LoggingInterfaceConstants.dll",
																			"CoreServices.Logging.MessageSchema.dll",
																			"CoreServices.RsaServerToServer.Token.dll",
																			"CoreServices.TraLogViewer.Entities.dll",
																			"MELTANO.Wealth.Container.ClientSpecificConfigs.dll",
																			"MELTANO.Wealth.Container.ClientSpecificConfigs.XmlSerializers.dll",
																			"MELTANO.Wealth.Container.Common.Interfaces.dll",
																			"MELTANO.Wealth.SessionManager.Interfaces.dll"};

	}
}
