/*
 * Drives the aircraft selector dialog end to end against the simulated SimConnect: each test
 * prepares the sample install and the simulator's settings, then acts on the dialog through button
 * clicks, protected control events raised by name and key chords given to SimConnect.TypeLine.
 * Results are checked on the "SIM: ..." lines the simulator prints for each change and on dialog
 * members read by name. The simulator's frame timer is a Windows Forms timer, so typed chords and
 * queued messages are acted on only while the UI thread processes messages. The simulator's object
 * table is static, so it outlives each connection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using LockheedMartin.Prepar3D.SimConnect;
using Xunit;
using static P3DAircraftSelector.Tests.TestSimulator;

namespace P3DAircraftSelector.Tests
{
    /// <summary>
    /// The dialog's jobs, run against the SimConnect stand-in and the sample install in stubs/.
    /// </summary>
    public class DialogTests
    {
        /// <summary>
        /// One left click at (0, 0), raised as both the press and the release of the held turn
        /// button.
        /// </summary>
        private static readonly MouseEventArgs leftButton = new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0);

        [Fact]
        public void Start_OpensTheDialogWithItsIconAndTitle()
        {
            UseSample(false);
            Form opened = null;
            string title = null;
            // A Windows Forms timer ticks only once Main's message loop runs, and Main blocks
            // until its form closes, so the tick is where the open form is inspected; without the
            // Close, the Invoke below would never return.
            Timer timer = new Timer();
            timer.Interval = 50;
            timer.Tick += (sender, e) =>
            {
                timer.Stop();
                opened = Application.OpenForms[0];
                title = opened.Text;
                opened.Close();
            };
            timer.Start();
            // Program.Main is not public, so it is found by reflection and called without
            // arguments.
            typeof(MainDialog).Assembly.GetType("P3DAircraftSelector.Program").GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, null);

            Assert.IsType<MainDialog>(opened);
            Assert.NotNull(opened.Icon);
            // Only the fixed start and end of the title are checked; what stands between the
            // brackets is left open.
            Assert.StartsWith("P3D Aircraft Selector (", title);
            Assert.EndsWith(") (c) 2018 MELBETRA-SI", title);
        }

        [Fact]
        public void Connect_AsksForTheUserPositionEveryFrame()
        {
            UseSample();
            Run(dialog =>
            {
                Next("SIM: P3DAircraftSelector connected");
                Next("created");
                // After Start gives the user a new position, an "object ..." line (SetVariables
                // names AI objects "object N") shows that the preview was placed again from the
                // user's frame data.
                Start(true, 47.3, 11.4, 80.0);
                Next("object");
            });
        }

        [Fact]
        public void Connect_WithoutSimulator_KeepsTryingThenCloses()
        {
            UseSample(false);
            Run(dialog =>
            {
                // With no running simulator every SimConnect constructor throws COMException, so
                // errorTimeout reaching 2 while the dialog stays open and nothing prints
                // "connected" shows that it keeps retrying instead of closing at once.
                Assert.True(Pump(() => Get<int>(dialog, "errorTimeout") >= 2));
                Assert.False(dialog.IsDisposed);
                Assert.False(Printed("SIM: P3DAircraftSelector connected"));

                // Raising errorTimeout to 300 by hand must make the dialog give up and dispose
                // itself within 3000 ms.
                Set(dialog, "errorTimeout", 300);
                Assert.True(Pump(() => dialog.IsDisposed, 3000));
            });
        }

        [Fact]
        public void Scan_FillsTheTreeByCategoryAndAircraftFolder()
        {
            UseSample();
            Run(dialog =>
            {
                Next("SIM: P3DAircraftSelector connected");
                TreeView tree = Get<TreeView>(dialog, "treeView1");
                // Three levels: category, aircraft folder, then one node per livery, shown as
                // "title | variation".
                Assert.Equal(new[] { "Airplanes", "Gliders", "Rotorcraft" }, Texts(tree.Nodes));
                Assert.Equal(new[] { "Sample Baron", "Sample Cub" }, Texts(tree.Nodes[0].Nodes));
                Assert.Equal(new[] { "Sample Baron Blue | Blue", "Sample Baron Red | Red" }, Texts(tree.Nodes[0].Nodes[0].Nodes));
                Assert.Equal(new[] { "Sample Glider | White" }, Texts(tree.Nodes[1].Nodes[0].Nodes));
                Assert.Equal(new[] { "Sample Ranger | Police" }, Texts(tree.Nodes[2].Nodes[0].Nodes));
                // The folder image on folders, thumbnails from 2 on, the blank image without one.
                Assert.Equal(0, tree.Nodes[0].ImageIndex);
                Assert.Equal(0, tree.Nodes[0].Nodes[0].ImageIndex);
                Assert.Equal(2, tree.Nodes[0].Nodes[0].Nodes[0].ImageIndex);
                Assert.Equal(1, tree.Nodes[0].Nodes[1].Nodes[0].ImageIndex);
                // Five images: the folder, the blank and three thumbnails at indices 2 to 4;
                // Sample Cub's livery has no thumbnail and shows the blank image 1.
                Assert.Equal(5, Get<ImageList>(dialog, "thumbnailList").Images.Count);
                Assert.Equal(100, Get<ProgressBar>(dialog, "progressBar1").Value);
            });
        }

        [Fact]
        public void Filter_KeepsLiveriesWhoseTitleVariationOrFolderContainTheText()
        {
            UseSample();
            Run(dialog =>
            {
                Next("SIM: P3DAircraftSelector connected");
                TreeView tree = Get<TreeView>(dialog, "treeView1");
                // Upper-case "POLICE" still finds the variation "Police", so the filter ignores
                // case; Liveries flattens the tree, so categories and aircraft left empty add
                // nothing.
                Get<TextBox>(dialog, "tbFilter").Text = "POLICE";
                Get<Button>(dialog, "buttonApplyFilter").PerformClick();
                Assert.Equal(new[] { "Sample Ranger | Police" }, Liveries(tree));

                // "Cub" occurs only in Sample Cub's texts, so its single livery is all that is
                // left.
                Get<TextBox>(dialog, "tbFilter").Text = "Cub";
                Get<Button>(dialog, "buttonApplyFilter").PerformClick();
                Assert.Equal(new[] { "Sample Cub | Yellow" }, Liveries(tree));
            });
        }

        [Fact]
        public void Favorites_AreSavedOnceAndShownWhenTicked()
        {
            string userFolder = UseSample();
            Run(dialog =>
            {
                // Ticked before the connection with no favourites saved yet: the preview still comes.
                Raise(Get<CheckBox>(dialog, "cbFavorites"), "OnClick", EventArgs.Empty);
                Next("\"Sample Baron Blue\" created");
                // The same favourite is added twice and must be stored once.
                Get<Button>(dialog, "bAddFav").PerformClick();
                Get<Button>(dialog, "bAddFav").PerformClick();
            });
            string saved = File.ReadAllText(Path.Combine(userFolder, "VehicleFavorites.xml"));
            // Splitting on the entry and dropping the first piece leaves one piece per occurrence:
            // "a<string>Sample Baron Blue</string>b" gives "a" and "b", Skip(1) leaves one, and
            // Single passes only for exactly one.
            Assert.Single(saved.Split(new[] { "<string>Sample Baron Blue</string>" }, StringSplitOptions.None).Skip(1));

            // A second dialog reads the saved list back: the favourites box comes back ticked and
            // only Sample Baron Blue's livery is shown.
            Run(dialog =>
            {
                CheckBox favoritesOnly = Get<CheckBox>(dialog, "cbFavorites");
                Assert.True(favoritesOnly.Checked);
                Next("SIM: P3DAircraftSelector connected");
                TreeView tree = Get<TreeView>(dialog, "treeView1");
                Assert.Equal(new[] { "Sample Baron Blue | Blue" }, Liveries(tree));

                // Unticking shows all five liveries of the sample install again.
                Raise(favoritesOnly, "OnClick", EventArgs.Empty);
                Assert.False(favoritesOnly.Checked);
                Assert.Equal(5, Liveries(tree).Length);
            });
        }

        [Fact]
        public void Preview_StandsAheadOfTheUserFacingItAndFollowsWithPositionLock()
        {
            UseSample();
            Run(dialog =>
            {
                // The first livery stands one wing span (37.8 ft) ahead.
                AssertAhead(Next("\"Sample Baron Blue\" created"), 47.26, 11.35, 80.0, 37.8);

                // The helicopter's span is below 30 ft, so it stands 30 ft ahead.
                TreeView tree = Get<TreeView>(dialog, "treeView1");
                tree.SelectedNode = tree.Nodes[2].Nodes[0].Nodes[0];
                Raise(tree, "OnNodeMouseDoubleClick", new TreeNodeMouseClickEventArgs(tree.SelectedNode, MouseButtons.Left, 2, 0, 0));
                // Double-clicking a livery replaces the preview: the old object is removed before
                // the new one is created.
                Next("removed");
                string created = Next("\"Sample Ranger\" created");
                AssertAhead(created, 47.26, 11.35, 80.0, 30.0);
                Assert.Contains("on ground", created);
                // TransmitClientEvent prints the part between FREEZE_ and _TOGGLE in lower case
                // with '_' turned to '/', so FREEZE_LATITUDE_LONGITUDE_TOGGLE gives
                // "latitude/longitude" and FREEZE_ATTITUDE_TOGGLE gives "attitude".
                Next("latitude/longitude frozen");
                Next("attitude frozen");
                Next("ground clamp on");

                // With position lock on, moving and turning the user makes the preview follow: it
                // again stands 30 ft ahead along the new heading 170, now facing 350.
                Start(true, 47.5, 11.5, 170.0);
                Next("SIM: user aircraft moved and turned");
                AssertAhead(Next("moved and turned"), 47.5, 11.5, 170.0, 30.0);
            });
        }

        [Fact]
        public void Turn_ByHeldButtonAndByChord()
        {
            UseSample();
            Run(dialog =>
            {
                Next("created");
                Button turnRight = Get<Button>(dialog, "bTurnRight");
                Raise(turnRight, "OnMouseDown", leftButton);
                // modelHeading grows while the button is held; it is in radians, as the expected
                // heading below converts it with 180/pi.
                Assert.True(Pump(() => Get<double>(dialog, "modelHeading") > 0.1));
                Raise(turnRight, "OnMouseUp", leftButton);
                double held = Get<double>(dialog, "modelHeading");
                // 200 ms more with the button up must leave modelHeading unchanged, so turning
                // stops on release.
                Pump(() => false, 200);
                Assert.Equal(held, Get<double>(dialog, "modelHeading"));
                // Clears the lines printed so far, so that the "turned" line awaited next comes
                // from the chord and not from the held turn.
                SkipPrinted();

                SimConnect.TypeLine("Ctrl+m+VK_COMMA");
                double heading = Position(Next("turned"))[2];
                // The preview first faced the user at 80 + 180 = 260 degrees; the held turn adds
                // held radians and the chord takes 0.017453 rad (one degree) off, so held = 0.2
                // gives 260 + (0.2 - 0.017453) * 57.2958 ≈ 270.46.
                double expected = 260.0 + (held - 0.017453) * 180.0 / Math.PI;
                Assert.InRange(heading, expected - 0.1, expected + 0.1);
            });
        }

        [Fact]
        public void Step_ThroughModelsAndLiveriesWrapsRound()
        {
            UseSample();
            Run(dialog =>
            {
                Next("\"Sample Baron Blue\" created");
                // The sample order is Baron Blue, Baron Red, Cub, Glider, Ranger. Livery steps
                // wrap within the Baron's two liveries; model steps wrap from first to last and
                // back (Baron to Ranger by Previous, Ranger to Baron by Ctrl+m+n); buttons and
                // chords give the same steps.
                Step(dialog, () => Get<Button>(dialog, "bNextLivery").PerformClick(), "Sample Baron Red");
                Step(dialog, () => SimConnect.TypeLine("Ctrl+l+n"), "Sample Baron Blue");
                Step(dialog, () => SimConnect.TypeLine("Ctrl+l+p"), "Sample Baron Red");
                Step(dialog, () => Get<Button>(dialog, "bPrevLivery").PerformClick(), "Sample Baron Blue");
                Step(dialog, () => Get<Button>(dialog, "bPrevModel").PerformClick(), "Sample Ranger");
                Step(dialog, () => SimConnect.TypeLine("Ctrl+m+n"), "Sample Baron Blue");
                Step(dialog, () => Get<Button>(dialog, "bNextModel").PerformClick(), "Sample Cub");
                Step(dialog, () => SimConnect.TypeLine("Ctrl+m+n"), "Sample Glider");
                Step(dialog, () => SimConnect.TypeLine("Ctrl+m+p"), "Sample Cub");
            });
        }

        [Fact]
        public void Fly_ByButtonChangesVehicleWhereTheUserIs()
        {
            UseSample();
            Run(dialog =>
            {
                Next("\"Sample Baron Blue\" created");
                Assert.True(Pump(() => Get<uint>(dialog, "assetObjectId") != 0));
                Get<Button>(dialog, "bFlySelected").PerformClick();
                Next("removed");
                Next("SIM: user vehicle changed to \"Sample Baron Blue\"");
                Assert.True(dialog.IsDisposed);
                // Flying by the button changes the vehicle where the user already is, so the user
                // aircraft is never moved.
                Assert.False(Printed("user aircraft moved"));
            });
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void Fly_ByChordMovesTheUserToThePreviewFirst(bool positionLock)
        {
            UseSample();
            Run(dialog =>
            {
                // Both lock states must give the same result.
                Get<CheckBox>(dialog, "cbPosLock").Checked = positionLock;
                double[] preview = Position(Next("\"Sample Baron Blue\" created"));
                Next("ground clamp on");
                Pump(() => false, 200);
                SimConnect.TypeLine("Ctrl+m+Enter");
                Next("removed");
                // Ctrl+m+Enter moves the user onto the preview's spot before changing vehicle:
                // latitude and longitude must match to 5 decimals and heading to 1.
                double[] user = Position(Next("SIM: user aircraft moved and turned"));
                Assert.Equal(preview[0], user[0], 5);
                Assert.Equal(preview[1], user[1], 5);
                Assert.Equal(preview[2], user[2], 1);
                Next("SIM: user vehicle changed to \"Sample Baron Blue\"");
                Assert.True(Pump(() => dialog.IsDisposed));
            });
        }

        [Fact]
        public void Drop_ChordTogglesPositionLock()
        {
            UseSample();
            Run(dialog =>
            {
                Next("created");
                CheckBox positionLock = Get<CheckBox>(dialog, "cbPosLock");
                SimConnect.TypeLine("Ctrl+m+d");
                // The chord clears position lock.
                Assert.True(Pump(() => !positionLock.Checked));
                Start(true, 47.5, 11.5, 80.0);
                Next("SIM: user aircraft moved");
                // With the lock off, no "SIM: object" line may appear in the 300 ms after the user
                // moved: the preview stays where it is.
                Pump(() => false, 300);
                Assert.False(Printed("SIM: object"));

                SimConnect.TypeLine("Ctrl+m+d");
                // The second chord sets the lock again, and the preview is then moved to follow
                // the user.
                Next("SIM: object");
                Assert.True(positionLock.Checked);
            });
        }

        [Fact]
        public void Close_ByButtonDisconnects()
        {
            UseSample();
            Run(dialog =>
            {
                Next("SIM: P3DAircraftSelector connected");
                Get<Button>(dialog, "bClose").PerformClick();
                // Dispose prints the "disconnected" line, so seeing it shows that the close button
                // ended the connection.
                Next("SIM: P3DAircraftSelector disconnected");
                Assert.True(dialog.IsDisposed);
            });
        }

        [Fact]
        public void Close_WhenTheSimulatorQuits()
        {
            UseSample();
            Run(dialog =>
            {
                Next("SIM: P3DAircraftSelector connected");
                // Press queues SIMCONNECT_RECV_QUIT, and ReceiveMessage stops the frame timer and
                // raises OnRecvQuit, after which the dialog must close; quitSettingsTime also
                // makes new connections fail until the settings file is written anew.
                SimConnect.TypeLine("quit");
                Next("SIM: simulator quits");
                Assert.True(Pump(() => dialog.IsDisposed));
            });
        }

        private static void Step(MainDialog dialog, Action press, string title)
        {
            // Waits for the current preview's id; AICreateSimulatedObjectEx numbers objects from
            // 1, because 0 is the user aircraft.
            Assert.True(Pump(() => Get<uint>(dialog, "assetObjectId") != 0));
            press();
            Next("removed");
            Next("\"" + title + "\" created");
        }

        /// <summary>
        /// The printed position stands the distance ahead of the user along its heading, facing it.
        /// </summary>
        private static void AssertAhead(string line, double latitude, double longitude, double heading, double feet)
        {
            double[] p = Position(line);
            // A minute of latitude is one nautical mile of 6076.12 ft, so a degree is 364567.2 ft,
            // and 37.8 ft north is about 0.0001037 degrees.
            double north = (p[0] - latitude) * 60.0 * 6076.12;
            // East-west distance shrinks with the cosine of latitude: at 47.26 degrees the cosine
            // is about 0.679, so a degree of longitude is roughly 247,400 ft.
            double east = (p[1] - longitude) * 60.0 * 6076.12 * Math.Cos(latitude * Math.PI / 180.0);
            Assert.InRange(Math.Sqrt(north * north + east * east), feet - 0.5, feet + 0.5);
            // Atan2(east, north) gives the bearing clockwise from north in -180..180 degrees, so
            // the heading passed must lie in that range; the tests pass 80 and 170.
            Assert.InRange(Math.Atan2(east, north) * 180.0 / Math.PI, heading - 0.5, heading + 0.5);
            // The preview faces back at the user: heading 80 gives 260 and 170 gives 350, compared
            // to one decimal.
            Assert.Equal((heading + 180.0) % 360.0, p[2], 1);
        }

        private static string[] Texts(TreeNodeCollection nodes)
        {
            return nodes.Cast<TreeNode>().Select(n => n.Text).ToArray();
        }

        private static string[] Liveries(TreeView tree)
        {
            // Collects only the third level, the livery nodes under each aircraft, in tree order.
            List<string> texts = new List<string>();
            foreach (TreeNode category in tree.Nodes)
            {
                foreach (TreeNode aircraft in category.Nodes)
                {
                    texts.AddRange(Texts(aircraft.Nodes));
                }
            }
            return texts.ToArray();
        }
    }
}
