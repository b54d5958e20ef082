/*
 * Removes a hidden ClickOnce installation of the product: it imports uninstall records from the QA
 * and production XML files in the product's uninstall root, uninstalls with the matching cluster
 * type, deletes that root, and removes firewall rules for administrators only. Any failure is
 * logged, and Run still returns 0.
 */
using System;
using System.IO;
using Updater.Log;
using Updater.Manifest;
using Updater.Utility;
using Updater.Prerequsites;

namespace Updater
{
    public class RemoveClickOnceController
    {   
        private InstallationProgress _installationProgress;

        public RemoveClickOnceController(InstallationProgress installationProgress)
        {
            _installationProgress = installationProgress;
        }

        public int Run(string product)
        {
            try
            {
                Logger.Info("Checking for hidden clickonce applications.");

                string path = ManifestHelper.UninstallClickOnceRootDirectory(product);

                UninstallClickonce unInstaller = new UninstallClickonce(_installationProgress);

                // Stays QA unless the production file exists; with both files present both are
                // imported and Prod is used, and with neither the uninstall still runs as QA.
                string clusterType = "QA";

                //1. Look for QA File Structure
                string uninstallQaFile = Path.Combine(path, "uninstallQa.xml");
                Logger.Info("Looking for QA hidden clickonce install at {0}.", uninstallQaFile);
                if (File.Exists(uninstallQaFile))
                {
                    Logger.Info("Importing QA clickonce hidden information.");

                    unInstaller.ImportUninstallInformation(uninstallQaFile);
                }

                //2. Look for Production File Structure
                string uninstallProdFile = Path.Combine(path, "uninstallProd.xml");
                Logger.Info("Looking for Production hidden clickonce install at {0}.", uninstallProdFile);
                if (File.Exists(uninstallProdFile))
                {
                    Logger.Info("Importing Production clickonce hidden information.");

                    unInstaller.ImportUninstallInformation(uninstallProdFile);
                    clusterType = "Prod";
                }

                // 3. Remove clickonce components
                Logger.Info("Starting uninstall");   
                unInstaller.UninstallMinerexOne(clusterType);
                Logger.Info("Completed uninstall");

                Logger.Info("Deleting {0}", path);

                // Deleted only after both files were imported, since they live inside this folder.
                FileHelper.DeleteDirectory(path);

                // A separate try, so a firewall failure is logged on its own after the uninstall
                // has already finished.
                try
                {
                    //  REMOVE FIREWALL RULES
                    if (PrerequisiteUtility.IsAdminUser)
                    {
                        Logger.Info("Administrator User. Calling FirewallRules methods.");

                        FirewallRules.UnregisterFirewallRules();
                    }
                    else
                    {
                        Logger.Warn("Business User. FirewallRules methods are Not called.");
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, "RemoveClickOnceController.Run");
                }

            }
            catch (Exception e)
            {
                Logger.Error(e, "Exception in RemoveClickOnceController.Run");
            }

            return 0;
        }
    }
}
