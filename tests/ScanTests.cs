/*
 * These tests build a throwaway install with NewFolder and UseInstall and write the config text
 * into it: Prepar3D.cfg, add-ons.cfg, simobjects.cfg, add-on.xml and aircraft.cfg. They then run
 * Simulator.GetSimObjectsPaths or SimObjectFinder.Scan and compare the folder lists, livery data
 * and tree nodes with fixed expectations. UseInstall has to run before the Simulator or finder is
 * built, because it points the registry SetupPath and XDG_CONFIG_HOME at the new folders. Aircraft
 * lays out one aircraft folder, and Scan lists SimObjects in Prepar3D.cfg and runs the finder over
 * it.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;
using static P3DAircraftSelector.Tests.TestSimulator;

namespace P3DAircraftSelector.Tests
{
    /// <summary>
    /// The rules the scan rests on, each run on an install made for it.
    /// </summary>
    public class ScanTests
    {
        [Fact]
        public void SimObjectPaths_ComeFromTheMainSectionOfPrepar3DCfg()
        {
            string install = NewFolder();
            Directory.CreateDirectory(Path.Combine(install, "SimObjects", "Airplanes"));
            Directory.CreateDirectory(Path.Combine(install, "SimObjects", "Boats"));
            string rooted = NewFolder();
            // UseInstall returns the fresh per-user folder, so Prepar3D.cfg is written there
            // rather than under the install.
            string cfg = Path.Combine(UseInstall(install, null), "Prepar3D.cfg");
            // The five entries cover a plain relative path, a "//" comment after a value, a rooted
            // folder, a folder that is never created, and an entry outside [Main].
            File.WriteAllText(cfg, "[Main]\nSimObjectPaths.0=SimObjects/Airplanes\nSimObjectPaths.1=SimObjects/Boats//old boats\n"
                + "SimObjectPaths.2=" + rooted + "\nSimObjectPaths.3=SimObjects/Missing\n[Other]\nSimObjectPaths.4=SimObjects/Airplanes\n");

            List<string> paths = new List<string>();
            Simulator simulator = new Simulator(SIMULATOR.P3D_V4, install, cfg);
            // A local path is added before the scan, and the test expects it to come first in the
            // list.
            simulator.AddLocalSimObjectsPath("SimObjects/Boats");
            simulator.GetSimObjectsPaths(paths);

            // Expected trace: the local Boats comes first, then Airplanes, then Boats again with
            // "//old boats" cut off, then the rooted folder unchanged. Missing is dropped because
            // the folder does not exist, and entry .4 is dropped because it sits in [Other].
            Assert.Equal(new[] { Path.Combine(install, "SimObjects/Boats"), Path.Combine(install, "SimObjects/Airplanes"), Path.Combine(install, "SimObjects/Boats"), rooted }, paths);
            // A second scan gives the same folders, the local ones included.
            List<string> again = new List<string>();
            // This second call checks that the local path is still listed, so the first scan did
            // not use it up.
            simulator.GetSimObjectsPaths(again);
            Assert.Equal(paths, again);
        }

        [Fact]
        public void Scan_WithoutPrepar3DCfg_ListsNothing()
        {
            // The fresh per-user folder gets no Prepar3D.cfg, so the scan has no config to read.
            UseInstall(NewFolder(), null);
            TreeView tree = new TreeView();
            SimObjectFinder finder = new SimObjectFinder(tree, new ImageList(), new ProgressBar());

            finder.Scan();

            Assert.Empty(finder.liveryData);
            Assert.Empty(tree.Nodes);
        }

        [Fact]
        public void AddOns_GiveActiveEntriesAndTheSimObjectsComponentsOfActivePackages()
        {
            string install = NewFolder();
            string userFolder = UseInstall(install, null);
            string package = NewFolder();
            string rooted = NewFolder();
            // The package has two SimObjects components, one relative and one rooted, and a
            // Scenery component that the test expects to be skipped.
            File.WriteAllText(Path.Combine(package, "add-on.xml"), "<SimBase.Document Type=\"AddOnXml\" version=\"4,0\" id=\"add-on\">\n"
                + "<AddOn.Component><Category>SimObjects</Category><Path>SimObjects</Path></AddOn.Component>\n"
                + "<AddOn.Component><Category>Scenery</Category><Path>Scenery</Path></AddOn.Component>\n"
                + "<AddOn.Component><Category>SimObjects</Category><Path>" + rooted + "</Path></AddOn.Component>\n"
                + "</SimBase.Document>\n");
            string inactive = NewFolder();
            // The inactive package has the same add-on.xml, so only its Active=false line keeps
            // its folders out of the result.
            File.Copy(Path.Combine(package, "add-on.xml"), Path.Combine(inactive, "add-on.xml"));
            File.WriteAllText(Path.Combine(userFolder, "add-ons.cfg"), "[Package.0]\nPath=" + package + "\nActive=true\n\n"
                + "[Package.1]\nPath=" + inactive + "\nActive=false\n");
            // Entry.1 uses the upper-case "FALSE", and the test expects it to count as inactive
            // all the same.
            File.WriteAllText(Path.Combine(userFolder, "simobjects.cfg"), "[Entry.0]\nTitle=Extra\nPath=SimObjects/Extra\nActive=true\n\n"
                + "[Entry.1]\nTitle=Off\nPath=SimObjects/Off\nActive=FALSE\n");

            List<string> paths = new List<string>();
            // The Prepar3D.cfg named here is never written, so every expected path comes from
            // add-ons.cfg and simobjects.cfg.
            new Simulator(SIMULATOR.P3D_V4, install, Path.Combine(userFolder, "Prepar3D.cfg")).GetSimObjectsPaths(paths);

            // Extra resolves against the install, the package's relative SimObjects resolves
            // against the package folder, and the rooted path stays as written.
            Assert.Equal(new[] { Path.Combine(install, "SimObjects/Extra"), Path.Combine(package, "SimObjects"), rooted }, paths);
        }

        [Fact]
        public void Liveries_NeedTheirTextureFolderAndAPanel()
        {
            string install = NewFolder();
            // An empty texture key maps to the "texture" folder and "blue" maps to "texture.blue".
            // There is no "texture.gone" folder, and "missing" names a panel folder that never
            // exists.
            string plane = Aircraft(install, "Plane", "[fltsim.0]\ntitle=Plain Panel\ntexture=\npanel=\n"
                + "[fltsim.1]\ntitle=Named Panel\ntexture=blue\npanel=vc\n"
                + "[fltsim.2]\ntitle=No Texture Folder\ntexture=gone\npanel=\n"
                + "[fltsim.3]\ntitle=No Texture Key\npanel=\n"
                + "[fltsim.4]\ntitle=No Named Panel\ntexture=\npanel=missing\n"
                + "[General]\ncategory=Airplane\n", "texture", "texture.blue");
            // Named Panel's panel=vc finds its panel in panel.vc.
            Directory.CreateDirectory(Path.Combine(plane, "panel.vc"));
            File.WriteAllText(Path.Combine(plane, "panel.vc", "panel.cfg"), "");
            string noPanel = Aircraft(install, "No Panel", "[fltsim.0]\ntitle=No Panel\ntexture=\n[General]\ncategory=Airplane\n", "texture");
            // Deleting the panel that Aircraft created leaves this aircraft with no panel at all.
            Directory.Delete(Path.Combine(noPanel, "panel"), true);
            TreeView tree = new TreeView();

            SimObjectFinder finder = Scan(install, tree);

            // Only the liveries without a texture folder or texture key are dropped here, so
            // liveries lacking a panel stay in liveryData.
            Assert.Equal(new[] { "No Panel", "Named Panel", "No Named Panel", "Plain Panel" }, finder.liveryData.Select(l => l.title));
            // Only the liveries whose panel exists reach the tree, each shown as its title
            // followed by " | ".
            Assert.Equal(new[] { "Named Panel | ", "Plain Panel | " }, tree.Nodes[0].Nodes[0].Nodes.Cast<TreeNode>().Select(n => n.Text));
            // The panel-less aircraft gets no node of its own.
            Assert.Single(tree.Nodes[0].Nodes);
        }

        [Fact]
        public void Categories_AreListedOnlyWhenKnown_AndCommentsAreCutOffValues()
        {
            string install = NewFolder();
            Aircraft(install, "Boat", "[fltsim.0]\ntitle=Boat\ntexture=\n[General]\ncategory=Boat\n", "texture");
            Aircraft(install, "Static", "[fltsim.0]\ntitle=Static\ntexture=\n[General]\ncategory=StaticObject\n", "texture");
            Aircraft(install, "Guid", "[fltsim.0]\ntitle=Guid\ntexture=\n[General]\ncategory={d82ddc1c-2668-454f-9e43-5d2b5be514c5}\n", "texture");
            Aircraft(install, "Slashes", "[fltsim.0]\ntitle=Slashes\ntexture=\n[General]\ncategory=Airplane//old\n"
                + "[airplane_geometry]\nwing_span=40.5//ft\n", "texture");
            Aircraft(install, "Semicolon", "[fltsim.0]\ntitle=Semicolon\ntexture=\n[General]\ncategory=Helicopter;rotor\n"
                + "[airplane_geometry]\nwing_span = 11.5;ft\n", "texture");

            SimObjectFinder finder = Scan(install, new TreeView());

            // Only the StaticObject aircraft is left out; the GUID category is kept.
            Assert.Equal(new[] { "Boat", "Guid", "Semicolon", "Slashes" }, finder.liveryData.Select(l => l.title));
            // Aircraft without wing_span read as 0. "40.5//ft" is cut at "//" and " 11.5;ft" is
            // cut at ";", and spaces around "=" are allowed.
            Assert.Equal(new[] { 0.0, 0.0, 11.5, 40.5 }, finder.liveryData.Select(l => l.wingSpan));
            // Index 3 is Slashes, whose category loses its "//old" comment.
            Assert.Equal("Airplane", finder.liveryData[3].category);
        }

        [Fact]
        public void Thumbnails_AreLookedUpInOrder()
        {
            string install = NewFolder();
            // A names a thumbnail that exists, B names one that does not, and C and D name none.
            string plane = Aircraft(install, "Plane", "[fltsim.0]\ntitle=A\ntexture=a\nui_thumbnailfile=pics/a.png\n"
                + "[fltsim.1]\ntitle=B\ntexture=b\nui_thumbnailfile=pics/missing.png\n"
                + "[fltsim.2]\ntitle=C\ntexture=c\n"
                + "[fltsim.3]\ntitle=D\ntexture=d\n"
                + "[General]\ncategory=Airplane\n", "pics", "texture.a", "texture.b", "texture.c", "texture.d");
            // The repository's empty.png supplies real image bytes for every thumbnail copy.
            string image = Path.Combine(Root, "src", "Resources", "empty.png");
            // Both A and B get a texture thumbnail, and B and C each have two formats, so the
            // expected picks reveal the lookup order.
            foreach (string file in new[] { "pics/a.png", "texture.a/thumbnail.jpg", "texture.b/thumbnail.jpg", "texture.b/thumbnail.png",
                "texture.c/thumbnail.png", "texture.c/thumbnail.bmp" })
            {
                File.Copy(image, Path.Combine(plane, file));
            }
            TreeView tree = new TreeView();

            SimObjectFinder finder = Scan(install, tree);

            // A's named file wins over its texture jpg, B falls back to jpg before png, and C
            // takes png before bmp. Cutting plane.Length + 1 characters leaves paths relative to
            // the aircraft folder.
            Assert.Equal(new[] { "pics/a.png", "texture.b/thumbnail.jpg", "texture.c/thumbnail.png" },
                finder.liveryData.Take(3).Select(l => l.getThumbnailFile().Substring(plane.Length + 1)));
            Assert.False(finder.liveryData[3].hasThumbnailFile());
            // The three liveries with thumbnails get image indexes 2 to 4 in order, and D without
            // one gets 1.
            Assert.Equal(new[] { 2, 3, 4, 1 }, tree.Nodes[0].Nodes[0].Nodes.Cast<TreeNode>().Select(n => n.ImageIndex));
        }

        /// <summary>
        /// Writes an aircraft folder with its aircraft.cfg, a panel and the given subfolders.
        /// </summary>
        private static string Aircraft(string install, string name, string cfg, params string[] folders)
        {
            string folder = Path.Combine(install, "SimObjects", "Airplanes", name);
            // Every aircraft gets an empty panel/panel.cfg, so a livery with panel= empty has a
            // panel unless a test deletes it.
            Directory.CreateDirectory(Path.Combine(folder, "panel"));
            File.WriteAllText(Path.Combine(folder, "panel", "panel.cfg"), "");
            File.WriteAllText(Path.Combine(folder, "aircraft.cfg"), cfg);
            foreach (string sub in folders)
            {
                Directory.CreateDirectory(Path.Combine(folder, sub));
            }
            return folder;
        }

        private static SimObjectFinder Scan(string install, TreeView tree)
        {
            // The single entry SimObjects resolves against the install and covers
            // SimObjects/Airplanes, where Aircraft writes every aircraft.
            File.WriteAllText(Path.Combine(UseInstall(install, null), "Prepar3D.cfg"), "[Main]\nSimObjectPaths.0=SimObjects\n");
            SimObjectFinder finder = new SimObjectFinder(tree, new ImageList(), new ProgressBar());
            finder.Scan();
            return finder;
        }
    }
}
