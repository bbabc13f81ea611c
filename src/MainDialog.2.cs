/*
 * Models the simulator's add-on and aircraft configuration data and builds the aircraft tree shown
 * by the dialog. Each config class parses an INI-style text file line by line. A reader loop
 * starts an object at each '[' header and feeds the lines that follow to its AddLine until one
 * returns false, then reuses that header line for the next object. The Write methods emit the same
 * key=value format. SimObjectFinder asks a Simulator for SimObjects folders and walks them for
 * aircraft.cfg or sim.cfg, turning each [fltsim...] section that has an existing texture folder
 * into a Livery; it then sorts them and fills a TreeView and ImageList, rebuilding both on each
 * filter call.
 */
using LockheedMartin.Prepar3D.SimConnect;
using Microsoft.Win32;
using P3DAircraftSelector.Properties;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Xml.Serialization;

namespace P3DAircraftSelector
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            // Visual styles and the text rendering default must be set before any window is
            // created, which is why both calls come before Application.Run.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainDialog());
        }
    }
    /// <summary>
    /// One component entry of an add-on XML document. The public fields map to child elements of
    /// the same name. The XmlIgnore fields hold runtime state that the serializer neither reads nor
    /// writes. Sorting a list of components through the generic interface orders them by index.
    /// </summary>
    public class AddonComponent : IComparable<AddonComponent>
    {
        [XmlElement(ElementName = "Category")]
        public string Category;
        [XmlElement(ElementName = "Path")]
        public string Path;
        [XmlElement(ElementName = "Name")]
        public string Name;
        [XmlElement(ElementName = "Type")]
        public string Type;
        [XmlElement(ElementName = "Layer")]
        public string Layer;
        [XmlElement(ElementName = "CommandLine")]
        public string CommandLine;
        [XmlElement(ElementName = "DLLType")]
        public string DLLType;
        [XmlElement(ElementName = "DLLStartName")]
        public string DLLStartName;
        [XmlElement(ElementName = "DLLStopName")]
        public string DLLStopName;
        [XmlElement(ElementName = "NewConsole")]
        public string NewConsole;
        /// <summary>
        /// Back reference to the owning package; XmlIgnore keeps the serializer from following it.
        /// </summary>
        [XmlIgnore]
        public AddonPackage package;
        [XmlIgnore]
        public int index = 0;
        [XmlIgnore]
        public int configIndex = 0;
        [XmlIgnore]
        public bool active = false;

        int IComparable<AddonComponent>.CompareTo(AddonComponent other)
        {
            return index.CompareTo(other.index);
        }
    }
    /// <summary>
    /// Holds the packages read from an add-on list file in the given encoding. ReadData must run
    /// before packages holds anything, and it only appends, so a second call adds the same packages
    /// again.
    /// </summary>
    public class AddOnConfig
    {
        public string filename;
        public List<AddonPackage> packages;
        public List<DiscoveryPath> discoveryPaths;
        public Encoding fileEncoding;

        public AddOnConfig(string filename, Encoding fileEncoding)
        {
            this.filename = filename;
            this.fileEncoding = fileEncoding;
            packages = new List<AddonPackage>();
            discoveryPaths = new List<DiscoveryPath>();
        }
        public void ReadData()
        {
            // The third argument lets a byte order mark in the file override fileEncoding.
            using (StreamReader reader = new StreamReader(filename, this.fileEncoding, true))
            {
                string line = reader.ReadLine();
                while (line != null)
                {
                    bool readNextLine = true;
                    // Lines before the first header are skipped, as is any other non-header line
                    // the outer loop reads.
                    if (line!= null && line.Trim().StartsWith("["))
                    {
                        AddonPackage package = new AddonPackage(line.Trim());
                        // Example: for '[Package.0]', 'Path=C:\A', '[Package.1]', AddLine takes
                        // the Path line and refuses '[Package.1]', so the inner loop stops with
                        // line still holding that header.
                        while ((line = reader.ReadLine()) != null)
                        {
                            if (!package.AddLine(line))
                            {
                                // The package name is the last folder of Path, so 'C:\Addons\Jet'
                                // gives 'Jet'. A section without a Path line leaves Path null,
                                // which DirectoryInfo rejects with an exception.
                                DirectoryInfo di = new DirectoryInfo(package.Path);
                                package.name = di.Name;
                                packages.Add(package);
                                // Clearing the flag keeps the held header for the next pass of the
                                // outer loop instead of reading past it.
                                readNextLine = false;
                                break;
                            }
                        }
                        // End of file inside a section means the break path never ran, so the last
                        // package is stored here.
                        if (line == null)
                        {
                            DirectoryInfo di = new DirectoryInfo(package.Path);
                            package.name = di.Name;
                            packages.Add(package);
                        }
                    }
                    if (readNextLine)
                    {
                        line = reader.ReadLine();
                    }
                }
            }
        }
    }
    /// <summary>
    /// One '[...]' section of the add-on list. The field type holds the trimmed header line. Title,
    /// Path, Type, Active and Required hold the parsed keys, and index orders packages when they
    /// are sorted through the generic interface.
    /// </summary>
    public class AddonPackage : IComparable<AddonPackage>
    {
        public string type;
        public string name;
        public int index;
        public string Title;
        public string Path;
        public string Type;
        public bool Active;
        public bool Required;
        public AddOnXml addonXml;

        public AddonPackage(string type)
        {
            this.type = type;
        }
        /// <summary>
        /// Takes one line of the section body and returns false on end of input or on a new header,
        /// so the caller can start the next section. Keys are matched as case-insensitive prefixes
        /// of the untrimmed line, so ' Path=x' with a leading space is not recognized and
        /// '//Path=x' is ignored. The value is the trimmed text between the first and second '='. A
        /// matching line with no '=' makes the indexing throw.
        /// </summary>
        public bool AddLine(string line)
        {
            if (line == null)
                return false;
            if(!line.Trim().StartsWith("//") && line.StartsWith("["))
                return false;

            if (line.ToLower().StartsWith("Path".ToLower()))
            {
                Path = line.Split('=')[1].Trim();
            }
            if (line.ToLower().StartsWith("Active".ToLower()))
            {
                string active = line.Split('=')[1].Trim();
                // Any value starting with 'true' in any case sets the flag, such as 'TRUE' or
                // 'True'. Anything else, including an empty value, clears it.
                if(active!=null && active.ToLower().StartsWith("true"))
                {
                    Active = true;
                }
                else
                {
                    Active = false;
                }
            }
            if (line.ToLower().StartsWith("Required".ToLower()))
            {
                string required = line.Split('=')[1].Trim();
                if (required != null && required.ToLower().StartsWith("true"))
                {
                    Required = true;
                }
                else
                {
                    Required = false;
                }
            }
            if (line.ToLower().StartsWith("Title".ToLower()))
            {
                Title = line.Split('=')[1].Trim();
            }
            if (line.ToLower().StartsWith("Type".ToLower()))
            {
                Type = line.Split('=')[1].Trim();
            }
            return true;
        }
        /// <summary>
        /// Writes the package as a '[Package.N]' section using the index argument, not the index
        /// field. Path is always written, Title and Type only when non-empty, and the flags as
        /// upper-case TRUE or FALSE, which AddLine reads back correctly.
        /// </summary>
        public void WriteToAddonsCfg(StreamWriter writer, int index)
        {
            writer.WriteLine("[Package." + index + "]");
            writer.WriteLine("Path=" + Path);
            if (Title != null && Title.Length > 0)
                writer.WriteLine("Title=" + Title);
            if (Type != null && Type.Length>0)
                writer.WriteLine("Type=" + Type);
            writer.WriteLine("Active=" + ((Active) ? "TRUE" : "FALSE"));
            writer.WriteLine("Required=" + ((Required) ? "TRUE" : "FALSE"));
        }

        int IComparable<AddonPackage>.CompareTo(AddonPackage other)
        {
            return index.CompareTo(other.index);
        }
    }
    /// <summary>
    /// XmlSerializer shape of an add-on XML document. The root element is 'SimBase.Document', and
    /// its Type, version and id attributes have fixed defaults. Enabled and disabled components are
    /// kept in two lists under different element names, and path and package are runtime links that
    /// are never serialized.
    /// </summary>
    [XmlRoot(ElementName = "SimBase.Document")]
    public class AddOnXml
    {
        [XmlAttribute("Type")]
        public string type = "AddOnXml";
        [XmlAttribute("version")]
        public string version = "4,0";
        [XmlAttribute("id")]
        public string id = "add-on";
        [XmlElement(ElementName = "AddOn.Name")]
        public string addonName;
        [XmlElement(ElementName = "AddOn.Description")]
        public string addOnDescription;
        /// <summary>
        /// Repeated AddOn.Component elements are collected straight into this list, with no
        /// wrapping element.
        /// </summary>
        [XmlElement(ElementName = "AddOn.Component")]
        public List<AddonComponent> components;
        [XmlElement(ElementName = "AddOn.Component.Disabled")]
        public List<AddonComponent> disabledComponents;
        [XmlIgnore]
        public string path;
        [XmlIgnore]
        public AddonPackage package;

        /// <summary>
        /// Returns the add-on name, which is null when the document has no AddOn.Name element.
        /// </summary>
        public override string ToString()
        {
            return addonName;
        }
    }
    /// <summary>
    /// Keeps a config section as raw lines. title is the header line exactly as read, untrimmed.
    /// body starts with that header, followed by every non-blank line of the section, comments
    /// included.
    /// </summary>
    public class CfgSection
    {
        public string title;
        public List<string> body = new List<string>();
        public CfgSection(string line)
        {
            // A null line leaves title null and body empty.
            if(line!=null)
            {
                title = line;
                body.Add(line);
            }
        }
        public bool AddLine(string line)
        {
            if (line == null)
                return false;
            // A non-comment line starting with '[' ends the section; ConfigFile.ReadData starts
            // the next section from it.
            if (!line.Trim().StartsWith("//") && line.Trim().StartsWith("["))
                return false;
            // Blank lines are dropped, so rewriting a section removes the spacing inside it.
            if(line.Trim().Length>0)
                body.Add(line);
            return true;
        }
        /// <summary>
        /// Writes the header and body lines in order, then one empty line. Together with the
        /// dropped blanks, this leaves exactly one empty line after each section.
        /// </summary>
        public void WriteData(StreamWriter writer)
        {
            foreach (string bodyLine in this.body)
            {
                writer.WriteLine(bodyLine);
            }
            writer.WriteLine();
        }
    }
    /// <summary>
    /// Reads a whole config file into CfgSection objects in file order, using the same
    /// header-driven loop as AddOnConfig.ReadData; lines before the first header are discarded.
    /// </summary>
    public class ConfigFile
    {
        public string fileName;
        private List<CfgSection> sections = new List<CfgSection>();

        public ConfigFile(string fileName)
        {
            this.fileName = fileName;
        }
        public void ReadData()
        {
            // Uses StreamReader's default encoding detection, unlike AddOnConfig, which takes an
            // explicit encoding.
            using (StreamReader reader = new StreamReader(this.fileName))
            {
                string line = reader.ReadLine();
                while (line != null)
                {
                    bool readNextLine = true;
                    if (line!=null && line.Trim().StartsWith("["))
                    {
                        CfgSection cfgSection = new CfgSection(line);
                        while ((line = reader.ReadLine())!=null)
                        {
                            if (!cfgSection.AddLine(line))
                            {
                                sections.Add(cfgSection);
                                readNextLine = false;
                                break;
                            }
                        }
                        if(line == null)
                        {
                            sections.Add(cfgSection);
                        }
                    }
                    if(readNextLine)
                    {
                        line = reader.ReadLine();
                    }
                }
            }
        }
        /// <summary>
        /// Linear, case-insensitive lookup that returns the first match or null. The title compared
        /// is the full header line with its brackets, so GetSection("[general]") finds a section
        /// headed '[General]', but GetSection("General") finds nothing.
        /// </summary>
        public CfgSection GetSection(string title)
        {
            foreach (var section in sections)
            {
                if (section.title.ToLower().Equals(title.ToLower()))
                {
                    return section;
                }
            }
            return null;
        }
    }
    /// <summary>
    /// One discovery path section, parsed with the same prefix rules as AddonPackage.AddLine.
    /// Active is kept as the raw string so it can be written back unchanged.
    /// </summary>
    public class DiscoveryPath
    {
        public string Title;
        public string Path;
        public string Type;
        public string Active;

        public bool AddLine(string line)
        {
            if (line == null)
                return false;
            if (!line.Trim().StartsWith("//") && line.StartsWith("["))
                return false;

            if (line.ToLower().StartsWith("Path".ToLower()))
            {
                Path = line.Split('=')[1].Trim();
            }
            if (line.ToLower().StartsWith("Active".ToLower()))
            {
                Active = line.Split('=')[1].Trim();
            }
            if (line.ToLower().StartsWith("Title".ToLower()))
            {
                Title = line.Split('=')[1].Trim();
            }
            if (line.ToLower().StartsWith("Type".ToLower()))
            {
                Type = line.Split('=')[1].Trim();
            }
            return true;
        }
        public void WriteToAddonsCfg(StreamWriter writer, int index)
        {
            writer.WriteLine("[DiscoveryPath." + index + "]");
            writer.WriteLine("Path=" + Path);
            if (Title != null && Title.Length > 0)
                writer.WriteLine("Title=" + Title);
            if (Type != null && Type.Length > 0)
                writer.WriteLine("Type=" + Type);
            // Active is written only if it was read, so a section that lacked it is written
            // without it.
            if (Active != null)
                writer.WriteLine("Active=" + Active);
        }
    }
    /// <summary>
    /// One [fltsim...] variation of an aircraft folder. The scan fills title, textureName,
    /// panelName, thumbnailName and uiVariation from that section, and category and wingSpan from
    /// the file-wide settings. acdata holds the section's trimmed lines.
    /// </summary>
    public class Livery : IComparable<Livery>
    {
        public string uiVariation = "";
        public List<string> acdata;
        public DirectoryInfo aircraftdir;
        public string title;
        public string category;
        public string categoryDir = "";
        public string textureName;
        public string panelName;
        public string thumbnailName;
        public string textureDirectory;
        public string thumbFile;
        public double wingSpan;

        public Livery(DirectoryInfo aircraftdir)
        {
            this.aircraftdir = aircraftdir;
            acdata = new List<string>();
            this.textureName = null;
            this.panelName = null;
            this.thumbnailName = null;
            // categoryDir is the name of the folder above the aircraft folder and becomes the top
            // level of the tree. A root directory has no Parent, so aircraftdir must not be one.
            categoryDir = aircraftdir.Parent.Name;
        }
        public bool hasPanel()
        {
            if (panelName != null && panelName.Length > 0)
            {
                // A named panel is looked up as "panel.<name>\panel.cfg"; without a panel name, the
                // plain "panel\panel.cfg" is checked.
                return File.Exists(aircraftdir.FullName + Path.DirectorySeparatorChar + "panel." + panelName + Path.DirectorySeparatorChar + "panel.cfg");
            }
            else
            {
                return File.Exists(Path.Combine(Path.Combine(aircraftdir.FullName, "panel"), "panel.cfg"));
            }
        }
        public bool hasTextureDirectory()
        {
            // A null textureName means the section had no texture key. It is checked first because
            // getTextureDirectory reads textureName.Length.
            if (textureName == null)
                return false;
            return Directory.Exists(getTextureDirectory());
        }
        public bool hasThumbnailFile()
        {
            return File.Exists(getThumbnailFile());
        }
        /// <summary>
        /// Resolves and caches the thumbnail path on the first call. It tries the ui_thumbnailfile
        /// name relative to the aircraft folder, then thumbnail.jpg, .png and .bmp in the texture
        /// folder. If none exists, the .bmp path is cached anyway, so hasThumbnailFile reports
        /// false. The cache is never cleared, so files added later are not seen.
        /// </summary>
        public string getThumbnailFile()
        {
            if (thumbFile == null)
            {
                if (thumbnailName != null && thumbnailName.Length > 0)
                {
                    // GetFullPath resolves any '..' parts in the configured name into an absolute
                    // path.
                    this.thumbFile = Path.GetFullPath(aircraftdir.FullName + Path.DirectorySeparatorChar + thumbnailName);
                }
                if (thumbFile == null || !File.Exists(thumbFile))
                {
                    this.thumbFile = getTextureDirectory() + Path.DirectorySeparatorChar + "thumbnail.jpg";
                    if (!File.Exists(thumbFile))
                        this.thumbFile = getTextureDirectory() + Path.DirectorySeparatorChar + "thumbnail.png";
                    if (!File.Exists(thumbFile))
                        this.thumbFile = getTextureDirectory() + Path.DirectorySeparatorChar + "thumbnail.bmp";
                }
            }
            return thumbFile;
        }
        /// <summary>
        /// Builds and caches 'texture' or 'texture.&lt;name&gt;' under the aircraft folder. An
        /// empty name (texture=) maps to the plain 'texture' folder. textureName must be non-null;
        /// the scan keeps only liveries that have one.
        /// </summary>
        public string getTextureDirectory()
        {
            if (textureDirectory == null)
            {
                this.textureDirectory = aircraftdir.FullName + Path.DirectorySeparatorChar + "texture";
                if (textureName.Length > 0)
                {
                    textureDirectory += "." + textureName;
                }
            }
            return textureDirectory;
        }
        /// <summary>
        /// The filter is used as given against the lower-cased title, variation and folder name, so
        /// only a lower-case filter can match. A null or empty filter accepts everything.
        /// </summary>
        public bool ApplyFilter(string filter)
        {
            if (filter == null || filter.Length == 0)
                return true;
            if (title.ToLower().Contains(filter))
                return true;
            if (uiVariation.ToLower().Contains(filter))
                return true;
            if (aircraftdir.Name.ToLower().Contains(filter))
                return true;
            return false;
        }
        public bool IsFavorite(List<string> favorites)
        {
            // A null or empty list turns the favorites filter off. Otherwise the exact,
            // case-sensitive title must be in the list.
            if (favorites == null || favorites.Count == 0 || favorites.Contains(title))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Equality falls back to object.Equals, so two liveries are equal only when they are the
        /// same instance; GetHashCode matches that.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;

            Livery objAsLivery = obj as Livery;
            if (objAsLivery == null)
                return false;
            else
                return base.Equals(objAsLivery);
        }
        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
        /// <summary>
        /// Sort order for liveryData is parent category folder, then aircraft folder name, then
        /// title, then variation. A null argument sorts before this livery.
        /// </summary>
        public int CompareTo(Livery compareLivery)
        {
            if (compareLivery == null)
                return 1;
            int i = categoryDir.CompareTo(compareLivery.categoryDir);
            if(i==0)
                i = aircraftdir.Name.CompareTo(compareLivery.aircraftdir.Name);
            if (i == 0)
                i = title.CompareTo(compareLivery.title);
            if (i == 0)
                i = uiVariation.CompareTo(compareLivery.uiVariation);
            return i;
        }
    }
    /// <summary>
    /// One entry of a simobjects list. Package holds the header line it was started with, and body
    /// keeps each accepted line. AddLine uses the same prefix rules as AddonPackage.AddLine, and
    /// sorting compares Package strings.
    /// </summary>
    public class SimObjectElement : IComparable<SimObjectElement>
    {
        public string Package;
        public string Title;
        public string Path;
        public bool Active;
        public bool Required;
        public AddonPackage packageRef;
        public AddonComponent componentRef;

        List<string> body = new List<string>();
        public SimObjectElement(string package)
        {
            Package = package;
        }
        public bool AddLine(string line)
        {
            if (line == null)
                return false;
            if (!line.Trim().StartsWith("//") && line.StartsWith("["))
                return false;
            // Every body line is stored before key parsing, comments and blank lines included.
            body.Add(line);

            if (line.ToLower().StartsWith("Title".ToLower()))
            {
                Title = line.Split('=')[1].Trim();
            }
            if (line.ToLower().StartsWith("Path".ToLower()))
            {
                Path = line.Split('=')[1].Trim();
            }
            if (line.ToLower().StartsWith("Active".ToLower()))
            {
                string active = line.Split('=')[1].Trim();
                if (active != null && active.ToLower().StartsWith("true"))
                {
                    Active = true;
                }
                else
                {
                    Active = false;
                }
            }
            if (line.ToLower().StartsWith("Required".ToLower()))
            {
                string required = line.Split('=')[1].Trim();
                if (required != null && required.ToLower().StartsWith("true"))
                {
                    Required = true;
                }
                else
                {
                    Required = false;
                }
            }
            return true;
        }
        int IComparable<SimObjectElement>.CompareTo(SimObjectElement other)
        {
            return Package.CompareTo(other.Package);
        }
        /// <summary>
        /// Writes an '[Entry.N]' section from the index argument. Title and Path are written even
        /// when null, giving 'Title=' with an empty value.
        /// </summary>
        public void WriteToSimObjectsCfg(StreamWriter writer, int index)
        {
            writer.WriteLine("[Entry." + index + "]");
            writer.WriteLine("Title=" + Title);
            writer.WriteLine("Path=" + Path);
            writer.WriteLine("Active=" + ((Active) ? "TRUE" : "FALSE"));
            writer.WriteLine("Required=" + ((Required) ? "TRUE" : "FALSE"));
        }
    }
    /// <summary>
    /// Finds aircraft liveries under the simulator's SimObjects folders and shows them in the
    /// TreeView given to the constructor. liveryData keeps the full sorted result, so ApplyFilter
    /// can rebuild the tree without rescanning.
    /// </summary>
    public class SimObjectFinder
    {
        public System.Globalization.CultureInfo culture;
        public System.Globalization.NumberFormatInfo numberFormat;
        public List<Livery> liveryData = new List<Livery>();
        TreeView treeView1;
        ImageList imageList;
        ProgressBar progressBar1;
        Simulator mySim;
        public SimObjectFinder(TreeView treeView, ImageList imageList, ProgressBar progressBar)
        {
            // en-US number rules make a wing span such as '35.8' parse the same whatever the
            // user's locale.
            culture = new System.Globalization.CultureInfo("en-US");
            numberFormat = culture.NumberFormat;
            treeView1 = treeView;
            this.imageList = imageList;
            this.progressBar1 = progressBar;
            // ActivateSim leaves mySim null when Prepar3D.cfg or the SetupPath registry value is
            // absent; Scan then finds no folders and lists nothing.
            ActivateSim();
        }
        /// <summary>
        /// A folder holding aircraft.cfg, or sim.cfg when aircraft.cfg is missing, is treated as an
        /// aircraft and its file is parsed once. Any other folder has its subfolders scanned
        /// recursively. A folder whose subfolders cannot be listed is skipped silently.
        /// </summary>
        void ScanDirsRecursive(DirectoryInfo startPath)
        {
            string[] dirs = null;
            string acCfgPath = startPath.FullName + Path.DirectorySeparatorChar + "aircraft.cfg";
            if (!File.Exists(acCfgPath))
            {
                acCfgPath = startPath.FullName + Path.DirectorySeparatorChar + "sim.cfg";
            }
            if (File.Exists(acCfgPath))
            {
                // The aircraft case runs the loop once with its own folder as the only entry, so
                // progress and parsing share one path.
                dirs = new String[1];
                dirs[0] = startPath.FullName;
            }
            else
            {
                try
                {
                    dirs = Directory.GetDirectories(startPath.FullName);
                }
                catch
                {
                    return;
                }
            }
            int dirsCount = dirs.Length;
            int counter = 0;
            progressBar1.Step = 1;
            foreach (string d in dirs)
            {
                DirectoryInfo aircraftDir = new DirectoryInfo(d);
                // Each recursion level resets the bar to its own share. With 4 subfolders it shows
                // 25, 50, 75 and 100.
                progressBar1.Value = (100 * (++counter)) / dirsCount;
                // acCfgPath belongs to startPath, not to d, so every subfolder of a non-aircraft
                // folder takes the recursive branch below.
                if (File.Exists(acCfgPath))
                {
                    // The file is read in the platform's default encoding unless a byte order mark
                    // says otherwise.
                    using (StreamReader reader = new StreamReader(acCfgPath, Encoding.Default, true))
                    {
                        string line;
                        List<Livery> liveries = new List<Livery>();
                        bool isGeneral = false;
                        string category = "";
                        double wingSpan = 0;
                        Livery livery = null;
                        while ((line = reader.ReadLine()) != null)
                        {
                            if (line.Trim().Length == 0)
                                continue;
                            // Any header closes the current livery before the header itself is
                            // examined. A following '[fltsim.N]' therefore ends the previous
                            // livery and then starts the next one.
                            if (livery != null && line.StartsWith("["))
                            {
                                // add livery and create new object
                                if (livery.textureName != null)
                                {
                                    string directory = "texture";
                                    if (livery.textureName.Length > 0)
                                    {
                                        directory += "." + livery.textureName;
                                    }
                                    try
                                    {
                                        directory = Path.Combine(livery.aircraftdir.FullName, directory);
                                        if (Directory.Exists(directory))
                                        {
                                            liveries.Add(livery);
                                        }
                                    }
                                    catch
                                    {
                                        // simply ignore invalid directories
                                    }
                                }
                                livery = null;
                            }
                            if (line.ToLower().StartsWith("[fltsim"))
                            {
                                // This header line also goes into acdata below, because livery is
                                // already set by then.
                                livery = new Livery(aircraftDir);
                            }
                            // Spaces are removed first, so '[ General ]' also matches.
                            if (line.ToLower().Replace(" ", "").Trim().Equals("[general]"))
                            {
                                isGeneral = true;
                            }
                            // Only the first category line after [General] is taken, because the
                            // flag is cleared once it is read.
                            if (isGeneral && line.ToLower().Trim().StartsWith("category"))
                            {
                                isGeneral = false;
                                string[] parts = line.Split('=');
                                int idx = parts[1].IndexOf("/");
                                if (idx > 0)
                                {
                                    // The cut removes the marker and what follows it. So
                                    // "Airplane// note" becomes "Airplane". A marker at position 0
                                    // is left in place because idx must be above 0.
                                    parts[1] = parts[1].Substring(0, idx).Trim();
                                }
                                // The same cut applies to ';' comments, so 'Boat ; sea' becomes
                                // 'Boat'.
                                idx = parts[1].IndexOf(";");
                                if (idx > 0)
                                {
                                    parts[1] = parts[1].Substring(0, idx).Trim();
                                }
                                try
                                {
                                    category = parts[1].Trim();
                                }
                                catch (Exception)
                                {
                                }
                            }
                            // wing_span is read from any section, and a later line overwrites an
                            // earlier one. For example, '35.8 ;ft' gives 35.8. A value that does
                            // not parse leaves the previous one in place.
                            if (line.ToLower().Trim().StartsWith("wing_span"))
                            {
                                string[] parts = line.Split('=');
                                int idx = parts[1].IndexOf("/");
                                if (idx > 0)
                                {
                                    parts[1] = parts[1].Substring(0, idx).Trim();
                                }
                                idx = parts[1].IndexOf(";");
                                if (idx > 0)
                                {
                                    parts[1] = parts[1].Substring(0, idx).Trim();
                                }
                                try
                                {
                                    wingSpan = Double.Parse(parts[1].Trim(), numberFormat);
                                }
                                catch (Exception)
                                {
                                }
                            }
                            // Comment lines starting in the first column are kept out of acdata;
                            // indented ones are not.
                            if (livery != null && !line.StartsWith("//"))
                            {
                                livery.acdata.Add(line.Trim());
                                if (line.ToLower().Trim().StartsWith("title"))
                                {
                                    // The value is everything after the first '=', so 'title=Jet
                                    // Blue' gives 'Jet Blue'. A line with no '=' gives the whole
                                    // line, because IndexOf returns -1.
                                    livery.title = line.Substring(line.IndexOf('=') + 1).Trim();
                                }
                                if (line.ToLower().Trim().StartsWith("texture"))
                                {
                                    // Quotes are removed, so 'texture="Blue"' gives 'Blue', and
                                    // the texture folder becomes 'texture.Blue'.
                                    livery.textureName = line.Substring(line.IndexOf('=') + 1).Replace("\"", "").Trim();
                                }
                                if (line.ToLower().Trim().StartsWith("panel"))
                                {
                                    livery.panelName = line.Substring(line.IndexOf('=') + 1).Replace("\"", "").Trim();
                                }
                                if (line.ToLower().Trim().StartsWith("ui_thumbnailfile"))
                                {
                                    livery.thumbnailName = line.Substring(line.IndexOf('=') + 1).Replace("\"", "").Trim();
                                }
                                if (line.ToLower().Trim().StartsWith("ui_variation"))
                                {
                                    livery.uiVariation = line.Substring(line.IndexOf('=') + 1).Replace("\"", "").Trim();
                                }
                            }
                        }
                        // The last section of the file has no following header to close it, so the
                        // same keep-or-drop check runs here.
                        if (livery != null)
                        {
                            if (livery.textureName != null)
                            {
                                string directory = "texture";
                                if (livery.textureName.Length > 0)
                                {
                                    directory += "." + livery.textureName;
                                }
                                try
                                {
                                    directory = Path.Combine(livery.aircraftdir.FullName, directory);
                                    if (Directory.Exists(directory))
                                    {
                                        liveries.Add(livery);
                                    }
                                }
                                catch
                                {
                                    // simply ignore invalid directories
                                }
                            }
                            livery = null;
                        }
                        // category and wingSpan are file-wide values, applied to every livery once
                        // the whole file has been read.
                        foreach (Livery l in liveries)
                        {
                            l.wingSpan = wingSpan;
                            l.category = category;
                            System.Console.Write(l.title);
                            System.Console.WriteLine("<" + l.category + ">");
                            // A livery is kept only if its category starts with airplane,
                            // helicopter, groundvehicle or boat, or contains the fixed identifier,
                            // all compared case-insensitively. Other categories, including an
                            // empty one, are dropped.
                            if (category.ToLower().StartsWith("airplane") || 
                                category.ToLower().StartsWith("helicopter") || 
                                category.ToLower().StartsWith("groundvehicle") || 
                                category.ToLower().StartsWith("boat") || 
                                category.ToLower().Contains("{D82DDC1C-2668-454F-9E43-5D2B5BE514C5}".ToLower()) )
                            {
                                this.liveryData.Add(l);
                            }
                        }
                    }
                }
                else
                {
                    ScanDirsRecursive(aircraftDir);
                }
            }
        }
        /// <summary>
        /// Replaces liveryData with a fresh scan of every folder the simulator reports, then sorts
        /// it and rebuilds the tree with no filter. When no simulator was found, the tree ends up
        /// empty.
        /// </summary>
        public void Scan()
        {
            List<string> simobjectsPaths = new List<string>();

            if (mySim != null)
            {
                mySim.GetSimObjectsPaths(simobjectsPaths);
            }
            liveryData = new List<Livery>();
            foreach (string startPath in simobjectsPaths)
            {
                ScanDirsRecursive(new DirectoryInfo(startPath));
            }
            // Nodes are added in list order, so sorting first keeps categories, aircraft and
            // variations in order in the tree.
            liveryData.Sort();
            AddLiveriesToTreeList(null, null);
            if (treeView1.Nodes.Count > 0)
                treeView1.Nodes[0].Expand();
        }
        /// <summary>
        /// Rebuilds the tree from the stored scan result; Livery.ApplyFilter and IsFavorite decide
        /// how the arguments match.
        /// </summary>
        public void ApplyFilter(string filterText, List<string> favorites)
        {
            AddLiveriesToTreeList(filterText, favorites);
            if (treeView1.Nodes.Count > 0)
                treeView1.Nodes[0].Expand();
        }
        /// <summary>
        /// Rebuilds the tree and the image list from scratch. Image 0 is the folder icon and image
        /// 1 the empty placeholder. Each thumbnail is appended and given the next index iC,
        /// starting at 2, so node image indexes stay aligned with the list. Nodes nest as category
        /// folder, aircraft folder, then one leaf per livery labelled 'title | variation'.
        /// </summary>
        void AddLiveriesToTreeList(string filter, List<string> favorites)
        {
            treeView1.Nodes.Clear();
            imageList.Images.Clear();
            imageList.Images.Add(Properties.Resources.folder);
            imageList.Images.Add(Properties.Resources.empty);
            int iC = 2;
            foreach (Livery l in liveryData)
            {
                // Liveries without a matching panel.cfg are left out of the tree.
                if (!l.hasPanel())
                    continue;
                if (!l.ApplyFilter(filter))
                    continue;
                if (!l.IsFavorite(favorites))
                    continue;
                bool foundAircraftCategory = false;
                // Category nodes are found by exact, case-sensitive text, then aircraft nodes
                // within them the same way.
                foreach (TreeNode cat in treeView1.Nodes)
                {
                    if (cat.Text.Equals(l.categoryDir))
                    {
                        foundAircraftCategory = true;
                        bool foundParent = false;
                        foreach (TreeNode p in cat.Nodes)
                        {
                            if (p.Text.Equals(l.aircraftdir.Name))
                            {
                                if (l.hasThumbnailFile())
                                {
                                    imageList.Images.Add(Image.FromFile(l.getThumbnailFile()));
                                    p.Nodes.Add(new TreeNode(l.title + " | " + l.uiVariation, iC, iC));
                                    iC++;
                                }
                                else
                                {
                                    p.Nodes.Add(new TreeNode(l.title + " | " + l.uiVariation, 1, 1));
                                }
                                foundParent = true;
                            }
                        }
                        if (!foundParent)
                        {
                            TreeNode parent = new TreeNode(l.aircraftdir.Name, 0, 0);
                            if (l.hasThumbnailFile())
                            {
                                imageList.Images.Add(Image.FromFile(l.getThumbnailFile()));
                                parent.Nodes.Add(new TreeNode(l.title + " | " + l.uiVariation, iC, iC));
                                iC++;
                            }
                            else
                            {
                                parent.Nodes.Add(new TreeNode(l.title + " | " + l.uiVariation, 1, 1));
                            }
                            cat.Nodes.Add(parent);
                        }
                    }
                }
                // A new category gets its first aircraft node and livery leaf at once.
                if (!foundAircraftCategory)
                {
                    TreeNode parent = new TreeNode(l.aircraftdir.Name, 0, 0);
                    if (l.hasThumbnailFile())
                    {
                        imageList.Images.Add(Image.FromFile(l.getThumbnailFile()));
                        parent.Nodes.Add(new TreeNode(l.title + " | " + l.uiVariation, iC, iC));
                        iC++;
                    }
                    else
                    {
                        parent.Nodes.Add(new TreeNode(l.title + " | " + l.uiVariation, 1, 1));
                    }
                    TreeNode category = new TreeNode(l.categoryDir, 0, 0);
                    category.Nodes.Add(parent);
                    treeView1.Nodes.Add(category);
                }
            }
        }
        /// <summary>
        /// Creates the Simulator only when the per-user Prepar3D.cfg exists under the roaming
        /// application data folder and the SetupPath registry value names an existing folder.
        /// Otherwise mySim stays null.
        /// </summary>
        void ActivateSim()
        {
            string fileName = Path.Combine(Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Lockheed Martin"), "Prepar3D v4"), "Prepar3D.cfg");
            if (File.Exists(fileName))
            {
                // The 64-bit registry view is opened explicitly, so the key is found even when
                // this process runs as 32-bit.
                RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                RegistryKey key = baseKey.OpenSubKey(@"SOFTWARE\Lockheed Martin\Prepar3D v4");
                object myValue = null;
                if (key != null)
                {
                    myValue = key.GetValue("SetupPath", null);
                    key.Close();
                }
                baseKey.Close();
                if (myValue != null && Directory.Exists(myValue.ToString()))
                {
                    mySim = new Simulator(SIMULATOR.P3D_V4, myValue.ToString(), fileName);
                }
            }
        }
    }
}
