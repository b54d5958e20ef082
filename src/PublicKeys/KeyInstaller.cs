/*
 * Copies three certificates embedded as manifest resources into the temp folder, loads each one
 * from its file, adds it to the TrustedPublisher store, and then deletes the file.
 * InstallCertificates installs them in a fixed order. The store belongs to the current user unless
 * PrerequisiteUtility reports an admin user, in which case the machine store is used.
 */
namespace Updater.PublicKeys
{
  using System;
  using System.IO;
  using System.Reflection;
  using System.Security.Cryptography.X509Certificates;

  using Updater.Log;
  using Updater.Prerequsites;

  internal class KeyInstaller
  {
    private const string NewCertificate2016Name = "MinerexCalleria2016.cer";
    private const string NewCertificate2016ResourceName = "MinerexOneWebInstall.PublicKeys.MinerexCalleria2016.cer";

    private const string NewCertificateName = "MinerexCalleria.cer";
    private const string NewCertificateResourceName = "MinerexOneWebInstall.PublicKeys.MinerexCalleria.cer";

    private const string Bankok2012CertificateName = "bangkokcodesigning2012.cer";
    private const string Bankok2012CertificateResourceName = "MinerexOneWebInstall.PublicKeys.bangkokcodesigning2012.cer";

    public void InstallCertificates()
    {
      try
      {
        // Each call catches and logs its own exceptions, so a failed certificate does not stop the
        // later ones.
        this.InstallCertificateFromResourceStream(NewCertificateResourceName, NewCertificateName);
        this.InstallCertificateFromResourceStream(Bankok2012CertificateResourceName, Bankok2012CertificateName);
        this.InstallCertificateFromResourceStream(NewCertificate2016ResourceName, NewCertificate2016Name);
      }
      catch (Exception ex)
      {
        Logger.Error(ex, ex.Message);
      }
    }

    private void InstallCertificateFromResourceStream(string resourceName, string fileName)
    {
      try
      {
        string certificatePath = Path.Combine(Path.GetTempPath(), fileName);
        Logger.Info("Start installing certificate: " + certificatePath);

        // A missing resource gives a null stream, which makes CopyStream throw into the catch
        // below, skipping the store steps and the delete.
        using (Stream resourceStream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
        {
          Logger.Info("Found certificate resource " + resourceName);
          // File.Create overwrites any file of the same name already in the temp folder.
          using (var certificateFileStream = File.Create(certificatePath))
          {
            Logger.Info("Start writing certificate to disk: " + certificatePath);
            CopyStream(resourceStream, certificateFileStream);
            Logger.Info("Finished writing certificate to disk: " + certificatePath);
          }
        }

        // Use CurrentUser location as non admin user
        StoreLocation storeLocation = StoreLocation.CurrentUser;
        if (PrerequisiteUtility.IsAdminUser)
        {
          // Use LocalMachine location as admin user
          Logger.Info("Install certificate in StoreLocation.LocalMachine the user is an admin user");
          storeLocation = StoreLocation.LocalMachine;
        }

        Logger.Info("Opening StoreName.TrustedPublisher " + storeLocation.ToString());
        var certStore = new X509Store(StoreName.TrustedPublisher, storeLocation);
        // ReadWrite is required for Add.
        certStore.Open(OpenFlags.ReadWrite);
        Logger.Info("StoreName.TrustedPublisher opened");

        Logger.Info("Initializing certificate: " + certificatePath);
        // This reads the file written above, so the file stream has to be closed first, which the
        // using blocks ensure.
        var certificate = new X509Certificate2(certificatePath);
        Logger.Info("Adding certificate: " + certificatePath);
        certStore.Add(certificate);
        Logger.Info("Certificate added: " + certificatePath);

        certStore.Close();
        Logger.Info("Closing StoreName.TrustedPublisher " + storeLocation.ToString());

        // This is skipped if any earlier step throws.
        File.Delete(certificatePath);
      }
      catch (Exception ex)
      {
        Logger.Error(ex, ex.Message);
      }
    }

    /// <summary>
    /// Copies in 8 KB chunks until Read returns 0; for example, 20,000 bytes are written as 8192,
    /// 8192 and 3616.
    /// </summary>
    private static void CopyStream(Stream input, Stream output)
    {
      byte[] buffer = new byte[8 * 1024];
      int bytesRead;
      while ((bytesRead = input.Read(buffer, 0, buffer.Length)) > 0)
      {
        output.Write(buffer, 0, bytesRead);
      }
    }
  }
}
