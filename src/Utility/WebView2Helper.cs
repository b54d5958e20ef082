using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;
using Updater.Log;

namespace Updater.Utility
{
    /// <summary>
    /// Helper class for WebView2 management and caching
    /// </summary>
    public static class WebView2Helper
    {
        /// <summary>
        /// Holds the one environment shared by every caller; it is never reset once set.
        /// </summary>
        private static CoreWebView2Environment _cachedEnvironment;
        private static readonly object _lock = new object();
        private static Task<CoreWebView2Environment> _initializationTask;
        
        /// <summary>
        /// Get or create a shared WebView2 environment
        /// </summary>
        /// <returns>A CoreWebView2Environment instance</returns>
        public static async Task<CoreWebView2Environment> GetOrCreateEnvironmentAsync()
        {
            Task<CoreWebView2Environment> existingTask = null;
            try
            {
                // Return cached environment if available
                if (_cachedEnvironment != null)
                {
                    Logger.Info("WebView2Helper: Using cached environment");
                    return _cachedEnvironment;
                }

                // Check if initialization is already in progress
                lock (_lock)
                {
                    // The task is read under the lock but awaited outside it, since awaiting
                    // inside a lock is not allowed.
                    existingTask = _initializationTask;
                }

                if (existingTask != null)
                {
                    Logger.Info("WebView2Helper: Waiting for initialization to complete");
                    // All concurrent callers await the same creation task, so only one environment
                    // is created per process.
                    return await existingTask;
                }

                // Start new initialization
                lock (_lock)
                {
                    // Double-check after acquiring lock
                    if (_cachedEnvironment != null)
                    {
                        return _cachedEnvironment;
                    }

                    // Another caller may have started creation between the first check and this
                    // lock, so the task is only created when still absent.
                    if (_initializationTask == null)
                    {
                        Logger.Info("WebView2Helper: Creating new WebView2 environment");
                        _initializationTask = CreateEnvironmentAsync();
                    }
                    
                    existingTask = _initializationTask;
                }

                // Wait for initialization to complete
                var environment = await existingTask;

                // Cache the environment
                lock (_lock)
                {
                    // Every waiter that reaches this point writes the same instance, so repeated
                    // assignment is harmless.
                    _cachedEnvironment = environment;
                }

                Logger.Info("WebView2Helper: WebView2 environment created successfully");
                return environment;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "WebView2Helper: Failed to get or create WebView2 environment");
                
                // Reset initialization task on failure so we can retry
                lock (_lock)
                {
                    // Clearing the failed task lets the next call retry; callers already awaiting
                    // it still receive its exception. A newer task started by a retry is kept.
                    if (_initializationTask == existingTask)
                    {
                        _initializationTask = null;
                    }
                }
                
                throw;
            }
        }

        /// <summary>
        /// Create a new WebView2 environment
        /// </summary>
        /// <returns>A CoreWebView2Environment instance</returns>
        private static async Task<CoreWebView2Environment> CreateEnvironmentAsync()
        {
            // Create user data folder to persist WebView2 settings
            var userDataFolder = GetUserDataFolder();
            
            // Ensure the folder exists
            Directory.CreateDirectory(userDataFolder);

            // Create the environment with user data folder for persistence
            return await CoreWebView2Environment.CreateAsync(
                browserExecutableFolder: null,
                userDataFolder: userDataFolder,
                options: null);
        }

        /// <summary>
        /// Get the user data folder path
        /// </summary>
        private static string GetUserDataFolder()
        {
            // A fixed folder under LocalApplicationData keeps browser data between runs; all
            // processes using it must share one environment configuration.
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                Constants.TopLevelApplicationDirectory,
                "Data",
                "Framework",
                "InstallerEdgeCache");
        }
    }
}
