/*
 * Builds the list of SimObjects folders for a Prepar3D v4 install by merging several sources in a
 * fixed order: folders registered through AddLocalSimObjectsPath, SimObjectPaths lines from the
 * simulator's main config file, the simobjects.cfg and add-ons.cfg files under both the per-user
 * and the all-users application data folders, and the add-on.xml of each active package those
 * files list. GetSimObjectsPaths drives the whole pass and loads the four AddOnConfig fields
 * before the helpers read them. GetEncoding picks each config file's text encoding from its
 * byte-order mark.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Xml.Serialization;

namespace P3DAircraftSelector
{
    /// <summary>
    /// The main Simulator object on which all other actions are based. 
    /// </summary>
    public class Simulator
    {
        /// <summary>
        /// Selects which simulator's config locations are loaded; P3D_V4 is the only enum value.
        /// </summary>
        private SIMULATOR type;
        public string SimDirectory;
        public ConfigFile simConfigFile;
        public AddOnConfig objectsConfigFile;
        public AddOnConfig userObjectsConfigFile;
        public AddOnConfig discoveredAddons;
        public AddOnConfig installedAddons;
        /// <summary>
        /// Folders from AddLocalSimObjectsPath; each one already existed when it was added.
        /// </summary>
        private List<string> localPaths = new List<string>();

        public Simulator(SIMULATOR type, string installPath, string configFile)
        {
            SimDirectory = installPath;
            simConfigFile = new ConfigFile(configFile);
            this.type = type;
        }

        /// <summary>
        /// Refills retList in source order: local folders, main config, all-users simobjects.cfg,
        /// per-user simobjects.cfg, per-user add-ons.cfg, all-users add-ons.cfg. Duplicates are
        /// kept, so a folder named in two sources appears twice.
        /// </summary>
        public void GetSimObjectsPaths(List<string> retList)
        {
            retList.Clear();
            if (type == SIMULATOR.P3D_V4)
            {
                // The per-user files are stored under the roaming application data folder; they
                // fill userObjectsConfigFile and discoveredAddons.
                string appdataPath = System.Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                string p3dPath = System.IO.Path.Combine(System.IO.Path.Combine(appdataPath, "Lockheed Martin"), "Prepar3D v4");
                string filePath = System.IO.Path.Combine(p3dPath, "add-ons.cfg");
                Encoding enc = GetEncoding(filePath);
                discoveredAddons = new AddOnConfig(filePath, enc);

                filePath = System.IO.Path.Combine(p3dPath, "simobjects.cfg");
                enc = GetEncoding(filePath);
                userObjectsConfigFile = new AddOnConfig(filePath, enc);


                // The all-users copies of the same two files, under the common application data
                // folder, fill objectsConfigFile and installedAddons.
                string commonAppdataPath = System.Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                p3dPath = System.IO.Path.Combine(System.IO.Path.Combine(commonAppdataPath, "Lockheed Martin"), "Prepar3D v4");
                filePath = System.IO.Path.Combine(p3dPath, "add-ons.cfg");
                enc = GetEncoding(filePath);
                installedAddons = new AddOnConfig(filePath, enc);

                filePath = System.IO.Path.Combine(p3dPath, "simobjects.cfg");
                enc = GetEncoding(filePath);
                objectsConfigFile = new AddOnConfig(filePath, enc);
            }
            // For any type other than P3D_V4 the four AddOnConfig fields keep whatever an earlier
            // call left, which is null on a new instance; the helpers skip null configs.
            retList.AddRange(localPaths);
            AddPathsFromConfigFile(retList);
            AddPathsFromAddonCfg(objectsConfigFile, retList);
            AddPathsFromAddonCfg(userObjectsConfigFile, retList);
            AddPathsFromAddonCfg(discoveredAddons, retList);
            AddPathsFromAddonCfg(installedAddons, retList);
        }
        public void AddLocalSimObjectsPath(String subdir)
        {
            // A null subdir becomes empty, so it resolves to SimDirectory itself.
            string tpath = subdir == null ? "" : subdir;
            if (!System.IO.Path.IsPathRooted(tpath))
            {
                tpath = System.IO.Path.Combine(this.SimDirectory, tpath);
            }
            // A folder that does not exist is dropped silently rather than stored.
            if (System.IO.Directory.Exists(tpath))
            {
                localPaths.Add(tpath);
            }
        }

        /// <summary>
        /// Reads the [Main] section of the simulator config and adds each existing folder named on
        /// a line containing SimObjectPaths, matched without regard to case.
        /// </summary>
        private void AddPathsFromConfigFile(List<string> retList)
        {
            if (simConfigFile != null && simConfigFile.fileName != null)
            {
                if (File.Exists(simConfigFile.fileName))
                {
                    simConfigFile.ReadData();
                    CfgSection sect = simConfigFile.GetSection("[Main]");
                    if (sect != null)
                    {
                        foreach (string line in sect.body)
                        {
                            if (line.ToLower().Contains("SimObjectPaths".ToLower()))
                            {
                                string sPath = line.Split('=')[1].Trim();
                                // Text after "//" is cut off, so "SimObjects // note" yields
                                // "SimObjects " before it is combined with SimDirectory.
                                if (sPath.Contains("//"))
                                {
                                    sPath = sPath.Substring(0, sPath.IndexOf("//"));
                                }
                                if (!System.IO.Path.IsPathRooted(sPath))
                                {
                                    sPath = System.IO.Path.Combine(this.SimDirectory, sPath);
                                }
                                if (Directory.Exists(sPath))
                                {
                                    retList.Add(sPath);
                                }
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Entry records add their path directly; Package records point to a folder whose
        /// add-on.xml lists components. Only active records are used, and a type containing both
        /// words runs both branches.
        /// </summary>
        private void AddPathsFromAddonCfg(AddOnConfig addcfg, List<string> retList)
        {
            if (addcfg != null && addcfg.filename != null && File.Exists(addcfg.filename))
            {
                addcfg.ReadData();

                foreach (AddonPackage addpack in addcfg.packages)
                {
                    if (addpack.Active)
                    {
                        string path = null;
                        if (addpack.type.ToLower().Contains("Entry".ToLower()))
                        {
                            // Entry paths are added without checking that the folder exists,
                            // unlike paths from the main config.
                            path = addpack.Path;
                            if (!System.IO.Path.IsPathRooted(path))
                            {
                                path = System.IO.Path.Combine(this.SimDirectory, path);
                            }
                            retList.Add(path);
                        }
                        if (addpack.type.ToLower().Contains("Package".ToLower()))
                        {
                            string packageAddOnXmlPath = System.IO.Path.Combine(addpack.Path, "add-on.xml");
                            if (File.Exists(packageAddOnXmlPath))
                            {
                                XmlSerializer serializer = new XmlSerializer(typeof(AddOnXml));
                                using (StreamReader sr = new StreamReader(packageAddOnXmlPath))
                                {
                                    AddOnXml packageAddOnXml = (AddOnXml)serializer.Deserialize(sr);
                                    foreach (AddonComponent comp in packageAddOnXml.components)
                                    {
                                        if (comp.Category.ToLower().Equals("simobjects"))
                                        {
                                            path = comp.Path;
                                            if (!System.IO.Path.IsPathRooted(path))
                                            {
                                                // Relative component paths resolve against the
                                                // package folder, not SimDirectory; for example,
                                                // component "SimObjects" in package
                                                // "D:\Addons\Plane" gives
                                                // "D:\Addons\Plane\SimObjects".
                                                path = System.IO.Path.Combine(addpack.Path, path);
                                            }
                                            retList.Add(path);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Chooses an encoding from the first four bytes; a missing file or a file with no
        /// recognised mark falls back to Encoding.Default.
        /// </summary>
        public Encoding GetEncoding(string filename)
        {
            if (!File.Exists(filename)) return Encoding.Default;
            // Bytes not filled by a file shorter than four bytes stay zero.
            var bom = new byte[4];
            using (var file = new FileStream(filename, FileMode.Open, FileAccess.Read))
            {
                file.Read(bom, 0, 4);
            }
            if (bom[0] == 0x2b && bom[1] == 0x2f && bom[2] == 0x76) return Encoding.UTF7;
            if (bom[0] == 0xef && bom[1] == 0xbb && bom[2] == 0xbf) return Encoding.UTF8;
            // This test runs before the UTF-32 one, and the UTF-32 test only matches the
            // big-endian mark 00 00 FE FF.
            if (bom[0] == 0xff && bom[1] == 0xfe) return Encoding.Unicode;
            if (bom[0] == 0xfe && bom[1] == 0xff) return Encoding.BigEndianUnicode;
            if (bom[0] == 0 && bom[1] == 0 && bom[2] == 0xfe && bom[3] == 0xff) return new UTF32Encoding(true, true);
            return Encoding.Default;
        }
    }
    public enum SIMULATOR { P3D_V4 };
}
