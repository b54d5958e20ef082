/*
 * Turns the updater's command-line array into read-only settings, using CommandLineSwitchUtility
 * for every lookup. Parse is the only place the properties are set. With no arguments it selects a
 * fresh install that launches afterwards in the "Prod" environment. Otherwise it prints help if
 * asked, then runs FindCommand and FindOptions in that order, so a cleanup switch read in the
 * options step overrides whatever command FindCommand chose.
 */
using System;
using Updater.Log;

namespace Updater
{
	public class CommandLineSwitches
	{
		public UpdateCommand UpdateCommand { get; private set; }

		public string Target { get; private set; }

		public bool Silent { get; private set; }

		public bool Launch { get; private set; }

		public bool ClickOnceUpgrade { get; private set; }

		public string Environment { get; private set; }

		public bool OpenPipe { get; private set; }

		public string Pipe { get; private set; }

		public bool CheckServerForUpdate { get; private set; }

		public bool UpdateLocationSet { get; private set; }

		public string UpdateLocation { get; private set; }

		public string ProductId { get; private set; }

		public string BrandName { get; private set; }

		public string SessionToken { get; private set; }

		public bool ForceTsa { get; private set; }

		public void Parse(string[] args)
		{
			// An empty or null array skips all switch parsing, so Launch is true here, while with
			// arguments it depends on "/launch".
			if (args == null || args.Length == 0)
			{
				//Launched without valid parameters - Server install
				UpdateCommand = UpdateCommand.FreshInstall;
				Launch = true; //launch the server install form
				SetEnvironment();
				SetSsoBrand();
				return;
			}

			// FindSwitchValue returns "" rather than null for a bare "/?" or "/help", so this
			// tests only presence; parsing continues after the help text.
			if (CommandLineSwitchUtility.FindSwitchValue(args, "help", "?") != null)
			{
				Console.WriteLine("Updater: Help Requested.");
				ShowHelp();
			}

			FindCommand(args);
			FindOptions(args);
		}

		private void FindCommand(string[] args)
		{
			//install command!
			UpdateCommand = UpdateCommand.FreshInstall;
			// FreshInstall stays when no command switch carries a non-empty value; a bare
			// "/install" with nothing after it does not change the command.
			var installTarget = CommandLineSwitchUtility.FindSwitchValue(args, "install", "i", string.Empty);
			if (string.IsNullOrEmpty(installTarget) == false)
			{
				UpdateCommand = UpdateCommand.Install;
				Target = installTarget;
			}

			var uninstallTarget = CommandLineSwitchUtility.FindSwitchValue(args, "uninstall", "u", string.Empty);
			if (string.IsNullOrEmpty(uninstallTarget) == false)
			{
				UpdateCommand = UpdateCommand.Uninstall;
				Target = uninstallTarget;
			}

			// The checks run install, uninstall, upgrade, so a later match overwrites an earlier
			// one: "/install A /upgrade B" ends as Upgrade with Target "B".
			var upgradeTarget = CommandLineSwitchUtility.FindSwitchValue(args, "upgrade", "ug", string.Empty);
			if (string.IsNullOrEmpty(upgradeTarget) == false)
			{
				UpdateCommand = UpdateCommand.Upgrade;
				Target = upgradeTarget;
			}
		}

		private void FindOptions(string[] args)
		{
			Silent = CommandLineSwitchUtility.FindSwitch(args, "silent", "s");
			ClickOnceUpgrade = CommandLineSwitchUtility.FindSwitch(args, "clickonce", "c");
			Launch = CommandLineSwitchUtility.FindSwitch(args, "launch", "lau");

			var env = CommandLineSwitchUtility.FindSwitchValue(args, "env", "e", string.Empty);
			// An absent "/env" leaves "" and SetEnvironment then stores "Prod". FreshInstallWizard
			// compares this value with "QA" using ordinary string equality, so only that exact
			// spelling selects the QA addresses.
			Environment = env;
			SetEnvironment();

			CheckServerForUpdate = CommandLineSwitchUtility.FindSwitch(args, "checkserver", "cs");

			var removeClickOnceTarget = CommandLineSwitchUtility.FindSwitchValue(args, "cleanupclickonce", "cco", string.Empty);
			if (string.IsNullOrEmpty(removeClickOnceTarget) == false)
			{
				// This runs after FindCommand, so it replaces any install, uninstall or upgrade
				// command and forces Silent even without "/silent".
				UpdateCommand = UpdateCommand.RemoveClickOnce;
				Target = removeClickOnceTarget;
				Silent = true;
			}

			// The full name and the abbreviation are both "pipe", so only that spelling matches.
			var pipeName = CommandLineSwitchUtility.FindSwitchValue(args, "pipe", "pipe", string.Empty);
			if (string.IsNullOrEmpty(pipeName) == false)
			{
				OpenPipe = true;
				Pipe = pipeName;
			}

			var location = CommandLineSwitchUtility.FindSwitchValue(args, "location", "l", string.Empty);
			if (string.IsNullOrEmpty(location) == false)
			{
				// UpdateLocationSet records that a non-empty location was given; otherwise
				// UpdateLocation stays null.
				UpdateLocationSet = true;
				UpdateLocation = location;
			}

			// ProductId, BrandName and SessionToken keep their null default when their switch is
			// missing or has an empty value.
			var productId = CommandLineSwitchUtility.FindSwitchValue(args, "productid", "id", string.Empty);
			if (string.IsNullOrEmpty(productId) == false)
			{
				ProductId = productId;
			}

			var brandName = CommandLineSwitchUtility.FindSwitchValue(args, "brand", "bn", string.Empty);
			if (string.IsNullOrEmpty(brandName) == false)
			{
				BrandName = brandName;
			}

			SetSsoBrand();

			var token = CommandLineSwitchUtility.FindSwitchValue(args, "token", "t", string.Empty);
			if (string.IsNullOrEmpty(token) == false)
			{
				SessionToken = token;
			}

			// Matching ignores case, so "/forcetsa" and "/tsa" both set this.
			ForceTsa = CommandLineSwitchUtility.FindSwitch(args, "forceTsa", "tsa");
		}

		private void SetEnvironment()
		{
			// Fills in only a null or empty value and does not check it against any known names.
			if (string.IsNullOrEmpty(Environment))
			{
				Environment = "Prod";
			}
		}

		private void SetSsoBrand()
		{

		}

		public void ShowHelp()
		{
			Console.WriteLine("Usage: Updater.exe command [OPTS]");
			Console.WriteLine("    Manages MELTANO T1 packages");
			Console.WriteLine("Commands");
			Console.WriteLine("    install - Install meltano t1 using the package in the specified directory");
			Console.WriteLine("    uninstall - Uninstall the app that is installed in the same directory as this exe");
			Console.WriteLine("    upgrade - Upgrade the app that is installed in the same directory as this exe");
			Console.WriteLine("    cleanupclickonce - Remove any old clickonce installs");
			Console.WriteLine("Options");
			Console.WriteLine("    /silent - Don't display UI");
			Console.WriteLine("    /clickonce - Click once upgrade");
			Console.WriteLine("    /pipe <name> - Pipe name for remoting status updates");
			Console.WriteLine("    /checkserver - If a local install and the upgrade isn't found then check the server");
			Console.WriteLine("    /location <location> - Look in a specific location for the upgrade package");
			Console.WriteLine("    /brand <brand name> - Brand name");
			Console.WriteLine("    /productid <id> - Product id");
			Console.WriteLine("    /token <session token> - Session token");
			Console.WriteLine("    /env Prod|QA");
			Console.WriteLine("    /launch - Launch installed program when complete");
			Console.WriteLine("    /tsa - If this is a SSO installer force the TSA logon page to be shown.");
		}
	}
}
