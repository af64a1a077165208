/*
 * Describes IIS websites as Name and Path text, reading them through the IIS administration API.
 * Any error is turned into the text Not found instead of being thrown.
 */
using Microsoft.Win32;
using Microsoft.Web.Administration;
namespace STOPEPAsynchPlugin
{
    class WebSiteMethods
    {
        public enum WebsiteType
        {
            Default = 0,
            Other = 1
        }

        /// <summary>
        /// Gets the IIS websites info, Default or Other
        /// </summary>
        public static string GetWebSites(WebsiteType siteType)
        {
            string outputString = string.Empty;
            try
            {
                using (ServerManager serverManager = new ServerManager())
                {
                    Site website;
                    RegistryKey key;

                
                    switch (siteType)
                    {
                        case WebsiteType.Default:
                            try
                            {                            
                                // If the site lookup or any step of the path chain fails, the IIS
                                // root path recorded in the registry is reported under the default
                                // site name instead.
                                website = serverManager.Sites["Default Web Site"];
                                outputString = "Name: " + website.Name + ", Path: " + website.Applications["/"].VirtualDirectories[0].Attributes["physicalPath"].Value.ToString();
                            }
                            catch
                            {
                                key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\INetStp");

                                // An error in this fallback is caught by the outer handler, which
                                // gives Not found.
                                outputString = "Name: Default Web Site, Path: " + key.GetValue("PathWWWRoot").ToString();
                                key.Close();
                            }
                            break;

                        case WebsiteType.Other:
                            {                          
                                Configuration config = serverManager.GetApplicationHostConfiguration();
                                ConfigurationSection sitesSection = config.GetSection("system.applicationHost/sites");
                                ConfigurationElementCollection sitesCollection = sitesSection.GetCollection();

                                // Each site except the default one appends Name: x, Path: y; so
                                // the result ends with a semicolon, and it is empty when no other
                                // site exists.
                                foreach (Site site in serverManager.Sites)
                                {
                                    if (site.Name != "Default Web Site")
                                    {
                                        // A site without a root application or virtual directory
                                        // throws, and the outer handler then replaces everything
                                        // collected so far with Not found.
                                        outputString = outputString + "Name: " + site.Name + ", Path: " + site.Applications["/"].VirtualDirectories[0].Attributes["physicalPath"].Value.ToString() + ";";
                                    }
                                }

                                break;
                            }
                        default:
                            break;
                    }
                }
            }
            catch
            {
               outputString = "Not found";
            }

            return outputString;
        }
    }
}
