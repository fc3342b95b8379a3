/*
 * Registers the RDP-related IPC messages and implements them: listing remote-app shortcuts grouped
 * by domain folder from the user's Start Menu Programs folder, launching a shortcut only after
 * checking that it lies directly in such a folder, adding a web feed from JSON credentials, and
 * refreshing feeds. Replies are returned as strings, and the end of a refresh is signalled with a
 * separate feeds-refreshed message.
 */
using System;
using System.IO;
using System.Linq;
using System.Diagnostics;
using System.Security;
using System.Collections.Generic;
using System.Text.Json;

namespace core.RDP
{
	static class RDP
	{
        public static void registerMessages()
        {
            // The reply is the domain list serialized to JSON with default options, with each
            // domain carrying its apps' paths, names and icon paths.
            IPCConnection.getConnection().On("get-veldato-domains", () => {
                return JsonSerializer.Serialize(getVeldatoDomains(), new JsonSerializerOptions {});
            });

            // The path from the caller is validated before it is shell-executed; every rejection
            // is only logged, and nothing is returned to the caller.
            IPCConnection.getConnection().On("start-veldato-app", (string app) => {
                Logger.Log("- App run requested: " + app);
                if (!isVeldatoApp(app))
                {
                    Logger.Log(" - App is not a remote app shortcut!");
                }
                else if (File.Exists(app))
                {
                    Logger.Log(" - App exists, starting...");
                    Process p = new Process();
                    p.StartInfo.FileName = app;
                    p.StartInfo.UseShellExecute = true;
                    p.Start();
                }
                else
                {
                    Logger.Log(" - App does not exist!");
                }
            });

            // Returns "Success" when a feed was added or one already exists for the email's
            // domain; otherwise returns the user-facing error text set by addFeed.
            IPCConnection.getConnection().On("add-feed", (string credentialString) =>
            {
                Logger.Log("- Add feed requested");
                FeedCredential credential = JsonSerializer.Deserialize<FeedCredential>(credentialString);
                string addFeedResult = "";
                bool success = addFeed(credential, ref addFeedResult);
                if (success) return "Success";
                else
                {
                    Logger.Log("Add feed failed: " + addFeedResult);
                    return addFeedResult;
                }
            });

            IPCConnection.getConnection().On("refresh-feeds", () =>
            {
                Logger.Log("- Request refresh feeds");
                refreshFeeds();
                // Sent after refreshFeeds whether or not the refresh succeeded.
                IPCConnection.getConnection().Send("feeds-refreshed");
            });
        }

        private static List<VeldatoDomain> getVeldatoDomains()
        {
            Logger.Log("- Begin Parsing VeldatoApp Domains");
            List<VeldatoDomain> domains = new List<VeldatoDomain>();
            string veldatoAppStartPrograms = getVeldatoAppStartPrograms();

            foreach (string domainDir in Directory.GetDirectories(veldatoAppStartPrograms))
            {
                // The match is a substring test on the whole directory path, so any folder whose
                // path contains VeldatoApps is treated as a domain.
                if (domainDir.Contains("VeldatoApps")) domains.Add(VeldatoDomain.get(domainDir));
            }

            return domains;
        }

        private static string getVeldatoAppStartPrograms()
        {
            return Environment.GetFolderPath(
                Environment.SpecialFolder.ApplicationData
            ) + "\\Microsoft\\Windows\\Start Menu\\Programs\\";
        }

        private static bool isVeldatoApp(string app)
        {
            if (string.IsNullOrEmpty(app)) return false;
            string fullPath;
            string baseDir;
            try
            {
                fullPath = Path.GetFullPath(app);
                // Trimming the trailing separator makes the base comparable with GetDirectoryName
                // output, which has no trailing separator.
                baseDir = Path.GetFullPath(getVeldatoAppStartPrograms()).TrimEnd(Path.DirectorySeparatorChar);
            }
            catch
            {
                return false;
            }
            string domainDir = Path.GetDirectoryName(fullPath);
            if (domainDir == null || !domainDir.Contains("VeldatoApps")) return false;
            // Accepts only files exactly one level below a VeldatoApps folder that itself sits
            // directly in Programs. Programs\VeldatoApps X\App passes, but Programs\VeldatoApps
            // X\sub\App fails because its grandparent is VeldatoApps X.
            string programsDir = Path.GetDirectoryName(domainDir);
            return string.Equals(programsDir, baseDir, StringComparison.OrdinalIgnoreCase);
        }


        private static bool addFeed(FeedCredential credential, ref string addFeedResult)
        {
            // The email must contain '@'. The text after its first '@' is looked up as the
            // workspace URL, and an existing match counts as success without contacting anything.
            var existingWorkspace = WebFeed.getWorkspaceByUrl(credential.email.Split('@')[1]);
            if (existingWorkspace != null)
            {
                Logger.Log(" - A Workspace has already been added for " + credential.email.Split('@')[1]);
                return true;
            }


            Logger.Log(" - No local workspace found, continuing with generation");
            WebFeed feed = new WebFeed(credential);

            // Fetching the connection contents (authentication) must succeed before feed resources
            // are created; each failing stage sets its own message for the caller.
            if (feed.getConnectionContents())
            {
                if (feed.createFeedResources())
                {
                    Logger.Log(" - Successfully connected to the remote workspace");
                    return true;
                }
                else
                {
                    Logger.Log(" - Failed to setup feed resources");
                    addFeedResult = "Failed to setup remote feed, please contact a system administrator";
                }
            }
            else {
                Logger.Log(" - Authentication failed setting up remote feed");
                addFeedResult = "Failed to authenticate with the given credentials";
            }
            
            return false;
        }

        private static bool refreshFeeds()
        {
            if (WebFeed.refreshFeeds())
            {
                Logger.Log(" - Finished Refreshing Feeds");
                return true;
            }
            else
            {
                Logger.Log(" - Failed Refreshing Feeds");
                return false;
            }
        }

        
    }
}
