/*
 * Registers a Remote Desktop web feed workspace for the current user. It signs in to the feed's
 * RDWeb endpoint with Negotiate credentials to obtain a forms-authentication cookie, then fetches
 * the feed XML with that cookie. It parses each published resource, downloads its icon and .rdp
 * file, places Start Menu shortcuts, and writes a matching key under HKCU
 * Software\Microsoft\Workspaces\Feeds. An instance built from a FeedCredential must call
 * getConnectionContents before createFeedResources, because the second step reads the cookie and
 * XML that the first stores in fields. refreshFeeds later walks the registry keys, reuses each
 * stored LoginCookie to refetch the XML, and resynchronises files and shortcuts through the static
 * overloads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Web.Security;
using System.Xml;
using Microsoft.Win32;

namespace core.RDP {
    /// <summary>
    /// Holds one feed's paths, credential and downloaded state; the credential constructor fills
    /// most fields and the instance methods consume them in order.
    /// </summary>
    class WebFeed {
        /// <summary>
        /// Upper-case GUID that, wrapped in braces, names both the workspace folder and the
        /// registry subkey.
        /// </summary>
        string id;
        readonly string username;
        readonly NetworkCredential networkCredential;
        string connectionUrl { get; set; }
        string baseUrl { get; set; }
        string workspaceFolder { get; set; }
        string downloadedFilesFolder { get; set; }
        string iconsFolder { get; set; }
        string resourceFolder { get; set; }
        string xmlFolder { get; set; }
        string workspaceXmlFile { get; set; }
        string workspaceId { get; set; }
        string startMenuRoot { get; set; }
        string rdWebServiceUrl { get; set; }
        string connectionXml { get; set; }
        string formsAuthenticationCookie { get; set; }
        List<WebFeedResource> feedResources;
        /// <summary>
        /// Number of attempts made by getFormsAuthenticationCookie and getResource.
        /// </summary>
        static int retryCount = 2;
        string workspaceName { get; set; }
        /// <summary>
        /// Used by getWorkspaceByUrl's object initializer, which fills only id, connectionUrl,
        /// workspaceFolder, workspaceId and startMenuRoot.
        /// </summary>
        public WebFeed() { }

        public WebFeed(FeedCredential credential) {
            username = credential.email;
            // The email must contain '@'; without it, indexing [1] on the next line throws
            // IndexOutOfRangeException.
            string user = username.Split('@')[0];
            string domain = username.Split('@')[1];
            connectionUrl = "https://" + domain + "/rdweb/feed/webfeed.aspx";
            baseUrl = "https://" + domain;
            // A fresh GUID on each construction, so every new instance gets its own workspace
            // folder and registry subkey.
            id = Guid.NewGuid().ToString().ToUpper();
            // Roaming AppData\Microsoft\Workspaces\{GUID}; the braces match the subkey name
            // written by createRegEntry.
            workspaceFolder = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\Microsoft\\Workspaces\\{" + id + "}";
            downloadedFilesFolder = Path.Combine(workspaceFolder, "Downloaded Files");
            iconsFolder = Path.Combine(workspaceFolder, "Icons");
            resourceFolder = Path.Combine(workspaceFolder, "Resource");
            xmlFolder = Path.Combine(workspaceFolder, "XML");
            workspaceXmlFile = Path.Combine(xmlFolder, "workspace.xml");
            // Stored bare here; createRegEntry prefixes it with "connect.", and refreshFeeds
            // strips that first dot-separated label again to rebuild baseUrl.
            workspaceId = domain;
            // Logs only the first label of the domain, e.g. example for example.com.
            Logger.Log("  - Creating domain: " + domain.Split('.')[0]);
            // Credential presented to the Negotiate challenge in getFormsAuthenticationCookie.
            networkCredential = new NetworkCredential(user, credential.password, domain.Split(',')[0]);
            // Only written to the registry by createRegEntry.
            rdWebServiceUrl = "https://" + domain + "/RDWeb/Feed/RDWebService.asmx";
        }

        /// <summary>
        /// Scans every subkey of HKCU Workspaces\Feeds and returns a partly filled WebFeed for the
        /// first whose URL equals the standard webfeed.aspx address for feedDomain. The comparison
        /// is ordinal and case-sensitive. Returns null when nothing matches or when any registry
        /// read throws, for example when the Feeds key is absent and regkey is null.
        /// </summary>
        public static WebFeed getWorkspaceByUrl(string feedDomain) {
            try {
                var regkey = Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Workspaces\\Feeds", true);
                List<string> feedSubkeys = regkey.GetSubKeyNames().ToList();
                foreach(string subkey in feedSubkeys) {
                    Logger.Log(" - Checking subkey feed " + subkey);
                    using(var feed = Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Workspaces\\Feeds\\" + subkey, true)) {
                        Logger.Log("  - Comparing " + feedDomain + " to workspace " + feed.GetValue("URL").ToString());
                        if(feed.GetValue("URL").ToString().Equals("https://" + feedDomain + "/rdweb/feed/webfeed.aspx")) {
                            // Only these five fields are set; the credential, cookie and subfolder
                            // paths stay null.
                            return new WebFeed {
                                id = feed.GetValue("Id").ToString(),
                                    connectionUrl = feed.GetValue("URL").ToString(),
                                    workspaceFolder = feed.GetValue("WorkspaceFolder").ToString(),
                                    workspaceId = feed.GetValue("WorkspaceId").ToString(),
                                    startMenuRoot = feed.GetValue("StartMenuRoot").ToString()
                            };
                        }
                    }
                }
                Logger.Log(" - No workspaces found for " + feedDomain);
            } catch(Exception ex) {
                Logger.Log(" - Exception in Web Feed: \n" + ex);
            }

            return null;
        }

        /// <summary>
        /// Makes up to retryCount (2) GET requests with Negotiate credentials, following redirects
        /// with a fresh cookie jar each time, and returns the forms-authentication cookie value
        /// from the response. A WebException moves on to the next attempt; a response without that
        /// cookie returns null at once without retrying, and null is also returned after every
        /// attempt has failed.
        /// </summary>
        string getFormsAuthenticationCookie(string connectionUrl, NetworkCredential networkCredential) {
            for(int i = 0; i < retryCount; i++) {
                HttpWebRequest request = (HttpWebRequest) WebRequest.Create(connectionUrl);
                var credentialCache = new CredentialCache();
                // The credential is bound to the Negotiate scheme for this URI only.
                credentialCache.Add(new Uri(connectionUrl), "Negotiate", networkCredential);
                request.Credentials = credentialCache;
                request.AllowAutoRedirect = true;
                // Without a CookieContainer the response's Cookies collection is not populated, so
                // the cookie could not be read below.
                request.CookieContainer = new CookieContainer();
                try {
                    HttpWebResponse connectionResponse = (HttpWebResponse) request.GetResponse();
                    // A non-200 status is only logged and the cookie is still read; GetResponse
                    // throws WebException for error statuses such as 4xx and 5xx, so those go to
                    // the catch instead.
                    if(connectionResponse.StatusCode == HttpStatusCode.OK) {
                        Logger.Log("  - getFormsAuthenticationCookie got response 200");
                    } else {
                        Logger.Log(string.Format("  - getFormsAuthenticationCookie got failed response {0}", connectionResponse.StatusCode));
                    }

                    // The body is read and discarded, draining the stream before the cookie is
                    // taken.
                    using(var streamReader = new StreamReader(connectionResponse.GetResponseStream())) {
                        streamReader.ReadToEnd();
                        streamReader.Close();
                    }
                    // The null-conditional operator yields null rather than throwing when the
                    // cookie is absent.
                    return connectionResponse.Cookies[FormsAuthentication.FormsCookieName]?.Value;
                } catch(WebException ex) {
                    Logger.Log(string.Format("  - getFormsAuthenticationCookie exception: \n{0}", ex));
                    continue;
                }
            }
            return null;
        }

        /// <summary>
        /// Single GET of the feed URL carrying the forms cookie, scoped to the request host and
        /// path /, and returning the whole body as text. There is no retry and no catch, so a
        /// WebException propagates to the caller, and a non-error status other than 200 still
        /// returns its body.
        /// </summary>
        static string getConnectionXml(string connectionUrl, string formsAuthenticationCookie) {
            Logger.Log("  - Requesting connection xml from: " + connectionUrl);
            HttpWebRequest xmlWebRequest = (HttpWebRequest) WebRequest.Create(connectionUrl);
            xmlWebRequest.CookieContainer = new CookieContainer();
            xmlWebRequest.CookieContainer.Add(new Cookie(FormsAuthentication.FormsCookieName, formsAuthenticationCookie, "/", xmlWebRequest.RequestUri.Host));
            HttpWebResponse xmlWebResponse = (HttpWebResponse) xmlWebRequest.GetResponse();
            if(xmlWebResponse.StatusCode == HttpStatusCode.OK) {
                Logger.Log(string.Format("   - Connection xml request response successful: {0} {1}", xmlWebResponse.StatusCode, xmlWebResponse.StatusDescription));
            } else {
                Logger.Log(string.Format("   - Connection xml request response failed: {0} {1}", xmlWebResponse.StatusCode, xmlWebResponse.StatusDescription));
            }
            string xmlStreamResponse;
            using(var streamReader = new StreamReader(xmlWebResponse.GetResponseStream())) {
                xmlStreamResponse = streamReader.ReadToEnd();
            }

            return xmlStreamResponse;
        }

        /// <summary>
        /// First setup stage: stores the cookie and XML in fields for createFeedResources and
        /// createRegEntry. Returns true only when both are non-empty; exceptions from
        /// getConnectionXml are not caught here.
        /// </summary>
        public bool getConnectionContents() {
            formsAuthenticationCookie = getFormsAuthenticationCookie(connectionUrl, networkCredential);
            if(!string.IsNullOrEmpty(formsAuthenticationCookie)) {
                connectionXml = getConnectionXml(connectionUrl, formsAuthenticationCookie);
                if(!string.IsNullOrEmpty(connectionXml)) {
                    return true;
                }
            }
            // Reached when either the cookie or the XML is empty.
            Logger.Log(" - getConnectionContents failed to get Cookie");
            return false;
        }

        /// <summary>
        /// Instance parser: loads connectionXml, sets workspaceName from the Publisher Name
        /// attribute, picks a free Start Menu folder and maps each Resource element to a
        /// WebFeedResource with absolute URLs. Returns null when anything throws, such as a missing
        /// attribute or node.
        /// </summary>
        List<WebFeedResource> serializeConnectionResourceInfo() {
            Logger.Log("   - Begin serializeConnectionResourceInfo");
            try {
                var webFeedResources = new List<WebFeedResource>();
                var xmlDocument = new XmlDocument();
                using(MemoryStream xmlStream = new MemoryStream(Encoding.UTF8.GetBytes(connectionXml))) {
                    xmlStream.Flush();
                    xmlStream.Position = 0;
                    // A parse failure is only logged; the empty document then makes the publisher
                    // lookup return null, the attribute access throws, and the outer catch ends
                    // the method with null.
                    try {
                        xmlDocument.Load(xmlStream);
                    } catch(Exception ex) {
                        Logger.Log("   - Failed to parse connection info: " + ex.Message);
                    }
                }
                XmlNamespaceManager nsmgr = new XmlNamespaceManager(xmlDocument.NameTable);
                // Feed elements live in the tswf namespace, so every XPath step needs the prefix;
                // unprefixed names would match nothing.
                nsmgr.AddNamespace("tswf", "http://schemas.microsoft.com/ts/2007/05/tswf");
                XmlNodeList resources = xmlDocument.SelectNodes("/tswf:ResourceCollection/tswf:Publisher/tswf:Resources/tswf:Resource", nsmgr);
                XmlNode publisher = xmlDocument.SelectSingleNode("/tswf:ResourceCollection/tswf:Publisher", nsmgr);
                workspaceName = publisher.Attributes["Name"].Value;
                // Start Menu folder named after the publisher with " (RADC)" appended and invalid
                // file-name characters replaced, e.g. publisher "Apps: Main" gives "Apps_ Main
                // (RADC)".
                string baseStartMenuRoot = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\Microsoft\\Windows\\Start Menu\\Programs\\" + toFileName(workspaceName + " (RADC)");
                if(!Directory.Exists(baseStartMenuRoot)) {
                    startMenuRoot = baseStartMenuRoot;
                    Logger.Log("   - default dir " + startMenuRoot);
                } else {
                    // When the base folder exists, tries suffixes (1) to (99) and keeps the first
                    // that does not exist; if all 99 exist, startMenuRoot ends up as the (99)
                    // name.
                    for(int i = 1; i<100; i++) {
                        startMenuRoot = string.Format("{0} ({1})", baseStartMenuRoot, i);
                        if(!Directory.Exists(startMenuRoot)) {
                            break;
                        }
                    }
                }
                foreach(XmlNode resource in resources) {
                    // icon32 is stored, but only iconRaw is downloaded by createFeedResources.
                    XmlNode icon32 = resource.SelectSingleNode("tswf:Icons/tswf:Icon32", nsmgr);
                    XmlNode iconRaw = resource.SelectSingleNode("tswf:Icons/tswf:IconRaw", nsmgr);
                    XmlNode resourceFile = resource.SelectSingleNode("tswf:HostingTerminalServers/tswf:HostingTerminalServer/tswf:ResourceFile", nsmgr);
                    var webFeedResource = new WebFeedResource {
                        alias = resource.Attributes["Alias"].Value,
                        title = resource.Attributes["Title"].Value,
                        id = resource.Attributes["ID"].Value,
                        icon32 = baseUrl + icon32.Attributes["FileURL"].Value,
                        iconRaw = baseUrl + iconRaw.Attributes["FileURL"].Value,
                        resourceFile = baseUrl + resourceFile.Attributes["URL"].Value
                    };
                    webFeedResources.Add(webFeedResource);
                }
                return webFeedResources;
            } catch(Exception ex) {
                Logger.Log(string.Format("   - Exception caught in SerializeConnectionInfo: {0}", ex));
            }
            return null;
        }

        /// <summary>
        /// Creates the workspace folder tree and the Start Menu folder, then saves the feed XML as
        /// workspace.xml when it is present. Directory.CreateDirectory succeeds for folders that
        /// already exist, so repeated runs are fine; any IO exception is logged and swallowed, and
        /// later writes then fail on their own.
        /// </summary>
        static void createWorkspaceFolder(string workspaceFolder, string downloadedFilesFolder, string iconsFolder, string resourceFolder, string xmlFolder, string connectionXml, string workspaceXmlFile, string startMenuRoot) {
            Logger.Log("   - Begin CreateWorkSpaceFolder");
            try {
                Directory.CreateDirectory(workspaceFolder);
                Directory.CreateDirectory(downloadedFilesFolder);
                // Downloaded Files gets its own Icons, Resource and XML subfolders alongside the
                // top-level ones.
                Directory.CreateDirectory(Path.Combine(downloadedFilesFolder, "Icons"));
                Directory.CreateDirectory(Path.Combine(downloadedFilesFolder, "Resource"));
                Directory.CreateDirectory(Path.Combine(downloadedFilesFolder, "XML"));
                Directory.CreateDirectory(iconsFolder);
                Directory.CreateDirectory(resourceFolder);
                Directory.CreateDirectory(xmlFolder);
                Directory.CreateDirectory(startMenuRoot);
                if(!string.IsNullOrEmpty(connectionXml)) {
                    File.WriteAllText(workspaceXmlFile, connectionXml);
                }
            } catch(Exception ex) {
                Logger.Log(string.Format("    - Exception in createWorkspaceFolder: {0}", ex));
            }
        }

        /// <summary>
        /// Replaces each character that is invalid in a file name with '_', e.g. "A/B" becomes
        /// "A_B"; used for icon, .rdp and shortcut names and for the Start Menu folder.
        /// </summary>
        static string toFileName(string name) {
            char[] invalid = Path.GetInvalidFileNameChars();
            return new string(name.Select(c => invalid.Contains(c) ? '_' : c).ToArray());
        }

        /// <summary>
        /// Writes only when the file is missing, so an existing .rdp file keeps its old contents on
        /// refresh.
        /// </summary>
        static void saveFile(string path, string contents) {
            if(!File.Exists(path)) {
                File.WriteAllText(path, contents);
            }
        }

        /// <summary>
        /// Downloads url to path with the forms cookie. Up to retryCount requests are made and a
        /// 200 stops early. Files typed "rdp" are read as text and written only if absent, through
        /// saveFile; every other type is read as bytes and always overwritten.
        /// </summary>
        static void getResource(string url, string path, string filetype, string authenticationCookie) {
            Logger.Log("   - Begin GetResource: " + url);
            HttpWebResponse response = null;
            for(int i = 0; i < retryCount; i++) {
                HttpWebRequest httpWebRequest = (HttpWebRequest) WebRequest.Create(url);
                httpWebRequest.CookieContainer = new CookieContainer();
                httpWebRequest.CookieContainer.Add(new Cookie(FormsAuthentication.FormsCookieName, authenticationCookie, "/", httpWebRequest.RequestUri.Host));
                // GetResponse throws on error statuses, so such an exception leaves the loop at
                // once and propagates to the caller instead of retrying.
                response = (HttpWebResponse) httpWebRequest.GetResponse();
                if(response.StatusCode == HttpStatusCode.OK) {
                    Logger.Log("    - Resource get success");
                    break;
                } else {
                    Logger.Log(string.Format("   - Requesting resource {0} failed with response: {1}", url, response.StatusCode));
                }
            }
            // response holds the last attempt's response even when its status was not 200, so that
            // body is still saved.
            if(response != null) {
                if(filetype == "rdp") {
                    Logger.Log("    - GetResource got RDP file");
                    string responseContent;
                    using(var streamReader = new StreamReader(response.GetResponseStream())) {
                        responseContent = streamReader.ReadToEnd();
                    }
                    saveFile(path, responseContent);
                } else {
                    Logger.Log("    - GetResource got generic resource");
                    // Copies the body in 16 KB chunks until Read returns 0.
                    var byteBuffer = new byte[16384];
                    byte[] responseContent;
                    using(var memoryStream = new MemoryStream()) {
                        int length;
                        while((length = response.GetResponseStream().Read(byteBuffer, 0, byteBuffer.Length)) > 0) {
                            memoryStream.Write(byteBuffer, 0, length);
                        }
                        responseContent = memoryStream.ToArray();
                    }
                    response.Close();
                    File.WriteAllBytes(path, responseContent);
                }
            } else {
                throw new Exception("Feed Resource " + url + " exceeded retry count.");
            }
        }

        /// <summary>
        /// Creates or overwrites startMenuRoot\resourceName.lnk through the Windows Script Host COM
        /// object, pointing at the .rdp file and showing the downloaded icon.
        /// </summary>
        static void createShortcut(string resourceName, string startMenuRoot, string iconPath, string targetFileLocation) {
            Logger.Log("   - Begin CreateShortcut");
            string shortcutFile = Path.Combine(startMenuRoot, resourceName + ".lnk");
            var shell = new IWshRuntimeLibrary.WshShell();
            IWshRuntimeLibrary.IWshShortcut shortcut = (IWshRuntimeLibrary.IWshShortcut) shell.CreateShortcut(shortcutFile);
            Logger.Log("    - Target file location for the shortcut " + targetFileLocation + " start menu root " + startMenuRoot + " iconpath " + iconPath + " resource " + resourceName);
            shortcut.Description = "Remote Desktop Connection";
            shortcut.IconLocation = iconPath;
            shortcut.TargetPath = targetFileLocation;
            shortcut.Save();
        }

        /// <summary>
        /// Writes the HKCU Workspaces\Feeds\{id} key and its empty child keys, recording the URL,
        /// folders, publisher, login cookie and counters. Must run after getConnectionContents and
        /// serializeConnectionResourceInfo, because it reads formsAuthenticationCookie,
        /// feedResources.Count, workspaceName and startMenuRoot.
        /// </summary>
        void createRegEntry() {
            Logger.Log("   - Begin CreateRegEntry");
            var feedRegistryKey = Registry.CurrentUser.CreateSubKey("Software\\Microsoft\\Workspaces\\Feeds", true);
            if(feedRegistryKey == null) {
                Logger.Log("    - ERROR: Registry key `Software\\Microsoft\\Workspaces\\Feeds` came back null!");
            }
            // CreateSubKey opens a key that already exists, so rerunning with the same id does not
            // fail.
            feedRegistryKey.CreateSubKey("{" + id + "}");
            feedRegistryKey.CreateSubKey("{" + id + "}\\ProgIds");
            feedRegistryKey.CreateSubKey("{" + id + "}\\ResourceMap");
            feedRegistryKey.CreateSubKey("{" + id + "}\\SSPInstalledApps");
            feedRegistryKey.CreateSubKey("{" + id + "}\\TaskbarPinIdToPropertyMap");
            feedRegistryKey.Close();

            var feedKey = Registry.CurrentUser.CreateSubKey("Software\\Microsoft\\Workspaces\\Feeds\\{" + id + "}", true);
            if(feedKey == null) {
                Logger.Log("    - ERROR: Registry key `Software\\\\Microsoft\\\\Workspaces\\\\Feeds\\\\{" + id + "}` came back null!");
            }
            feedKey.SetValue("Id", "{" + id + "}");
            // getWorkspaceByUrl matches on this exact value.
            feedKey.SetValue("URL", connectionUrl);
            feedKey.SetValue("ClaimsHint", "");
            feedKey.SetValue("UserName", "");
            feedKey.SetValue("EnableAutoUpdate", (uint) 1, RegistryValueKind.DWord);
            feedKey.SetValue("UseClaimsAuth", (uint) 0, RegistryValueKind.DWord);
            feedKey.SetValue("CreatedTimeHigh", (uint) 30748746, RegistryValueKind.DWord);
            feedKey.SetValue("CreatedTimeLow", (uint) 317899184, RegistryValueKind.DWord);
            feedKey.SetValue("Publisher", workspaceName ?? "");
            feedKey.SetValue("WorkspaceId", "connect." + workspaceId);
            feedKey.SetValue("PublisherNameSuffix", (uint) 0, RegistryValueKind.DWord);
            feedKey.SetValue("WorkspaceFolder", workspaceFolder, RegistryValueKind.ExpandString);
            feedKey.SetValue("StartMenuRoot", startMenuRoot, RegistryValueKind.ExpandString);
            feedKey.SetValue("NumPublishedResources", (uint) 0, RegistryValueKind.DWord);
            feedKey.SetValue("NumDownloadedResourceFiles", (uint) 0, RegistryValueKind.DWord);
            feedKey.SetValue("NumDownloadedIcons", (uint) 0, RegistryValueKind.DWord);
            // Only the program count comes from the feed; the other counters and time pairs are
            // written as zero.
            feedKey.SetValue("NumStartMenuPrograms", (uint) feedResources.Count, RegistryValueKind.DWord);
            feedKey.SetValue("NumStartMenuComputers", (uint) 0, RegistryValueKind.DWord);
            feedKey.SetValue("LastSuccessfulUpdateTimeHigh", (uint) 0, RegistryValueKind.DWord);
            feedKey.SetValue("LastSuccessfulUpdateTimeLow", (uint) 0, RegistryValueKind.DWord);
            feedKey.SetValue("LastAttemptTimeHigh", (uint) 0, RegistryValueKind.DWord);
            feedKey.SetValue("LastAttemptTimeLow", (uint) 0, RegistryValueKind.DWord);
            feedKey.SetValue("FirstFailureTimeHigh", (uint) 0, RegistryValueKind.DWord);
            feedKey.SetValue("FirstFailureTimeLow", (uint) 0, RegistryValueKind.DWord);
            feedKey.SetValue("LastAttemptStatus", (uint) 0, RegistryValueKind.DWord);
            feedKey.SetValue("LastAttemptTitle", "Update successful");
            feedKey.SetValue("LastAttemptDetail", "This connection was successfully updated.");
            // The cookie saved here is the only credential refreshFeeds uses later; it sends it
            // without signing in again.
            feedKey.SetValue("LoginCookie", formsAuthenticationCookie);
            feedKey.SetValue("EnableFileAssociations", (uint) 0, RegistryValueKind.DWord);
            feedKey.SetValue("RDWebServiceURL", rdWebServiceUrl);
            feedKey.SetValue("CreatedThroughSSP", (uint) 0, RegistryValueKind.DWord);
            feedKey.SetValue("SuppressReconnect", (uint) 0, RegistryValueKind.DWord);
            feedKey.Close();
        }

        /// <summary>
        /// Second setup stage, after getConnectionContents: parses the feed, builds folders,
        /// downloads each resource's icon and .rdp file, creates its shortcut, then writes the
        /// registry entry. An exception from any download or shortcut stops the loop before
        /// createRegEntry, so the method returns false and files already written stay in place.
        /// </summary>
        public bool createFeedResources() {
            Logger.Log("  - Begin creating feed resources");
            try {
                feedResources = serializeConnectionResourceInfo();
                // Order matters: startMenuRoot and workspaceName are assigned by the parse on the
                // previous line.
                createWorkspaceFolder(workspaceFolder, downloadedFilesFolder, iconsFolder, resourceFolder, xmlFolder, connectionXml, workspaceXmlFile, startMenuRoot);
                if(feedResources != null) {
                    foreach(WebFeedResource resource in feedResources) {
                        Logger.Log(resource.title + " " + resource.id + " " + resource.icon32 + " " + resource.iconRaw + " " + resource.resourceFile);
                        // Shared base name, e.g. title Mail in workspace Apps gives "Mail (Apps)",
                        // so the icon, .rdp and .lnk files line up by name.
                        string fileName = toFileName(resource.title + " (" + workspaceName + ")");
                        getResource(resource.iconRaw, Path.Combine(iconsFolder, fileName + ".ico"), "img", formsAuthenticationCookie);
                        getResource(resource.resourceFile, Path.Combine(resourceFolder, fileName + ".rdp"), "rdp", formsAuthenticationCookie);
                        createShortcut(fileName, startMenuRoot, Path.Combine(iconsFolder, fileName + ".ico"), Path.Combine(resourceFolder, fileName + ".rdp"));
                    }
                } else {
                    Logger.Log("    - No resources available for webfeed");
                    return false;
                }
                createRegEntry();
                return true;
            } catch(Exception ex) {
                Logger.Log(string.Format("Feed resource creation failed: {0}", ex));
            }
            return false;
        }

        /// <summary>
        /// Static counterpart of the instance parser, used by refresh: it takes the XML and base
        /// URL as arguments, chooses no Start Menu folder, sets no fields, and lets an XML parse
        /// error fall to the catch, returning null.
        /// </summary>
        static List<WebFeedResource> serializeConnectionResourceInfo(string xml, string baseUrl) {
            try {
                var webFeedResources = new List<WebFeedResource>();
                var xmlDocument = new XmlDocument();
                using(MemoryStream xmlStream = new MemoryStream(Encoding.UTF8.GetBytes(xml))) {
                    xmlStream.Flush();
                    xmlStream.Position = 0;
                    xmlDocument.Load(xmlStream);
                }
                XmlNamespaceManager nsmgr = new XmlNamespaceManager(xmlDocument.NameTable);
                nsmgr.AddNamespace("tswf", "http://schemas.microsoft.com/ts/2007/05/tswf");
                XmlNodeList resources = xmlDocument.SelectNodes("/tswf:ResourceCollection/tswf:Publisher/tswf:Resources/tswf:Resource", nsmgr);
                XmlNode publisher = xmlDocument.SelectSingleNode("/tswf:ResourceCollection/tswf:Publisher", nsmgr);
                string workspaceName = publisher.Attributes["Name"].Value;
                foreach(XmlNode resource in resources) {
                    XmlNode icon32 = resource.SelectSingleNode("tswf:Icons/tswf:Icon32", nsmgr);
                    XmlNode iconRaw = resource.SelectSingleNode("tswf:Icons/tswf:IconRaw", nsmgr);
                    XmlNode resourceFile = resource.SelectSingleNode("tswf:HostingTerminalServers/tswf:HostingTerminalServer/tswf:ResourceFile", nsmgr);
                    var webFeedResource = new WebFeedResource {
                        alias = resource.Attributes["Alias"].Value,
                        title = resource.Attributes["Title"].Value,
                        id = resource.Attributes["ID"].Value,
                        icon32 = baseUrl + icon32.Attributes["FileURL"].Value,
                        iconRaw = baseUrl + iconRaw.Attributes["FileURL"].Value,
                        resourceFile = baseUrl + resourceFile.Attributes["URL"].Value
                    };
                    webFeedResources.Add(webFeedResource);
                }
                return webFeedResources;

            } catch(Exception ex) {
                Logger.Log(string.Format("  - Exception in create feed resources: {0}", ex));
                return null;
            }
        }

        /// <summary>
        /// Refresh for one registered feed: re-parses the XML, ensures the folders exist, deletes
        /// .rdp files and shortcuts for resources no longer listed, then downloads icons and .rdp
        /// files and recreates shortcuts. Existing .rdp files are kept because saveFile skips them,
        /// while icons are rewritten.
        /// </summary>
        static bool createFeedResources(string xml, string baseUrl, string workspaceFolder, string workspaceName, string startMenuRoot, string loginCookie) {
            try {
                List<WebFeedResource> webFeedResources = serializeConnectionResourceInfo(xml, baseUrl);
                string iconsFolder = Path.Combine(workspaceFolder, "Icons");
                string resourceFolder = Path.Combine(workspaceFolder, "Resource");
                string xmlFolder = Path.Combine(workspaceFolder, "XML");
                createWorkspaceFolder(workspaceFolder, Path.Combine(workspaceFolder, "Downloaded Files"), iconsFolder, resourceFolder, xmlFolder, xml, Path.Combine(xmlFolder, "workspace.xml"), startMenuRoot);
                string[] list = new string[0]; // Keep track of files downloaded
                // Add local paths to everything
                foreach(WebFeedResource resource in webFeedResources) {
                    // Built exactly as in the download loop below, so it matches the full paths
                    // returned by Directory.GetFiles.
                    string rdpPath = Path.Combine(resourceFolder, toFileName(resource.title + " (" + workspaceName + ")") + ".rdp");
                    list = list.Append(rdpPath).ToArray();
                    Logger.Log(" - Added " + rdpPath + " to the list");
                }
                // Remove any unused files
                foreach(string file in Directory.GetFiles(resourceFolder)) {
                    // Contains compares full paths ordinally, so a file differing only in letter
                    // case from an expected name counts as stale.
                    if(!list.Contains(file)) {
                        Logger.Log(" - " + file + " not found in resource file path list. Deleting old entry.");
                        // Remove links and rdp files
                        string rdpFile = Path.GetFileNameWithoutExtension(file);
                        // The shortcut name comes from the .rdp file name, e.g. Mail (Apps).rdp
                        // removes Mail (Apps).lnk; File.Delete does not throw when the file is
                        // absent.
                        File.Delete(Path.Combine(startMenuRoot, rdpFile + ".lnk"));
                        File.Delete(file);
                    } else {
                        Logger.Log(" - " + file + " found in resource file path list.");
                    }
                }
                if(webFeedResources != null) {
                    foreach(WebFeedResource resource in webFeedResources) {
                        // Save icons and resource files
                        string fileName = toFileName(resource.title + " (" + workspaceName + ")");
                        getResource(resource.iconRaw, Path.Combine(iconsFolder, fileName + ".ico"), "img", loginCookie);
                        getResource(resource.resourceFile, Path.Combine(resourceFolder, fileName + ".rdp"), "rdp", loginCookie);
                        createShortcut(fileName, startMenuRoot, Path.Combine(iconsFolder, fileName + ".ico"), Path.Combine(resourceFolder, fileName + ".rdp"));
                    }
                } else {
                    Logger.Log(" - No resources available in the webfeed");
                    return false;
                }
                return true;
            } catch(Exception ex) {
                Logger.Log(string.Format(" - Exception in createFeedResources: {0}", ex));
                return false;
            }
        }

        /// <summary>
        /// Refreshes every feed under HKCU Workspaces\Feeds with its stored LoginCookie, rebuilding
        /// baseUrl from WorkspaceId. Returns true only when each feed has a cookie, yields
        /// non-empty XML and refreshes successfully. A failing feed sets the result to false while
        /// later feeds are still processed, but an exception, such as a missing value or a rejected
        /// request, ends the whole pass with false.
        /// </summary>
        public static bool refreshFeeds() {
            try {
                RegistryKey regkey = Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Workspaces\\Feeds", true);
                string[] subKeys = regkey.GetSubKeyNames();
                regkey.Close();
                bool refreshed = true;
                foreach(string subkey in subKeys) {
                    regkey = Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Workspaces\\Feeds\\" + subkey, true);
                    string loginCookie = regkey.GetValue("LoginCookie").ToString();
                    string sourceUrl = regkey.GetValue("URL").ToString();
                    string startMenuRoot = regkey.GetValue("StartMenuRoot").ToString();
                    string workspaceFolder = regkey.GetValue("WorkspaceFolder").ToString();
                    string workspaceId = regkey.GetValue("WorkspaceId").ToString();
                    string workspaceName = regkey.GetValue("Publisher").ToString();
                    string baseUrl = "https://" + workspaceId.Split(new char[] { '.' }, 2)[1];
                    regkey.Close();
                    if(!string.IsNullOrEmpty(loginCookie)) {
                        string xml = getConnectionXml(sourceUrl, loginCookie);
                        if(!string.IsNullOrEmpty(xml)) {
                            // &= keeps the result false once any feed has failed.
                            refreshed &= createFeedResources(xml, baseUrl, workspaceFolder, workspaceName, startMenuRoot, loginCookie);
                            continue;
                        }
                    }
                    refreshed = false;
                }
                return refreshed;
            } catch(Exception ex) {
                Logger.Log(string.Format(" - Exception in refreshFeeds: {0}", ex));
                return false;
            }
        }

        /// <summary>
        /// One resource entry parsed from the feed; its URL properties already include baseUrl.
        /// </summary>
        class WebFeedResource {
            public string iconRaw { get; set; }
            public string icon32 { get; set; }
            public string id { get; set; }
            public string alias { get; set; }
            public string title { get; set; }
            public string resourceFile { get; set; }

            public WebFeedResource() { }
        }
    }
}
