/*
 * Finds the landscape XML files, loads them, and collects the SAPGUI service entries, message
 * servers and routers they declare into static collections that getIniValues later reads. The
 * search order is the SAPLOGON_LSXML_FILE variable, then the roaming application data folder, then
 * the registry. loadConfig enqueues every file found and parses documents until the queue is
 * empty, and an Includes section can add more files to that queue while parsing runs. getIniValues
 * copies one collected service into caller-supplied fixed-size byte buffers. loadConfig must run
 * before getIniValues. Nothing here clears the collections, so each call to loadConfig adds to
 * what earlier calls collected.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using Microsoft.Win32;
using System.Xml;
using System.Collections;

namespace SAP.Middleware.Connector
{
    class SAPUILandscapeXMLProcessor
    {
        /// <summary>
        /// Every path ever enqueued, matched as an exact string, so no file loads twice, even when
        /// includes refer back to each other.
        /// </summary>
        private static List<string> uniqueFileNames = new List<string>();
        /// <summary>
        /// Loaded documents waiting to be parsed; parseXML appends included documents to the back
        /// while the queue is being drained.
        /// </summary>
        private static Queue<XmlDocument> xmlFiles = new Queue<XmlDocument>();

        /// <summary>
        /// Services in the order they were parsed, which is what getIniValues indexes. The two
        /// dictionaries are keyed by uuid, and a later entry with the same uuid replaces the
        /// earlier one.
        /// </summary>
        private static List<XMLSystemInfo> services = new List<XMLSystemInfo>();
        private static Dictionary<string, XMLServerInfo> messageServers = new Dictionary<string, XMLServerInfo>();
        private static Dictionary<string, XMLRouterInfo> routers = new Dictionary<string, XMLRouterInfo>();


        /// <summary>
        /// Loads the file at once, so a missing or malformed file throws here rather than when the
        /// queue is parsed. XmlResolver is null, so external resources such as a DTD are not
        /// fetched.
        /// </summary>
        internal static void addToWaitingQueue(string filePath)
        {
            if (!uniqueFileNames.Contains(filePath))
            {
                uniqueFileNames.Add(filePath);
                XmlDocument newDoc = new XmlDocument();
                newDoc.XmlResolver = null;
                newDoc.Load(filePath);
                xmlFiles.Enqueue(newDoc);
            }
        }

        /// <summary>
        /// Returns the files in a fixed order: local landscape, global landscape, server landscape,
        /// core server landscape. It returns null when none is found. An environment variable
        /// naming a directory or an existing file short-circuits the other sources.
        /// </summary>
        internal static string[] getXMLLocation(string regKeyPrefix)
        {
            RegistryKey key;

            string[] xmlLocs = null;
            string rootFile = Environment.GetEnvironmentVariable("SAPLOGON_LSXML_FILE");
            string globalFile;
            string xmlPathOnServer = null;
            string coreXmlPathOnServer = null;

            if (!string.IsNullOrEmpty(rootFile))
            {
                if (Directory.Exists(rootFile))
                {
                    string globalRoot;
                    string localRoot = Path.Combine(rootFile, "SAPUILandscape.xml");
                    globalRoot = Path.Combine(rootFile, "SAPUILandscapeGlobal.xml");
                    if (File.Exists(localRoot))
                    {
                        if (File.Exists(globalRoot))
                        {
                            xmlLocs = new string[] { localRoot, globalRoot };
                        }
                        else
                        {
                            xmlLocs = new string[] { localRoot };
                        }
                    }
                    else if (File.Exists(globalRoot))
                    {
                        xmlLocs = new string[] { globalRoot };
                    }
                }
                // A directory that holds neither file leaves xmlLocs null, and the File.Exists
                // check below then fails for a directory, so the search falls through to the
                // defaults.
                if (xmlLocs != null) return xmlLocs;

                if (File.Exists(rootFile))
                {
                    if (rootFile.EndsWith("SAPUILandscape.xml"))
                    {
                        // For example, C:\cfg\SAPUILandscape.xml loses ".xml" (4 characters) and
                        // gains "Global.xml", giving C:\cfg\SAPUILandscapeGlobal.xml as the
                        // companion.
                        globalFile = rootFile.Substring(0, rootFile.Length - 4) + "Global.xml";
                        if (File.Exists(globalFile))
                        {
                            xmlLocs = new string[2];
                            xmlLocs[0] = rootFile;
                            xmlLocs[1] = globalFile;
                        }
                    }
                    // Any other existing file, or a missing global companion, yields just the
                    // named file.
                    if (xmlLocs == null)
                    {
                        xmlLocs = new string[] { rootFile };
                    }
                    return xmlLocs;
                }
            }

            rootFile = Path.Combine(Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SAP"), "Common"), "SAPUILandscape.xml");
            globalFile = Path.Combine(Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SAP"), "Common"), "SAPUILandscapeGlobal.xml");
            if (!File.Exists(rootFile))
            {
                rootFile = null;
            }
            if (!File.Exists(globalFile))
            {
                globalFile = null;
            }

            // The registry is read only for files not found in application data. HKCU is read
            // first, and HKLM is used when the HKCU value is empty or is not an existing
            // directory.
            if (rootFile == null || globalFile == null)
            {
                string pathConfigFilesLocal = null;
                key = Registry.CurrentUser.OpenSubKey(regKeyPrefix + "SAP\\SAPLogon\\Options");
                if (key != null) pathConfigFilesLocal = (string)key.GetValue("PathConfigFilesLocal");
                if (key != null) key.Close();

                if (string.IsNullOrEmpty(pathConfigFilesLocal) || !Directory.Exists(pathConfigFilesLocal))
                {
                    key = Registry.LocalMachine.OpenSubKey(regKeyPrefix + "SAP\\SAPLogon\\Options");
                    if (key != null) pathConfigFilesLocal = (string)key.GetValue("PathConfigFilesLocal");
                    if (key != null) key.Close();
                }

                if (!string.IsNullOrEmpty(pathConfigFilesLocal) && Directory.Exists(pathConfigFilesLocal))
                {
                    if (rootFile == null && File.Exists(Path.Combine(pathConfigFilesLocal, "SAPUILandscape.xml")))
                    {
                        rootFile = Path.Combine(pathConfigFilesLocal, "SAPUILandscape.xml");
                    }
                    if (globalFile == null && File.Exists(Path.Combine(pathConfigFilesLocal, "SAPUILandscapeGlobal.xml")))
                    {
                        globalFile = Path.Combine(pathConfigFilesLocal, "SAPUILandscapeGlobal.xml");
                    }
                }
            }
            // The server landscape path prefers HKCU and falls back to HKLM, while the core path
            // below prefers HKLM and falls back to HKCU. Neither path is checked for existence.
            key = Registry.CurrentUser.OpenSubKey(regKeyPrefix + "SAP\\SAPLogon\\Options");
            if (key != null) xmlPathOnServer = (string)key.GetValue("LandscapeFileOnServer");
            if (key != null) key.Close();
            if (string.IsNullOrEmpty(xmlPathOnServer))
            {
                key = Registry.LocalMachine.OpenSubKey(regKeyPrefix + "SAP\\SAPLogon\\Options");
                if (key != null) xmlPathOnServer = (string)key.GetValue("LandscapeFileOnServer");
                if (key != null) key.Close();
            }

            key = Registry.LocalMachine.OpenSubKey(regKeyPrefix + "SAP\\SAPLogon\\Options");
            if (key != null) coreXmlPathOnServer = (string)key.GetValue("CoreLandscapeFileOnServer");
            if (key != null) key.Close();
            if (string.IsNullOrEmpty(coreXmlPathOnServer))
            {
                key = Registry.CurrentUser.OpenSubKey(regKeyPrefix + "SAP\\SAPLogon\\Options");
                if (key != null) coreXmlPathOnServer = (string)key.GetValue("CoreLandscapeFileOnServer");
                if (key != null) key.Close();
            }

            int xmlCount = 0;
            int index = 0;
            
            // Only non-null entries are counted and filled in order. For example, if only the
            // global and core files are found, the result is {global, core}.
            xmlCount = (rootFile != null) ? 1 : 0;
            if (globalFile != null) xmlCount++;
            if (xmlPathOnServer != null) xmlCount++;
            if (coreXmlPathOnServer != null) xmlCount++;

            if (xmlCount == 0)
            {
                return null;
            }
            else
            {
                xmlLocs = new string[xmlCount];
                if (rootFile != null)
                {
                    xmlLocs[0] = rootFile;
                    index = 1;
                }
                if (globalFile != null)
                {
                    xmlLocs[index] = globalFile;
                    index++;
                }
                if (xmlPathOnServer != null)
                {
                    xmlLocs[index] = xmlPathOnServer;
                    index++;
                }
                if (coreXmlPathOnServer != null)
                {
                    xmlLocs[index] = coreXmlPathOnServer;
                }
            }
            return xmlLocs;
        }

        /// <summary>
        /// Writes either the first located path or an error text into rootLocation. It returns -1
        /// when no file is found, otherwise the number of services collected so far.
        /// </summary>
        internal static int loadConfig(string regKeyPrefix, StringBuilder rootLocation)
        {
            string[] sysXmlFiles = getXMLLocation(regKeyPrefix);
            if (sysXmlFiles == null)
            {
                rootLocation.Append("Unable to find landscape XML file");
                return -1;
            }
            else
            {
                rootLocation.Append(sysXmlFiles[0]);
            }

            // All top-level files are enqueued before parsing begins, so their includes are parsed
            // after every top-level file.
            for (int i = 0; i < sysXmlFiles.Length; i++)
            {
                addToWaitingQueue(sysXmlFiles[i]);
            }

            // The queue can grow inside this loop, because parseXML enqueues included files.
            while (xmlFiles.Count > 0)
            {
                parseXML(xmlFiles.Dequeue());
            }

            return services.Count;
        }

        /// <summary>
        /// index must be below the count returned by loadConfig. The buffer sizes assumed are:
        /// name, serverHost and sapRouter 1024; sysNo_service and logonGroup 16; codepage 5;
        /// sncPartnerName 256; error 4096. sncQop, sncMode and sncNoSSO get one byte each with no
        /// terminator. It returns 0 on success, or -1 with a message in error. Buffers the entry
        /// does not need, such as sapRouter without a router, are left untouched.
        /// </summary>
        internal unsafe static int getIniValues(int index, byte* name, byte* serverHost, byte* sysNo_service, byte* logonGroup, byte* sapRouter, byte* codepage, byte* sncQop, byte* sncPartnerName, byte* sncMode, byte* sncNoSSO, byte* error)
        {
            XMLSystemInfo system = services[index];
            XMLServerInfo server = null;
            XMLRouterInfo router = null;

            if (string.IsNullOrEmpty(system.Name))
            {
                setStringValue(error, 4096, "Found invalid entry in \"Services\": no \"name\" attribute.");
                return -1;
            }
            if (string.IsNullOrEmpty(system.Server))
            {
                setStringValue(error, 4096, "Found invalid entry " + system.Name +
                    " in \"Services\": \"server\" attribute is null.");
                return -1;
            }

            //set name
            setStringValue(name, 1024, system.Name);


            // Mode "1" is a direct connection whose server has the form host:NN. For "apphost:00"
            // the colon sits at 7, and 7 lies in the range 1 to 8 for length 10, so host is
            // "apphost" and the service is the last two characters, "00".
            if (system.Mode != null && system.Mode.Equals("1"))
            {//no group logon
                int colonIndex = system.Server.IndexOf(":");
                // This rejects a colon that is missing, comes first, or is the last character.
                if (colonIndex < 1 || colonIndex > (system.Server.Length - 2))
                {//no ':', at the beggining or at the end
                    setStringValue(error, 4096, "Entry " + system.Name + " has invalid format in \"server\" attribute: " + system.Server + ".");
                    return -1;
                }
                string host = system.Server.Substring(0, colonIndex);
                string serviceNo = system.Server.Substring(system.Server.Length - 2);
                //set serverHost
                setStringValue(serverHost, 1024, host);
                //set sysNo/service
                setStringValue(sysNo_service, 16, serviceNo);
                //set logonGroup ""
                logonGroup[0] = 0;
            }
            else
            {//use group logon
                // For group logon, msid is looked up against message-server uuids, and the
                // service's server attribute becomes the logon group.
                if (string.IsNullOrEmpty(system.MSId))
                {
                    setStringValue(error, 4096, "Entry " + system.Name + " uses Group Logon, but \"msid\" attribute is null.");
                    return -1;
                }
                if (messageServers.TryGetValue(system.MSId, out server))
                {//found matching message server
                    //set serverHost
                    setStringValue(serverHost, 1024, server.Host);
                    //set sysNo/service
                    setStringValue(sysNo_service, 16, server.Port);
                    //set logonGroup
                    setStringValue(logonGroup, 16, system.Server);

                    // A router found through the message server can be replaced below, because the
                    // system's own routerid is written afterwards and wins.
                    if (!string.IsNullOrEmpty(server.RouterId) && routers.TryGetValue(server.RouterId, out router))
                    {//found router from server info
                        setStringValue(sapRouter, 1024, router.Router);
                    }
                }
                else
                {
                    setStringValue(error, 4096, "Entry " + system.Name + " uses Group Logon, but no message server found for \"msid=" +
                            system.MSId + "\".");
                    return -1;
                }
            }

            if (!string.IsNullOrEmpty(system.RouterId) && routers.TryGetValue(system.RouterId, out router))
            { //found router from system info
                setStringValue(sapRouter, 1024, router.Router);
            }

            //set codepage
            if (!string.IsNullOrEmpty(system.Codepage))
            {
                setStringValue(codepage, 5, system.Codepage);
            }

            // Only the first character of sncop is copied as the QoP byte. sncMode is '0' only
            // when sncop is exactly "0", and '1' otherwise. The QoP byte is written before sncname
            // is checked, so an error return can leave it set.
            if (system.SncChoice != null && !system.SncChoice.Equals("-1"))
            {// "-1" is No-SNC
                sncQop[0] = (byte)system.SncChoice[0];
                if (string.IsNullOrEmpty(system.SncName))
                {
                    setStringValue(error, 4096, "Entry " + system.Name + " uses SNC, but \"sncname\" attribute is null.");
                    return -1;
                }
                else
                {
                    setStringValue(sncPartnerName, 256, system.SncName);
                }
                sncMode[0] = (byte)(system.SncChoice.Equals("0") ? '0' : '1');
                if (system.SncNoSSO != null)
                {
                    sncNoSSO[0] = (byte)system.SncNoSSO[0];
                }
            }

            return 0;
        }

        internal static void parseXML(XmlDocument doc)
        {
            // Skips the node before the root, such as the XML declaration. When the root element
            // is the only top-level node, NextSibling is null and FirstChild is used instead.
            XmlNode docRoot = doc.FirstChild.NextSibling;
            if (docRoot == null)
            {
                docRoot = doc.FirstChild;
            }

            XmlNodeList nodeList = docRoot.ChildNodes;
            // Section names are matched case-sensitively and other children are ignored.
            // Cross-references are resolved only in getIniValues, so section order does not
            // matter.
            for (int i = 0; i < nodeList.Count; i++)
            {
                XmlNode node = nodeList.Item(i);
                if (node.Name.Equals("Includes"))
                {
                    processIncludes(node);
                }
                else if (node.Name.Equals("Services"))
                {
                    processServices(node);
                }
                else if (node.Name.Equals("Messageservers"))
                {
                    processMSs(node);
                }
                else if(node.Name.Equals("Routers"))
                {
                    processRouters(node);
                }
            }
        }

        /// <summary>
        /// Orders include entries by ascending index and enqueues their urls in that order. A
        /// missing url attribute throws a NullReferenceException, and a non-numeric index makes
        /// int.Parse throw.
        /// </summary>
        internal static void processIncludes(XmlNode node)
        {
            if (node.HasChildNodes)
            {
                XMLIncludeInfo include;
                LinkedList<XMLIncludeInfo> includeInfos = new LinkedList<XMLIncludeInfo>();
                LinkedListNode<XMLIncludeInfo> includeInfoNode;

                foreach (XmlNode child in node.ChildNodes)
                {
                    // Nodes without attributes, such as text and comments, return null here and
                    // are skipped.
                    if (child.Attributes == null) continue;
                    include = new XMLIncludeInfo();
                    include.url = child.Attributes["url"].Value;
                    if (child.Attributes["index"] != null)
                    {
                        include.index = int.Parse(child.Attributes["index"].Value);
                    }
                    else
                    {
                        include.index = 0;//default value
                    }

                    includeInfoNode = includeInfos.First;
                    if (includeInfoNode == null)
                    {
                        includeInfos.AddFirst(include);
                        continue;
                    }
                    // Each new entry goes before the first entry whose index is equal or greater,
                    // so entries with equal indices end up in reverse document order. For example,
                    // a(2), b(1), c(1) becomes c, b, a.
                    while (includeInfoNode != null)
                    {
                        if (includeInfoNode.Value.index >= include.index)
                        {
                            includeInfos.AddBefore(includeInfoNode, include);
                            break;
                        }
                        else
                        {
                            includeInfoNode = includeInfoNode.Next;
                            if (includeInfoNode == null)
                            {//insert after last element
                                includeInfos.AddLast(include);
                                break;
                            }
                        }
                    }
                }

                // addToWaitingQueue loads each file immediately and skips paths already seen.
                includeInfoNode = includeInfos.First;
                if (includeInfoNode != null)
                {
                    do
                    {
                        addToWaitingQueue(includeInfoNode.Value.url);
                        includeInfoNode = includeInfoNode.Next;
                    } while (includeInfoNode != null);
                }
            }
        }

        /// <summary>
        /// Records only children with type="SAPGUI". Unknown attributes are ignored and absent ones
        /// stay null. Entries without a name or server are still kept; getIniValues rejects them
        /// later.
        /// </summary>
        internal static void processServices(XmlNode node)
        {
            if (node.HasChildNodes)
            {
                XMLSystemInfo systemInfo;
                foreach (XmlNode child in node.ChildNodes)
                {
                    if (child.Attributes != null && child.Attributes["type"] != null && child.Attributes["type"].Value.Equals("SAPGUI"))
                    {//only record SAPGUI systems
                        systemInfo = new XMLSystemInfo();
                        foreach (XmlAttribute atr in child.Attributes)
                        {
                            if (atr.Name.Equals("name"))
                            {
                                systemInfo.Name = atr.Value;
                            }
                            else if (atr.Name.Equals("mode"))
                            {
                                systemInfo.Mode = atr.Value;
                            }
                            else if (atr.Name.Equals("server"))
                            {
                                systemInfo.Server = atr.Value;
                            }
                            else if (atr.Name.Equals("msid"))
                            {
                                systemInfo.MSId = atr.Value;
                            }
                            else if (atr.Name.Equals("routerid"))
                            {
                                systemInfo.RouterId = atr.Value;
                            }
                            else if (atr.Name.Equals("sapcpg"))
                            {
                                systemInfo.Codepage = atr.Value;
                            }
                            else if (atr.Name.Equals("sncname"))
                            {
                                systemInfo.SncName = atr.Value;
                            }
                            else if (atr.Name.Equals("sncop"))
                            {
                                systemInfo.SncChoice = atr.Value;
                            }
                            else if (atr.Name.Equals("sncnosso"))
                            {
                                systemInfo.SncNoSSO = atr.Value;
                            }
                            else if (atr.Name.Equals("uuid"))
                            {
                                systemInfo.UUID = atr.Value;
                            }
                        }
                        services.Add(systemInfo);
                    }
                }
            }
        }

        /// <summary>
        /// Stores each message server under its uuid. A child without a uuid attribute leaves a
        /// null key, which the dictionary indexer rejects with an exception.
        /// </summary>
        internal static void processMSs(XmlNode node)
        {
            if (node.HasChildNodes)
            {
                XMLServerInfo serverInfo;
                foreach (XmlNode child in node.ChildNodes)
                {
                    if (child.Attributes == null) continue;
                    serverInfo = new XMLServerInfo();
                    foreach (XmlAttribute atr in child.Attributes)
                    {
                        if (atr.Name.Equals("name"))
                        {
                            serverInfo.Name = atr.Value;
                        }
                        else if (atr.Name.Equals("host"))
                        {
                            serverInfo.Host = atr.Value;
                        }
                        else if (atr.Name.Equals("port"))
                        {
                            serverInfo.Port = atr.Value;
                        }
                        else if (atr.Name.Equals("routerid"))
                        {
                            serverInfo.RouterId = atr.Value;
                        }
                        else if (atr.Name.Equals("uuid"))
                        {
                            serverInfo.UUID = atr.Value;
                        }
                    }
                    messageServers[serverInfo.UUID] = serverInfo;
                }
            }
        }

        /// <summary>
        /// Stores each router under its uuid with the same overwrite and null-key behaviour as
        /// message servers, and getIniValues matches routerid values against these keys.
        /// </summary>
        internal static void processRouters(XmlNode node)
        {
            if (node.HasChildNodes)
            {
                XMLRouterInfo routerInfo;
                foreach (XmlNode child in node.ChildNodes)
                {
                    if (child.Attributes == null) continue;
                    routerInfo = new XMLRouterInfo();
                    foreach (XmlAttribute atr in child.Attributes)
                    {
                        if (atr.Name.Equals("name"))
                        {
                            routerInfo.Name = atr.Value;
                        }
                        else if (atr.Name.Equals("router"))
                        {
                            routerInfo.Router = atr.Value;
                        }
                        else if (atr.Name.Equals("uuid"))
                        {
                            routerInfo.UUID = atr.Value;
                        }
                    }
                    routers[routerInfo.UUID] = routerInfo;
                }
            }
        }

        /// <summary>
        /// Copies at most length - 1 characters and always writes a terminating 0. Each char is cut
        /// to its low byte, so characters above 255 do not keep their value. For example, with
        /// length 16 and a 20-character value, 15 bytes are copied and dest[15] is set to 0. length
        /// must be at least 1.
        /// </summary>
        internal unsafe static void setStringValue(byte* dest, int length, string value)
        {
            int i;
            int valueLength = value.Length;
            length--;//reserve space for 0
            if (valueLength > length)
            {
                valueLength = length;
            }
            for (i = 0; i < valueLength; i++)
            {
                dest[i] = (byte)value[i];
            }
            dest[i] = 0;
        }
    }
}
