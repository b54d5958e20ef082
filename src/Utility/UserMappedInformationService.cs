using System;
using System.IO;
using System.Net;
using System.Net.Cache;
using System.Text;
using System.Xml.Linq;
using System.Xml.Serialization;
using Updater.Log;

namespace Updater.Utility
{
    /// <summary>
    /// Provides a .NET wrapper for the SmartOne Download system when used
    /// via HTTP.
    /// </summary>
    public class UserMappedInformationService
    {
        #region  Fields

        private string _sessionToken;

        private string _environment;


        /// <summary>
        /// Static, so a throttle rate set by one instance is seen by every instance and stays in
        /// force when a later response carries no ThrottleConfig or no slot matches.
        /// </summary>
        private static long _maximumBytesPerSecond;
        private static ThrottleConfig _throttleConfig;

        #endregion

        #region  Constructor

        /// <summary>
        /// Initialises a new instance of the UserMappedInformationService class.
        /// </summary>
        /// <param name="sessionToken">The session token from the integrated security.</param>
        /// <param name="environment">The environment where the applicatin is running </param>
        public UserMappedInformationService(string sessionToken , string environment)
        {
            _sessionToken = sessionToken;
            _environment = environment;
            
        }

        #endregion

        #region Asynchronous

        /// <summary>
        /// Event that fires when the download from the query server
        /// is complete.
        /// </summary>
        public event EventHandler<UserMappedInformationCompleteEventArgs> CheckServerForInstallPackageComplete;

        /// <summary>
        /// Delegate that defines the call to do an asynchronous download.
        /// </summary>
        /// <returns>PackageLocationInformation instance</returns>
        private delegate PackageLocationInformation AsyncDownloadCaller();


        /// <summary>
        /// Start user mapped download asynchronously.
        /// </summary>
        public void CheckServerForInstallPackageAsync()
        {
            // The delegate runs on a thread-pool thread, so the completion event is raised on that
            // thread, not the caller's.
            AsyncDownloadCaller ds = CheckServerForInstallPackage;
            ds.BeginInvoke(this.EndCheckServerForInstallPackage, null);
        }

        /// <summary>
        /// Asynchronous query completion callback that is called by
        /// the asynchronous Begin Query method.
        /// </summary>
        /// <param name="asyncResult">The result of the asynchronous
        /// Begin operation</param>
        private void EndCheckServerForInstallPackage(IAsyncResult asyncResult)
        {
            // The delegate must be recovered from the async result because EndInvoke has to be
            // called on the same delegate that began the call.
            AsyncDownloadCaller action = ((AsyncDownloadCaller) ((System.Runtime.Remoting.Messaging.AsyncResult) asyncResult).AsyncDelegate);

            // Get results from CheckServerForInstallPackage. A response that does not parse
            // completes the call as failed.
            PackageLocationInformation results = null;
            bool success = true;
            try
            {
                results = action.EndInvoke(asyncResult);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Exception in CheckServerForInstallPackage");
                success = false;
            }

            // Raise the CheckServerForInstallPackageComplete event.
            EventHandler<UserMappedInformationCompleteEventArgs> copyEventHandler = CheckServerForInstallPackageComplete;

            // The handler is copied first so a subscriber removing itself between the check and
            // the call cannot cause a null invoke.
            if (copyEventHandler != null)
            {
                // A failed request still completes with success, available false and the
                // exception text as the message.
                UserMappedInformationCompleteEventArgs args =
                    new UserMappedInformationCompleteEventArgs(success, results);

                copyEventHandler.Invoke(this, args);
            }
        }

        #endregion

        #region Synchronous

        /// <summary>
        /// Ask the server where the install package is located.
        /// </summary>
        /// <returns>A filled PackageLocationInformation.</returns>
        public PackageLocationInformation CheckServerForInstallPackage()
        {
            string url = @"https://install.vendor.example/download/SmartOneFullDeploy/LocatePackage.aspx";
            // Only the exact string "QA" selects the QA server; any other value, including null,
            // uses the production address.
            if ( _environment == "QA" )
            {
                url = @"https://install.qa.vendor.example/SmartOneFullDeploy/LocatePackage.aspx" ;
            
            }
            // The token is URL-encoded so characters such as '+' or '&' survive in the query
            // string.
            url = string.Format("{0}?TFSessionId={1}", url, HttpUtility.UrlEncode(_sessionToken));

            // Only the part before '?' is logged so the session token stays out of the log.
            Logger.Info("Locate pcakage URL is {0}" , url.Split('?')[0]);
            
            bool available = false;
            string urlPath = string.Empty;
            string returnedMessage = string.Empty;
            string version = string.Empty;
            string brand = string.Empty;
            int messageCode = 0;
            
            // Only WebException is caught here; an XML parse failure, or a response whose document
            // has no root, propagates to the caller.
            try
            {

                using ( var client = new WebClient())
                 {
                    // note: the caller might get 401, that is automatically dealt with in .NET 
                    client.CachePolicy = new RequestCachePolicy(RequestCacheLevel.BypassCache);
                    client.UseDefaultCredentials = true;
                    // The token is also sent as a cookie alongside the query parameter.
                    var cookie = "TFSessionId = " + _sessionToken;
                    client.Headers.Add(HttpRequestHeader.Cookie, cookie);
                    
                    var bytes = client.DownloadData(url);
                    // The response is UTF-8 XML; a byte-order mark is taken off.
                    var response = new StreamReader(new MemoryStream(bytes), Encoding.UTF8, true).ReadToEnd();

                    // Header logging is diagnostic only; a failure here must not abort parsing of
                    // the body.
                    try
                    {
                        // and the responseHeader
                        WebHeaderCollection headers = client.ResponseHeaders;
                        foreach (string key in headers.Keys)
                        {
                            string value = headers[key];
                            Logger.Info("  Locate package response header: {0}={1}" ,key,value);
                        }


                    }
                    catch (Exception headerEx)
                    {   
                        Logger.Info("  Failed to read response headers from locate package response. {0}" , 
                            headerEx.Message);
                    }


                    Logger.Info("Locate package response string is {0}" , response);
                    XDocument doc = XDocument.Parse(response);

                    // this returns a true/false value
                    BoolFromElement(doc.Root.Element("available"), out available);
                    // A missing or non-numeric messagecode leaves the value as -100 or 0
                    // respectively, so 0 cannot be told apart from a parse failure.
                    IntFromElement(doc.Root.Element("messagecode"), out messageCode);
                    
                    // these return null, so you can test for a missing child element
                    StringFromElement(doc.Root.Element("message"), out returnedMessage);
                    StringFromElement(doc.Root.Element("url"), out urlPath);
                    StringFromElement(doc.Root.Element("version"), out version);
                    StringFromElement(doc.Root.Element("brand"), out brand);
                    // Runs only on a successful response, so a network failure keeps whatever rate
                    // an earlier call stored.
                    SetMaximumBytesPerSecond(doc.Root.Element("ThrottleConfig"));
                    Logger.Info("Location information parsed response available={0} url={1} version={2} brand={3} message={4}" ,
                            available , urlPath , version , brand, returnedMessage);

                }
            }
            catch (System.Net.WebException webex)
            {
                returnedMessage = webex.Message;
                Logger.Error(webex, "Exception in CheckServerForInstallPackage");
            }

            // The rate returned is 0 until some response has set a throttle slot.
            return new PackageLocationInformation(available, returnedMessage, messageCode , urlPath , version , brand , null , _maximumBytesPerSecond);
        }


        /// <summary>
        /// Get the string value of the specified element, ifit exists and is not empty.
        /// </summary>
        /// <param name="element">The element to retrieve the value from.</param>
        /// <param name="value">Storage for the value, if retrieved successfully</param>
        /// <returns>true is the value was retrieved successfully, otherwise false</returns>
        private static bool StringFromElement(XElement element, out string value)
        {
            if (element == null)
            {
                value = null;
                return false;
            }
            // An empty element counts as present but gives null, the same as a missing element, so
            // callers see null either way.
            if (string.IsNullOrEmpty( element.Value) )
            {
                value = null;
                return true;
            }
            
            value = element.Value;
            return true;
        }

        private static bool BoolFromElement(XElement element, out bool value)
        {
            // Any value other than "true" or "false", ignoring case, leaves available false.
            value = false;
            if (element == null)
                return false;
            
            return bool.TryParse(element.Value, out value);
        }

        private static bool IntFromElement(XElement element, out int value)
        {
            // -100 marks a missing element; a present but unparsable value ends up 0 because
            // TryParse overwrites it.
            value = -100;
            if (element == null)
                return false;

            return int.TryParse(element.Value, out value);
        }


        private static void SetMaximumBytesPerSecond(XElement throttleConfig)
        {
            try
            {
                if (throttleConfig == null)
                {
                    Logger.Info("SetMaximumBytesPerSecond. No Throttling. ThrottleConfig.xml is Not found in this brand.");
                    return;
                }


                // Deserialization replaces the static config; on failure the previous config stays
                // but is not used on this call.
                if (!DeserializeThrottleConfig( throttleConfig ))
                {
                    Logger.Error("SetMaximumBytesPerSecond. No Throttling. DeserializeThrottleConfig() failed.");
                    return;
                }

                if (_throttleConfig == null)
                {
                    // should never get here
                    Logger.Error("SetMaximumBytesPerSecond. No Throttling. _throttleConfig is null.");
                    return;
                }

                if (!_throttleConfig.enable)
                {
                    Logger.Info("SetMaximumBytesPerSecond. No Throttling. _throttle.enable {0}", _throttleConfig.enable.ToString());
                    _maximumBytesPerSecond = 0;
                    return;
                }

                if (!_throttleConfig.weekend)
                {
                    // Uses local time; the day check and each slot check read DateTime.Now
                    // separately, so a call straddling midnight or a slot edge can see two
                    // different times.
                    if (DateTime.Now.DayOfWeek == DayOfWeek.Saturday || DateTime.Now.DayOfWeek == DayOfWeek.Sunday)
                    {
                        // Override all throttling. It's weekend.
                        Logger.Info("SetMaximumBytesPerSecond. No Throttling. It's weeekend - {0}. ", DateTime.Now.DayOfWeek);
                        _maximumBytesPerSecond = 0;
                        return;
                    }
                }

                bool foundMatch = false;
                foreach (KbpsPerTimeSlot kpts in _throttleConfig.kbpsPerTimeSlot)
                {
                    // Slots are tested in list order and the first match wins, with both ends
                    // inclusive.
                    if (DateTime.Now >= kpts.GetStartDateTime() && DateTime.Now <= kpts.GetEndDateTime())
                    {
                        // kbps is treated as kilobytes per second; for example 512 gives 512 *
                        // 1024 = 524288 bytes per second. The 1024L keeps the product in long.
                        _maximumBytesPerSecond = kpts.kbps * 1024L;       // KBps -> Bps  
                        Logger.Info("SetMaximumBytesPerSecond. Found match for Now {0}. kpts.startTime {1}, kpts.endTime {2}, kpts.kbps {3}.", DateTime.Now, kpts.startTime, kpts.endTime, kpts.kbps);
                        foundMatch = true;
                        break;
                    }
                    else
                    {
                        Logger.Info("SetMaximumBytesPerSecond. Not matching found yet for Now {0}. kpts.startTime {1}, kpts.endTime {2}, kpts.kbps {3}.", DateTime.Now, kpts.startTime, kpts.endTime, kpts.kbps);
                    }

                }

                // With no match the earlier rate is left in place rather than cleared.
                if (!foundMatch)
                {
                    Logger.Warn("SetMaximumBytesPerSecond. None of the KbpsPerTimeSlot {0} matching for Now {1}." ,
                        _throttleConfig.kbpsPerTimeSlot.Count, DateTime.Now);
                }
            }

            catch (Exception ex)
            {
                Logger.Error(ex , "Exception in SetMaximumBytesPerSecond");
            }

        }

        private static bool DeserializeThrottleConfig(XElement throttleConfig)
        {
            try
            {
                XmlSerializer serializer = new XmlSerializer(typeof(ThrottleConfig));
                TextReader reader = new StringReader(throttleConfig.ToString());

                _throttleConfig = (ThrottleConfig)serializer.Deserialize(reader);
                // The reader is not closed if Deserialize throws; a StringReader holds no
                // unmanaged resource.
                reader.Close();
                return true;
            }
            catch ( Exception ex)
            {
                Logger.Error(ex, "DeserializeThrottleConfig. ex.Message {0}." , ex.Message);
                return  false;
            }
        }
        #endregion
    }
}
