/*
 * Builds the app lists shown for each domain. VeldatoDomain.get reads every file in a domain
 * folder, and VeldatoApp.get derives each file's display name and a PNG icon cached in an icons
 * subfolder.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Drawing.Imaging;

namespace core.RDP
{
    
    class VeldatoApp
    {
        public string path { get; set; }
        public string name { get; set; }
        public string iconPath { get; set; }

        public static VeldatoApp get(string path)
        {
            Logger.Log("  - Parsing remote app: " + path);
            VeldatoApp app = new VeldatoApp 
            {
                path = path
            };
            string fileName = Path.GetFileNameWithoutExtension(path);
            int suffixIndex = fileName.LastIndexOf("(");
            // The name drops everything from the last '(' and is trimmed, so "Mail (Remote)"
            // becomes "Mail"; without a '(' the whole file name is kept.
            app.name = (suffixIndex >= 0 ? fileName.Remove(suffixIndex) : fileName).Trim();
            app.iconPath = getAppIconPath(path);
            return app;
        }

        private static string getAppIconPath(string path)
        {
            string iconDir = Path.Combine(Path.GetDirectoryName(path), "icons");
            string iconImage = Path.GetFileNameWithoutExtension(path) + ".png";
            string iconPath = Path.Combine(iconDir, iconImage);

            // Icons are extracted only once; later calls reuse the existing PNG.
            if(!File.Exists(iconPath))
            {
                Directory.CreateDirectory(iconDir);
                System.Drawing.Icon
                    .ExtractAssociatedIcon(path)
                    .ToBitmap()
                    .Save(iconPath, ImageFormat.Png);
            }

            return iconPath;
        }
    }


    class VeldatoDomain
    {

        public string name { get; set; }
        public List<VeldatoApp> apps { get; set; }

        public static VeldatoDomain get(string domainPath)
        {
            Logger.Log(" - Parsing VeldatoApp Domain: " + domainPath);
            VeldatoDomain domain = new VeldatoDomain();
            // The domain name is the last backslash-separated segment of the folder path.
            domain.name = domainPath.Split('\\').Last();
            domain.apps = new List<VeldatoApp>();
            // GetFiles lists only files, so the icons subfolder created beside the apps is not
            // itself parsed as an app.
            foreach(string path in Directory.GetFiles(domainPath))
            {
                domain.apps.Add(VeldatoApp.get(path));
            }
            
            return domain;
        }
    }

}
