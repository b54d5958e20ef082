/*
 * Downloads an installation package: first its manifest into the temp folder, then a copy of that
 * manifest into a package directory named from the manifest, then the base package and, if the
 * manifest calls for it, the brand package beside it. The Download overloads run this
 * synchronously. BeginDownload runs it on a pool thread and raises DownloadComplete with the
 * result and the manifest path. Each file is streamed in chunks through a WebRequest, and after a
 * read error the stream is reopened with a byte range. When a bytes-per-second limit is set,
 * Throttling sleeps between chunks. Progress goes to InstallationProgress and RemoteStatus.
 */
using System;
using System.IO;
using System.Net; 
using System.Net.Cache;
using System.Runtime.InteropServices;
using System.Runtime.Remoting.Messaging; 
using System.Text;
using System.Threading;
using Updater.Log;
using Updater.Manifest;
using Updater.Remoting;
using Updater.Win32;

namespace Updater.Utility
{
    public class PackageDownloader
    {
        private InstallationProgress _installationProgress;
        private RemoteStatus _remoteStatus;
        /// <summary>
        /// Matches the private Download(string, Version), so BeginInvoke can run it on a pool
        /// thread; EndDownload casts AsyncDelegate back to this type to call EndInvoke.
        /// </summary>
        private delegate bool AsyncDownloadCaller(string packageLocation, Version version);
        /// <summary>
        /// Reset once per Download call before the base package and not per file, so the totals
        /// sent to RemoteStatus keep growing across the base and brand packages.
        /// </summary>
        private long _totalDownloadedBytes;

        /// <summary>
        /// Defines maximum speed for during download of packages
        /// </summary>
        private long _maximumBytesPerSecond;
        /// <summary>
        /// variable used to manage throttling
        /// </summary>
        private long _byteCountThrottle;

        /// <summary>
        /// debug how many times the throttling was skipped.
        /// </summary>
        private long _throttleSkipCount;

        /// <summary>
        /// Total amount of time throttled in milliseconds.
        /// </summary>
        private decimal _totalThrottleInMilliseconds;

        /// <summary>
        /// debug download speed
        /// </summary>
        private  double _elapsedSeconds;

        /// <summary>
        /// Indicates when we should start to throttle our interval
        /// </summary>
        private DateTime _startThrottle = DateTime.Now;

        /// <summary>
        /// variable used to identify download speed. 
        /// </summary>
        private DateTime _startDownload = DateTime.Now;

        /// <summary>
        /// Base sleep in milliseconds per chunk; every fifth chunk Throttling resets
        /// CurrentThrottleSleep to this before it adds the correction.
        /// </summary>
        private int InitialThrottleSleep = 85;

        /// <summary>
        /// The sleep actually applied per chunk; a value of 1 or less skips sleeping and is counted
        /// in _throttleSkipCount.
        /// </summary>
        private int CurrentThrottleSleep = 85;

        /// <summary>
        /// Indicates if network is connected and available.
        /// </summary>
        private bool _isNetworkOnline;

        protected DateTime CurrentTime
        {
            get { return DateTime.Now; }
        }

        /// <summary>
        /// Local manifest path.
        /// </summary>
        private string _packageManifest;

        [DllImport("wininet.dll",
           CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool InternetSetCookieW(string url, string
           cookieName, string cookieData);

        //Get cookies for the URL.
        //First call InternetGetCookie to get the size of the string
        //and then use StringBuilder to get the cookies 
        [DllImport("wininet.dll",
           EntryPoint = "InternetGetCookieW",
           CharSet = CharSet.Unicode)]
        public static extern bool InternetGetCookieW(string url,
           string cookieName, StringBuilder cookieData, out uint bytes);

        /// <summary>
        /// The online flag is read once here and then kept current by the two NetworkChange
        /// handlers subscribed just above it.
        /// </summary>
        public PackageDownloader(InstallationProgress installationProgress, RemoteStatus remoteStatus)
        {
            _installationProgress = installationProgress;
            _remoteStatus = remoteStatus;

             System.Net.NetworkInformation.NetworkChange.NetworkAddressChanged +=
                new System.Net.NetworkInformation.NetworkAddressChangedEventHandler(AddressChangedCallback);
            System.Net.NetworkInformation.NetworkChange.NetworkAvailabilityChanged += new
                System.Net.NetworkInformation.NetworkAvailabilityChangedEventHandler(NetworkChange_NetworkAvailabilityChanged);
            _isNetworkOnline =  System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable();
            
        }

        public event EventHandler<PackageDownloadCompleteEventArgs> DownloadComplete;

        /// <summary>
        /// The event carries the new availability directly, so no re-query is needed here.
        /// </summary>
        private void NetworkChange_NetworkAvailabilityChanged(object sender, System.Net.NetworkInformation.NetworkAvailabilityEventArgs e)
        {
            _isNetworkOnline = e.IsAvailable;
            if (!_isNetworkOnline)
            {
                Logger.Info("Network is disconnected and not available.");
            }
            else
            {
                Logger.Info("Network is now available.");
            }
        }

        /// <summary>
        /// An address change does not say whether the network is usable, so availability is queried
        /// again.
        /// </summary>
        private void AddressChangedCallback(object sender, EventArgs e)
        {
            _isNetworkOnline =  System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable();
            if (!_isNetworkOnline)
            {
                Logger.Info("Network is disconnected and not available. Network address got changed.");
            }
            else
            {
                Logger.Info("Network is now available. Network address got changed.");
            }
        }

        /// <summary>
        /// Returns at once. packageLocation is passed both as an argument and as the async state,
        /// so EndDownload can put it in the completion event.
        /// </summary>
        public void BeginDownload(string packageLocation, Version version, long maximumBytesPerSecond)
        {
            _maximumBytesPerSecond = maximumBytesPerSecond;
            AsyncDownloadCaller dcaller = new AsyncDownloadCaller(Download);
            dcaller.BeginInvoke(packageLocation, version, new AsyncCallback(EndDownload), packageLocation);
        }

        /// <summary>
        /// Runs on the pool thread when Download finishes, so DownloadComplete handlers run there
        /// too. The handler is copied to a local before the null check so an unsubscribe in between
        /// cannot make the call fail. The manifest path is null, or left over from an earlier run,
        /// when Download failed before setting it.
        /// </summary>
        private void EndDownload(IAsyncResult asyncResult)
        {
            AsyncResult result = (AsyncResult)asyncResult;
            bool success = ((AsyncDownloadCaller)result.AsyncDelegate).EndInvoke(asyncResult);
            EventHandler<PackageDownloadCompleteEventArgs> handler = DownloadComplete;
            if (null != handler)
            {
                string packageLocation = result.AsyncState as string;
                PackageDownloadCompleteEventArgs e = new PackageDownloadCompleteEventArgs(success, _packageManifest, packageLocation);
                handler.Invoke(this, e);
            }
        }

        /// <summary>
        /// Represents the local manifest path for a downloaded package.
        /// </summary>
        public string PackageManifest
        {
            get { return _packageManifest; }
            set { _packageManifest = value; }
        }

        /// <summary>
        /// Used when we have a secondary source
        /// </summary>
        public bool Download(string packageLocation, long maximumBytesPerSecond)
        {
            // The limit is stored in the field before the shared Download reads it in
            // DownloadFile; a null version means no version-based scaling of progress bytes.
            _maximumBytesPerSecond = maximumBytesPerSecond;
            Version version = null;
            return Download(packageLocation, version);
        }

        /// <summary>
        /// Used when we have a version of the deployment
        /// </summary>
        public bool Download(string packageLocation, string versionString, long maximumBytesPerSecond)
        {
            _maximumBytesPerSecond = maximumBytesPerSecond;
            Version version = null;
            // An unparsable or null versionString is ignored and the download runs with a null
            // version, exactly as in the overload above.
            try
            {
                version = new Version(versionString);
            }
            catch(Exception)
            {               
            }  
            return Download(packageLocation, version);
        }

        /// <summary>
        /// Main entry point for the package Download method
        /// </summary>
        /// <param name="packageLocation">Fully qualified path to the installation manifest</param>
        /// <returns>Indicates success of the overall download</returns>
        private bool Download(string packageLocation, Version version)
        {
            // Any exception, including one from manifest parsing or directory creation, is caught
            // below, logged, and reported as false.
            try
            {
                _installationProgress.UpdateCurrentStatus(0, "Downloading package.");
                _remoteStatus.DownloadingPackage();

                string manifestName = Path.GetFileName(packageLocation);
                string tempPath = System.IO.Path.GetTempPath();
                string packageManifestPath = packageLocation.Substring(0, packageLocation.Length - manifestName.Length);

                //Download the manifest ( \x.xml)
                if (!DownloadFile(packageManifestPath, tempPath, manifestName, -1, version))
                {
                    Logger.Error("Failed to download manifest {0} from {1} to {2}.", manifestName, packageManifestPath, tempPath);
                    return false;
                }

                //Download other files defined in the manifest
                string currentManifest = Path.Combine(tempPath, manifestName);

                InstallationManifestReader manifestReader = new InstallationManifestReader();
                InstallationManifest installationManifest = manifestReader.ReadFromXml(currentManifest);

                string packageDirectory = ManifestHelper.InstallationPackageDirectory(installationManifest);

                // The target folder is the Codebase up to its last underscore, so "Base_6.1.zip"
                // gives "Base". With no underscore idx is -1, Substring throws, and the outer
                // catch returns false.
                int idx = installationManifest.BasePackage.Codebase.LastIndexOf('_');
                string extractedTargetDir = installationManifest.BasePackage.Codebase.Substring(0, idx);
                string packageRootDirectory = packageDirectory;
                packageDirectory = Path.Combine(packageDirectory, extractedTargetDir);
                // Path.Combine returns the second path when it is rooted, and ".." segments are
                // resolved in IsWithinDirectory, so this check keeps the manifest-derived folder
                // under the package root.
                if (!IsWithinDirectory(packageRootDirectory, packageDirectory))
                {
                    Logger.Error("Package directory {0} is outside of {1}.", packageDirectory, packageRootDirectory);
                    return false;
                }

                Logger.Info("Local package directory will be {0}.", packageDirectory);

                if (!Directory.Exists(packageDirectory))
                {
                    Logger.Info("Creating local package directory {0}.", packageDirectory);
                    Directory.CreateDirectory(packageDirectory);
                }

                string mainManifest = Path.Combine(packageDirectory, manifestName);
                // Set before the copy so the completion event reports the manifest inside the
                // package directory and not the temp copy.
                _packageManifest = mainManifest;
                Logger.Info("Moving {0} to {1}.", currentManifest, mainManifest);
                // The copy overwrites any earlier manifest, and the manifest is read again from
                // this copy so the steps that follow use the file that stays with the package.
                File.Copy(currentManifest, mainManifest, true);
                
                InstallationManifestReader miManifestReader = new InstallationManifestReader();
                installationManifest = miManifestReader.ReadFromXml(mainManifest);

                // Initialize
                _totalDownloadedBytes = 0;
                Logger.Info("Download base package {0} from {1} to {2}.", installationManifest.BasePackage.Codebase, packageManifestPath, packageDirectory);

                // The manifest size serves as the total for progress until the response supplies a
                // ContentLength.
                if (!DownloadFile(packageManifestPath, packageDirectory, installationManifest.BasePackage.Codebase, installationManifest.BasePackage.Size, version))
                {
                    Logger.Error("Failed to download base package {0} from {1} to {2}.", installationManifest.BasePackage.Codebase, packageManifestPath, packageDirectory);
                    return false;
                }
                Logger.Info("Downloaded base package size is {0}", installationManifest.BasePackage.Size);

                // The brand package is fetched only when the manifest description asks for it; a
                // failure here fails the whole download even though the base package is already on
                // disk.
                if (installationManifest.Description.HasBrandPackage)
                {
                    Logger.Info("Download brand package {0} from {1} to {2}.", installationManifest.BrandPackage.Codebase, packageManifestPath, packageDirectory);
                    if (!DownloadFile(packageManifestPath, packageDirectory, installationManifest.BrandPackage.Codebase, installationManifest.BrandPackage.Size, version))
                    {
                        Logger.Error("Failed to download brand package {0} from {1} to {2}.", installationManifest.BrandPackage.Codebase, packageManifestPath, packageDirectory);
                        return false;
                    }
                    Logger.Info("Downloaded brand package size is {0}", installationManifest.BrandPackage.Size);
                }

                // 100 percent is reported only after every required file has been written.
                _installationProgress.UpdateCurrentStatus(100, "Download complete.");
                _remoteStatus.DownloadingPackageComplete();
               return true;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Exception in PackageDownloaded.Download");
            }

            return false;
        }

        private bool DownloadFile(string remotePath, string localPath, string fileName, long estimatedSize, Version version)
        {
            //If it is not the manifest then it is a package and the name needs to be modified
            string remoteFilename = Path.Combine(remotePath, fileName);

            if (fileName.Contains(".zip") && !Win32Util.PathIsNetworkPath(remoteFilename))
            {
                remoteFilename = $"{remoteFilename}.deploy";
            }
            string localFilename = Path.Combine(localPath, fileName);
            // Stops a manifest-supplied file name from resolving outside the local target folder.
            if (!IsWithinDirectory(localPath, localFilename))
            {
                Logger.Error("Local file {0} is outside of {1}.", localFilename, localPath);
                return false;
            }

            return DownloadFile(remoteFilename, localFilename, estimatedSize, version);
        }

        /// <summary>
        /// Both paths are made absolute (empty becomes the current directory) and trailing
        /// separators are removed; the comparison ignores case. The separator appended to basePath
        /// makes "C:\pkg2\a" fail against "C:\pkg", while "C:\pkg\a" and "C:\pkg" itself pass.
        /// </summary>
        private static bool IsWithinDirectory(string baseDirectory, string path)
        {
            string basePath = Path.GetFullPath(string.IsNullOrEmpty(baseDirectory) ? "." : baseDirectory)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string fullPath = Path.GetFullPath(string.IsNullOrEmpty(path) ? "." : path)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            return string.Equals(fullPath, basePath, StringComparison.OrdinalIgnoreCase)
                || fullPath.StartsWith(basePath + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Streams one file to disk and returns true only when a remote stream was opened and the
        /// loop ended without an exception or too many read errors. The response and both streams
        /// are always closed in the finally block.
        /// </summary>
        private bool DownloadFile(string remoteFilename, string localFilename, long estimatedSize, Version version)
        {
            // buffer for reading data
            int bytesProcessed = 0;
            // Starts as the caller's estimate; InitRemoteFileStream replaces it with ContentLength
            // on the first open.
            long totalSize = estimatedSize;
            Stream remoteStream = null;
            Stream localStream = null;
            WebResponse response = null;

            try
            {
                string message = Path.GetFileNameWithoutExtension(localFilename);
                Logger.Info("Starting download of {0} to {1}", remoteFilename, localFilename);
                _installationProgress.UpdateCurrentStatus(0, "Downloading package", message);

                // Per-file timing restarts here; Throttling measures its schedule from
                // _startDownload as well, so throttling also restarts for each file.
                _startDownload = CurrentTime;
                _totalThrottleInMilliseconds = 0;
                _elapsedSeconds = 0;

                // bytesProcessed is 0 here, so no Range header is sent on the first request.
                InitRemoteFileStream(remoteFilename, bytesProcessed, ref response, ref remoteStream, ref totalSize);

                // Null when the name is not an absolute URI or no request could be made; the
                // method then skips the copy loop and returns false.
                if (remoteStream != null)
                {
                    //Ensure destination directory exists
                    int idx = localFilename.LastIndexOf("/");
                    if (idx < 0)
                    {
                        idx = localFilename.LastIndexOf("\\");
                    }
                    // idx of 0 or less means no folder part, so the current directory is used and
                    // nothing is created.
                    if (idx > 0)
                    {
                        String destinationDir = localFilename.Substring(0, idx);
                        if (!Directory.Exists(destinationDir))
                        {
                            Directory.CreateDirectory(destinationDir);
                        }
                    }
                    // File.Create replaces any existing file with an empty one.
                    localStream = File.Create(localFilename);

                    long bufferSize = 1024;
                    int chunksProcessedCounter = 0;
                    // With a limit the buffer is a tenth of the per-second budget, for example
                    // 500000 gives 50000 bytes, so ten full reads a second match the 100 ms per
                    // chunk that Throttling aims for.
                    if (_maximumBytesPerSecond > 0)
                    {
                        bufferSize = _maximumBytesPerSecond / 10;                        
                    }

                    byte[] buffer = new byte[bufferSize];

                    int size = 0;
                    double remoteLastPercentage = 0;
                    double localLastPercentage = 0;
                    int iCounter = 0;
                    // Starts the one-second window that Reset measures.
                    _startThrottle = CurrentTime;
                    Logger.Info("DownloadFile. _maximumBytesPerSecond '{0}'. buffer.Length '{1}'. totalSize '{2}'.",
                        _maximumBytesPerSecond, buffer.Length, totalSize);
                    if (_maximumBytesPerSecond <= 0)
                    {
                        Logger.Info("DownloadFile. No Throttling.");
                    }

                    do
                    {
                        try
                        {
                            // iCounter is cleared after every successful read, so the limit of
                            // five counts consecutive failures only.
                            size = remoteStream.Read(buffer, 0, buffer.Length);
                            iCounter = 0;
                        }
                        catch (IOException ex)
                        {
                            iCounter++;
                            if (iCounter > 5)
                            {
                                Logger.Error(ex, "Maximum retry attempts exceeded, breaking out of the download loop.");
                                return false;
                            }
                            else
                            {
                                // After a 3 second pause the stream is reopened with a Range from
                                // bytesProcessed so the server resumes at the first missing byte.
                                // continue then evaluates the loop condition with the size of the
                                // last successful read.
                                Logger.Error(ex, "Error while reading the bytes. ex.Message '{0}'. The download counter is {1}.", ex.Message, iCounter);
                                Thread.Sleep(3000);
                                InitRemoteFileStream(remoteFilename, bytesProcessed, ref response, ref remoteStream, ref totalSize);
                                continue;
                            }
                        }
                       
                        chunksProcessedCounter++;
                        try
                        {
                            // Errors in throttling are logged but never stop the download.
                            Throttling(size, InitialThrottleSleep, chunksProcessedCounter);
                        }
                        catch (Exception throttleException)
                        {
                            Logger.Error(throttleException, "DownloadFile. ex.Message '{0}'.", throttleException.Message);
                        }

                        localStream.Write(buffer, 0, size);

                        bytesProcessed += size;
                        _totalDownloadedBytes += size;

                        // For example 2500000 of 10000000 bytes gives 25.
                        double wholeFilePercent = ((double)bytesProcessed / totalSize) * 100.0;

                        // Logging and InstallationProgress run every 5 percentage points. Elapsed
                        // time is floored at 1 second so the whole-second divisor below is never
                        // zero. For example, 5120000 bytes in 10.7 s gives 5000 KB / 10 = 500.
                        if ((wholeFilePercent - remoteLastPercentage) >= 5)
                        {
                            remoteLastPercentage = wholeFilePercent;
                            _elapsedSeconds = (CurrentTime - _startDownload).TotalSeconds;

                            // on super fast internet connections, we need to avoid the infinity error.
                            if (_elapsedSeconds < 1)
                            {
                                _elapsedSeconds = 1;
                            }

                            Logger.Info("Total bytes processed are '{0}' ", bytesProcessed);
                            
                            // speed in kbps.
                            long downloadSpeed = (long)(bytesProcessed / 1024d) / (long)_elapsedSeconds;
                            _installationProgress.UpdateCurrentStatus((int)wholeFilePercent, "Downloading package.", message);
                            Logger.Info("Download {0} percent of {1} in {2} seconds at {3} KBps. TotalThrottleInSeconds {4} ThrottleSkippedCount {5} BytesProcessed {6}."
                                , (int)wholeFilePercent, localFilename, _elapsedSeconds, downloadSpeed, _totalThrottleInMilliseconds / 1000, _throttleSkipCount, bytesProcessed);
                        }

                        if (wholeFilePercent - localLastPercentage >= 1)
                        {
                            localLastPercentage = wholeFilePercent;
                            long clientDownloadedBytes = _totalDownloadedBytes;
                            if (version != null && version < new Version(6, 0, 0, 22))
                            {
                                clientDownloadedBytes = clientDownloadedBytes / 1000;
                            }
                           
                            string filename = string.Empty;

                            _remoteStatus.UpdateProgressChanged(clientDownloadedBytes, totalSize, filename, (int)wholeFilePercent, version);
                        }
                    }
                    // download next segment
                    while (size > 0);
                }
                // Also reached when no stream was opened. The final speed divides totalSize, not
                // the bytes actually read, by whole seconds.
                _elapsedSeconds = (CurrentTime - _startDownload).TotalSeconds;
                // on super fast internet connections, we need to avoid the infinity error.
                if (_elapsedSeconds < 1)
                {
                    _elapsedSeconds = 1;
                }

                // speed in kbps.
                long speed = (long)(totalSize / 1024d) / (long)_elapsedSeconds;
                Logger.Info("Download {0} complete in {1} seconds at {2} kbps. TotalThrottleInSeconds {3}.",
                    remoteFilename, _elapsedSeconds, speed, _totalThrottleInMilliseconds / 1000);               

            }
            catch (Exception e)
            {
                Logger.Error(e, "Exception in PackageDownloader.DownloadFile");
                return false;
            }
            finally
            {
                if (response != null)
                {
                    response.Close();
                }
                if (remoteStream != null)
                {
                    remoteStream.Close();
                }
                if (localStream != null)
                {
                    localStream.Close();
                }
            }
            // No stream was opened (for example, no valid URI), so nothing was downloaded.
            return remoteStream != null;
        }

        /// <summary>
        /// Opens, or reopens, the remote stream through the ref parameters. It returns with them
        /// unchanged when the name is not an absolute URI. For HTTP it adds default and proxy
        /// credentials, gzip decompression, cookies from the WinINet store and, when resuming, a
        /// Range header from bytesProcessed. A file path becomes a non-HTTP request and skips those
        /// settings. Exceptions from GetResponse go to the caller.
        /// </summary>
        private void InitRemoteFileStream(string remoteFilename, long bytesProcessed, ref WebResponse response, ref Stream remoteStream, ref long totalSize)
        {
            // Exit quickly if we don't have a valid URI
            Uri requestUri;
            if(!Uri.TryCreate(remoteFilename, UriKind.Absolute, out requestUri))
            {
                return;
            }

            WebRequest request = WebRequest.Create(requestUri);
            if (request != null)
            {
                request.Credentials = CredentialCache.DefaultCredentials;
                RequestCachePolicy cachePolicy = new RequestCachePolicy(RequestCacheLevel.BypassCache);
                request.CachePolicy = cachePolicy;

                HttpWebRequest httpRequest = request as HttpWebRequest;

                if (httpRequest != null)
                {
                    httpRequest.UnsafeAuthenticatedConnectionSharing = true;
                    httpRequest.AutomaticDecompression = DecompressionMethods.GZip;

                    httpRequest.CookieContainer = GetUriCookieContainer(httpRequest.RequestUri);

                    IWebProxy proxy = WebRequest.DefaultWebProxy;
                    if (proxy != null)
                    {
                        proxy.Credentials = CredentialCache.DefaultCredentials;
                    }

                    if (bytesProcessed > 0)
                    {
                        httpRequest.AddRange(bytesProcessed);
                    }
                }

                // The old response and stream are closed before the new request so a reopen after
                // a read error does not leave them open.
                if (response != null)
                {
                    response.Close();
                }

                if (remoteStream != null)
                {
                    remoteStream.Close();
                }

                response = request.GetResponse();
                if (response != null)
                {
                    // Only the first open (bytesProcessed 0) with a positive length sets the
                    // total, because a range response's ContentLength covers only the remaining
                    // bytes.
                    totalSize = (bytesProcessed == 0 && response.ContentLength > 0) ? response.ContentLength : totalSize;
                    remoteStream = response.GetResponseStream();
                }
            }
        }

        /// <summary>
        /// Does nothing without a limit or on an empty read. Every fifth chunk it compares the
        /// schedule of chunks * 100 ms with the time elapsed since _startDownload and adds a fifth
        /// of the difference to the base sleep. Other chunks reuse the last value. For example,
        /// chunk 10 at 800 ms gives 85 + 200/5 = 125 ms; at 1300 ms it gives 85 - 300/5 = 25 ms.
        /// </summary>
        protected void Throttling(int bufferSizeInBytes, int initialThrottleSleep, int chunksProcessedCtr)
        {
            if (_maximumBytesPerSecond <= 0 || bufferSizeInBytes <= 0)
            {
                return;
            }
            
            _byteCountThrottle += bufferSizeInBytes;

            // recalibrate every 5 chunks.
            if ((chunksProcessedCtr % 5) == 0)
            {
                // setup Throttling
                double differenceInMilliseconds = (CurrentTime - _startDownload).TotalMilliseconds;
                int throttleDifference = (int)(chunksProcessedCtr * 100 - differenceInMilliseconds);

                // reset Throttle speed.
                CurrentThrottleSleep = initialThrottleSleep;

                // if throttling was needed, then slow down our delay
                if (differenceInMilliseconds > 0)
                {
                    CurrentThrottleSleep += (throttleDifference / 5);
                }
            }

            if (CurrentThrottleSleep > 1)
            {
                try
                {
                    // The skip count is cleared whenever a sleep happens, so the logs show the
                    // skips since the last sleep.
                    _throttleSkipCount = 0;

                    // dynamically calcuate it so we can show it in logs.
                    _totalThrottleInMilliseconds += CurrentThrottleSleep;

                    Thread.Sleep(CurrentThrottleSleep);
                }
                catch (ThreadAbortException threadAbort)
                {
                    Logger.Error(threadAbort, "Throttling. ThreadAbortException. ex.Message {0}.", threadAbort.Message);
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, "Throttling. Exception. ex.Message {0}.", ex.Message);
                }
                // Called only after a sleep attempt, so the byte window is checked only while
                // sleeps are being applied.
                Reset();
            }
            else
            {
                _throttleSkipCount += 1;
            }
        }

        /// <summary>
        /// Clears the byte counter and starts a new window once more than 1000 ms have passed since
        /// _startThrottle.
        /// </summary>
        protected void Reset()
        {
            double differenceInMilliseconds = (CurrentTime - _startThrottle).TotalMilliseconds;
            if (differenceInMilliseconds > 1000)
            {
                _byteCountThrottle = 0;
                _startThrottle = CurrentTime;
            }
        }
        /// <summary>
        /// Returns null when WinINet reports no cookie for the URI or the string cannot be parsed;
        /// the request then carries no container. The first call, with a null buffer, only yields
        /// the size in bytes. The size is halved because the StringBuilder capacity counts UTF-16
        /// characters.
        /// </summary>
        private static CookieContainer GetUriCookieContainer(Uri uri)
        {
            CookieContainer cookies = null;
            uint datasize = 0;
            // Determine the size of the cookie
            if (InternetGetCookieW(uri.ToString(), null, null, out datasize))
            {
                StringBuilder cookieData = new StringBuilder((int)datasize / 2);

                // Read the cookie
                if (InternetGetCookieW(uri.ToString(),null, cookieData, out datasize))
                {
                    try
                    {
                        if (cookieData.Length > 0)
                        {
                            string cookieString = cookieData.ToString();
                            Log.Logger.Info("GetUriCookieContainer::GetUriCookieContainer length {0}", cookieString.Length);
                            cookies = new CookieContainer();
                            // Since the returned cookie is a list of strings separated by ';' but we need it to be separted by ','
                            // the following is necessary.
                            string updatedCookieString = cookieString.Replace(';', ',');
                            Log.Logger.Info("GetUriCookieContainer::GetUriCookieContainer Updated length {0}", updatedCookieString.Length);
                            cookies.SetCookies(uri, updatedCookieString);
                            return cookies;
                        }
                    }
                    catch (CookieException ex)
                    {
                        Log.Logger.Error(ex, "GetUriCookieContainer::GetUriCookieContainer. Exception. ex.Message {0}.", ex.Message);
                    }
                }
            }
            return cookies;
        }
    }
}
