/*
 * Runs the main window of a Prepar3D aircraft picker that talks to the simulator through
 * SimConnect. A one-second timer keeps trying to connect; once it does, it fills the tree through
 * SimObjectFinder, registers data definitions and key bindings, and asks for the user aircraft's
 * position on every visual frame. Each position reply either spawns the chosen livery as a frozen,
 * ground-clamped AI object in front of the user or, with position lock on, moves the existing one
 * to stay there. Double-clicks, buttons and in-sim keys change the choice by removing the AI
 * object and setting asset, so the next frame spawns the new one. Flying the choice removes the
 * object, switches the user vehicle to its title and closes the window, while favorites are loaded
 * from and saved to an XML file and can narrow the tree.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using LockheedMartin.Prepar3D.SimConnect;
using System.Reflection;
using System.Xml.Serialization;
using System.IO;
using System.Runtime.ExceptionServices;

namespace P3DAircraftSelector
{
    public partial class MainDialog : Form
    {
        #region fields

        /// <summary>
        /// Request ids passed with SimConnect calls; the data and assigned-id handlers cast
        /// dwRequestID back to this type to tell replies apart.
        /// </summary>
        private enum DATA_REQUESTS
        {
            GET_USER_POSITION,
            CREATE_ASSET,
            REMOVE_ASSET
        };

        /// <summary>
        /// Data definition ids; each is built in initDataRequest and tied to the struct with the
        /// same field order at the end of this class.
        /// </summary>
        private enum DEFINITIONS
        {
            AC_POS_STRUCT,
            AC_MOVE_STRUCT,
        };

        /// <summary>
        /// Client events for the simulator's freeze toggles; they are mapped once and sent to the
        /// spawned AI object when its id arrives.
        /// </summary>
        public enum EVENTS
        {
            FREEZE_LATITUDE_LONGITUDE_TOGGLE,
            FREEZE_ALTITUDE_TOGGLE,
            FREEZE_ATTITUDE_TOGGLE,
            SIMSTATE,
        };

        public enum NOTIFICATION_GROUPS
        {
            GROUP0,
            GROUP1,
        };

        /// <summary>
        /// Client event ids for the key bindings and the on-screen step buttons; numbering from 300
        /// keeps them apart from the EVENTS ids 0 to 3, since both sets are mapped as client events
        /// on the same connection.
        /// </summary>
        public enum INPUT_EVENTS
        {
            NOOP = 300,
            TURN_MODEL_LEFT,
            TURN_MODEL_RIGHT,
            NEXT_MODEL,
            PREVIOUS_MODEL,
            NEXT_LIVERY,
            PREVIOUS_LIVERY,
            FLY_IT,
            DROP_IT,
        };

        /// <summary>
        /// The one input group that holds every key binding; initDataRequest switches it on and
        /// sets its priority.
        /// </summary>
        public enum INPUT_GROUPS
        {
            INPUT_GROUP_0
        };

        /// <summary>
        /// Window message id that SimConnect posts to this form's handle when data is waiting;
        /// DefWndProc watches for it.
        /// </summary>
        private const int WM_USER_SIMCONNECT = 0x0325;

        /// <summary>
        /// Null while disconnected; the connection timer retries only while it is null, and the
        /// quit, fly and close paths set it back to null.
        /// </summary>
        private SimConnect simconnect = null;

       /// <summary>
       /// Builds the tree nodes, thumbnails and liveryData; livery nodes carry text that starts
       /// with a title followed by " | ", which every selection lookup below splits on.
       /// </summary>
       private SimObjectFinder soFinder;

       /// <summary>
       /// Ticks every second until a connection is made, then is stopped.
       /// </summary>
       private Timer connectionTimer = new Timer();
       /// <summary>
       /// Runs every 10 ms while a turn button is held.
       /// </summary>
       private Timer repeatTimer = new Timer();

       /// <summary>
       /// Latitude, longitude and heading last written for the AI object; fly-it copies it onto the
       /// user aircraft.
       /// </summary>
       private acMoveStruct moveStruct;
       /// <summary>
       /// User rotation of the spawned object in radians, added on top of the facing-back heading;
       /// wrapped by one turn on each position reply.
       /// </summary>
       private double modelHeading;
       /// <summary>
       /// Where the AI object is or will be placed; it stays fixed while position lock is off, so a
       /// respawned object reuses the old spot.
       /// </summary>
       private GeoLocation targetLoc;
       /// <summary>
       /// Count of failed connection attempts; above 300 the window closes.
       /// </summary>
       private int errorTimeout = 0;
       /// <summary>
       /// Per-tick step for repeatTimer in radians, about one degree either way.
       /// </summary>
       private double headingChange = 0.0;

       /// <summary>
       /// Currently chosen livery; its title names both the AI object to spawn and the vehicle to
       /// fly.
       /// </summary>
       private Livery asset;
       /// <summary>
       /// SimConnect id of the spawned AI object, or 0 when none exists; 0 makes the next position
       /// reply spawn asset, so clearing it after AIRemoveObject is what triggers a respawn.
       /// </summary>
       private uint assetObjectId;
       /// <summary>
       /// Favorites XML path, set before the file is read so bAddFav_Click can save even when
       /// loading failed.
       /// </summary>
       private string favFile;
       /// <summary>
       /// May stay null when no favorites file loads; code outside the constructor checks for null,
       /// and bAddFav_Click creates it on first use.
       /// </summary>
       private VehicleFavorites myFavorites;

        #endregion

        /// <summary>
        /// Wires timers and handlers and loads favorites; the connection timer starts here, so the
        /// first connect attempt comes one interval after construction.
        /// </summary>
        public MainDialog ()
        {
            InitializeComponent();

            // Version parts come from the entry assembly with minor and build padded to two
            // digits, so version 1.5.3 shows as 1.05 b03.
            this.Text = "P3D Aircraft Selector ("
                + Assembly.GetEntryAssembly().GetName().Version.Major
                + "." + MainDialog.make2Digits(Assembly.GetEntryAssembly().GetName().Version.Minor)
                + " b" + MainDialog.make2Digits(Assembly.GetEntryAssembly().GetName().Version.Build)
                + ") (c) 2018 MELBETRA-SI";

            soFinder = new SimObjectFinder(this.treeView1, this.thumbnailList, this.progressBar1);

            // Double-clicking a livery node makes it the asset to spawn.
            this.treeView1.NodeMouseDoubleClick += new TreeNodeMouseClickEventHandler (this.treeview_nodeMouseDoubleClick);

            this.connectionTimer.Tick += new EventHandler(this.connectionTimer_Tick);
            this.connectionTimer.Interval = 1000;
            this.connectionTimer.Start();

            this.repeatTimer.Tick += new EventHandler(this.repeatTimer_Tick);
            this.repeatTimer.Interval = 10;

            // Closing by any route disposes the connection and stops retries.
            this.FormClosing += new FormClosingEventHandler(this.MainDialog_FormClosing);

            // Favorites:
           this.cbFavorites.Checked = false;
            // The favorites box was just unchecked and is checked only when a file loads with at
            // least one title; any exception in this block is swallowed and leaves it unchecked.
            try
            {
                // The path is the roaming application-data folder, two subfolders, then
                // VehicleFavorites.xml.
                this.favFile = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Lockheed Martin");
                this.favFile = System.IO.Path.Combine(this.favFile, "Prepar3D v4");
                this.favFile = System.IO.Path.Combine(this.favFile, "VehicleFavorites.xml");

                this.myFavorites = null;
                if (File.Exists(this.favFile))
                {
                    XmlSerializer serializer = new XmlSerializer(typeof(VehicleFavorites));
                    using (StreamReader sr = new StreamReader(this.favFile))
                    {
                        this.myFavorites = (VehicleFavorites)serializer.Deserialize(sr);
                    }
                }
                if (this.myFavorites.titles.Count > 0)
                {
                    this.cbFavorites.Checked = true;
                }

            }
            catch
            {
            }
        }

        /// <summary>
        /// Holding a turn button for 30 ticks turns the model by about 0.52 rad, roughly 30
        /// degrees, which the object shows on the next position reply.
        /// </summary>
        private void repeatTimer_Tick(object sender, EventArgs e)
        {
            this.modelHeading += this.headingChange;
        }

        /// <summary>
        /// closeConnection disposes SimConnect; stopping the timer keeps a pending tick from
        /// opening a new connection.
        /// </summary>
        private void MainDialog_FormClosing(object sender, FormClosingEventArgs e)
        {
            this.closeConnection();
            this.connectionTimer.Stop();
        }

        private void buttonScan_Click (object sender, EventArgs e)
        {
            soFinder.Scan();

            if (treeView1.Nodes.Count > 0)
            {
                treeView1.Nodes[0].Expand();
            }
        }

        /// <summary>
        /// While disconnected, each tick tries to open SimConnect; on success it sets up
        /// definitions, stops retrying, fills the tree, picks the first livery and starts per-frame
        /// position requests. Each failure counts toward errorTimeout, and after more than 300
        /// failures, about five minutes at this interval, the window closes.
        /// </summary>
        private void connectionTimer_Tick(object sender, EventArgs e)
        {
            if (this.simconnect == null)
            {
                try
                {
                    // The connection is bound to this form's handle and WM_USER_SIMCONNECT, so
                    // replies arrive through DefWndProc on the UI thread.
                    simconnect = new SimConnect("P3DAircraftSelector", this.Handle, MainDialog.WM_USER_SIMCONNECT, null, 0);
                    // Definitions must exist before the position request below uses AC_POS_STRUCT.
                    initDataRequest();
                    this.connectionTimer.Stop();
                    
                    soFinder.Scan();
                    // With favorites on, the new tree is narrowed to favorite titles with no text
                    // filter.
                    if (this.cbFavorites.Checked && myFavorites != null)
                    {
                        soFinder.ApplyFilter(null, myFavorites.titles);
                    }
                    if (treeView1.Nodes.Count > 0)
                    {
                        treeView1.Nodes[0].Expand();
                        // set initial values:
                        TreeNode tn = treeView1.Nodes[0].Nodes[0].Nodes[0];
                        // tn is the first livery node under the first model node of the first top
                        // node; its text before " | " is matched against liveryData to set the
                        // initial asset, and with no separator after the first character asset
                        // stays null.
                        int p = tn.Text.IndexOf(" | ");
                        if ( p> 0)
                        {
                            foreach (Livery li in soFinder.liveryData)
                            {
                                if (li.title.Equals(tn.Text.Substring(0, p)))
                                {
                                    this.asset = li;
                                    break;
                                }
                            }
                        }
                    }
                    // Asks for the user aircraft's position and heading every visual frame; each
                    // reply goes to simconnect_OnRecvSimobjectData, which does nothing until an
                    // asset is set.
                    simconnect.RequestDataOnSimObject(DATA_REQUESTS.GET_USER_POSITION
                        , DEFINITIONS.AC_POS_STRUCT, SimConnect.SIMCONNECT_OBJECT_ID_USER, SIMCONNECT_PERIOD.VISUAL_FRAME, SIMCONNECT_DATA_REQUEST_FLAG.DEFAULT, 0, 0, 0);
                }
                catch
                {
                    this.errorTimeout++;
                }
            }
            // This check runs on every tick, but errorTimeout only grows on failed attempts.
            if (this.errorTimeout > 300)
            {
                this.Close();
            }
        }

        /// <summary>
        /// Disposes and clears the connection; with simconnect already null nothing happens, and
        /// exceptions from Dispose are ignored.
        /// </summary>
        private void closeConnection()
        {
            if (simconnect != null)
            {
                try
                {
                    simconnect.Dispose();
                    simconnect = null;
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Registers handlers, maps freeze and input events, binds keys and builds both data
        /// definitions. The empty catch means a call that throws ends setup at that point without
        /// notice, leaving the later steps undone.
        /// </summary>
        private void initDataRequest()
        {
            try
            {
                simconnect.OnRecvOpen += new SimConnect.RecvOpenEventHandler(this.simconnect_OnRecvOpen);
                simconnect.OnRecvQuit += new SimConnect.RecvQuitEventHandler(this.simconnect_OnRecvQuit);

                simconnect.OnRecvEvent += new SimConnect.RecvEventEventHandler(this.simconnect_OnRecvEvent);
                simconnect.OnRecvException += new SimConnect.RecvExceptionEventHandler(this.simconnect_OnRecvException);
                simconnect.OnRecvSimobjectData += new SimConnect.RecvSimobjectDataEventHandler(this.simconnect_OnRecvSimobjectData);
                simconnect.OnRecvAssignedObjectId += new SimConnect.RecvAssignedObjectIdEventHandler(this.simconnect_OnRecvAssignedObjectId);

                // freeze controls to ground and remove gravity:
                simconnect.MapClientEventToSimEvent(EVENTS.FREEZE_LATITUDE_LONGITUDE_TOGGLE, "FREEZE_LATITUDE_LONGITUDE_TOGGLE");
                // Each freeze toggle is mapped to its sim event and put in GROUP1, which the
                // transmit calls later name as their priority.
                simconnect.AddClientEventToNotificationGroup(NOTIFICATION_GROUPS.GROUP1, EVENTS.FREEZE_LATITUDE_LONGITUDE_TOGGLE, false);
                simconnect.MapClientEventToSimEvent(EVENTS.FREEZE_ALTITUDE_TOGGLE, "FREEZE_ALTITUDE_TOGGLE");
                simconnect.AddClientEventToNotificationGroup(NOTIFICATION_GROUPS.GROUP1, EVENTS.FREEZE_ALTITUDE_TOGGLE, false);
                simconnect.MapClientEventToSimEvent(EVENTS.FREEZE_ATTITUDE_TOGGLE, "FREEZE_ATTITUDE_TOGGLE");
                simconnect.AddClientEventToNotificationGroup(NOTIFICATION_GROUPS.GROUP1, EVENTS.FREEZE_ATTITUDE_TOGGLE, false);

                // input controls:
                simconnect.MapClientEventToSimEvent(INPUT_EVENTS.NOOP, "");
                // Each input event, including NOOP above, is mapped with an empty sim event name,
                // so it only has meaning to this client's OnRecvEvent.
                simconnect.MapClientEventToSimEvent(INPUT_EVENTS.TURN_MODEL_LEFT, "");
                simconnect.MapClientEventToSimEvent(INPUT_EVENTS.TURN_MODEL_RIGHT, "");
                simconnect.MapClientEventToSimEvent(INPUT_EVENTS.NEXT_LIVERY, "");
                simconnect.MapClientEventToSimEvent(INPUT_EVENTS.PREVIOUS_LIVERY, "");
                simconnect.MapClientEventToSimEvent(INPUT_EVENTS.NEXT_MODEL, "");
                simconnect.MapClientEventToSimEvent(INPUT_EVENTS.PREVIOUS_MODEL, "");
                simconnect.MapClientEventToSimEvent(INPUT_EVENTS.FLY_IT, "");
                simconnect.MapClientEventToSimEvent(INPUT_EVENTS.DROP_IT, "");
 
                // initial assignments:
                simconnect.MapInputEventToClientEvent(INPUT_GROUPS.INPUT_GROUP_0, "Ctrl+m+VK_COMMA", INPUT_EVENTS.TURN_MODEL_LEFT, 1, INPUT_EVENTS.NOOP, 1, true);
                // Each key combination sends its action event with data 1 on press and NOOP on
                // release; the binding just above works the same way.
                simconnect.MapInputEventToClientEvent(INPUT_GROUPS.INPUT_GROUP_0, "Ctrl+m+VK_PERIOD", INPUT_EVENTS.TURN_MODEL_RIGHT, 1, INPUT_EVENTS.NOOP, 1, true);

                simconnect.MapInputEventToClientEvent(INPUT_GROUPS.INPUT_GROUP_0, "Ctrl+l+n", INPUT_EVENTS.NEXT_LIVERY, 1, INPUT_EVENTS.NOOP, 1, true);
                simconnect.MapInputEventToClientEvent(INPUT_GROUPS.INPUT_GROUP_0, "Ctrl+l+p", INPUT_EVENTS.PREVIOUS_LIVERY, 1, INPUT_EVENTS.NOOP, 1, true);

                simconnect.MapInputEventToClientEvent(INPUT_GROUPS.INPUT_GROUP_0, "Ctrl+m+n", INPUT_EVENTS.NEXT_MODEL, 1, INPUT_EVENTS.NOOP, 1, true);
                simconnect.MapInputEventToClientEvent(INPUT_GROUPS.INPUT_GROUP_0, "Ctrl+m+p", INPUT_EVENTS.PREVIOUS_MODEL, 1, INPUT_EVENTS.NOOP, 1, true);
                simconnect.MapInputEventToClientEvent(INPUT_GROUPS.INPUT_GROUP_0, "Ctrl+m+Enter", INPUT_EVENTS.FLY_IT, 1, INPUT_EVENTS.NOOP, 1, true);
                simconnect.MapInputEventToClientEvent(INPUT_GROUPS.INPUT_GROUP_0, "Ctrl+m+d", INPUT_EVENTS.DROP_IT, 1, INPUT_EVENTS.NOOP, 1, true);

                // NOOP, the release event, is added non-maskable, while all the action events are
                // added maskable.
                simconnect.AddClientEventToNotificationGroup(INPUT_GROUPS.INPUT_GROUP_0, INPUT_EVENTS.NOOP, false);
                simconnect.AddClientEventToNotificationGroup(INPUT_GROUPS.INPUT_GROUP_0, INPUT_EVENTS.TURN_MODEL_LEFT, true);
                simconnect.AddClientEventToNotificationGroup(INPUT_GROUPS.INPUT_GROUP_0, INPUT_EVENTS.TURN_MODEL_RIGHT, true);

                simconnect.AddClientEventToNotificationGroup(INPUT_GROUPS.INPUT_GROUP_0, INPUT_EVENTS.NEXT_LIVERY, true);
                simconnect.AddClientEventToNotificationGroup(INPUT_GROUPS.INPUT_GROUP_0, INPUT_EVENTS.PREVIOUS_LIVERY, true);

                simconnect.AddClientEventToNotificationGroup(INPUT_GROUPS.INPUT_GROUP_0, INPUT_EVENTS.NEXT_MODEL, true);
                simconnect.AddClientEventToNotificationGroup(INPUT_GROUPS.INPUT_GROUP_0, INPUT_EVENTS.PREVIOUS_MODEL, true);
                simconnect.AddClientEventToNotificationGroup(INPUT_GROUPS.INPUT_GROUP_0, INPUT_EVENTS.FLY_IT, true);
                simconnect.AddClientEventToNotificationGroup(INPUT_GROUPS.INPUT_GROUP_0, INPUT_EVENTS.DROP_IT, true);

                // The group is switched on and set to the highest maskable priority.
                simconnect.SetInputGroupState(INPUT_GROUPS.INPUT_GROUP_0, 1);
                simconnect.SetInputGroupPriority(INPUT_GROUPS.INPUT_GROUP_0, SimConnect.SIMCONNECT_GROUP_PRIORITY_HIGHEST_MASKABLE);


                // initial settings:
                simconnect.AddToDataDefinition(DEFINITIONS.AC_POS_STRUCT, "Plane Latitude", "degrees", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                // The four variables, counting the one above, are added in the order of
                // acPositionStruct's fields, with heading in radians; changing this order or a
                // unit would misread the reply.
                simconnect.AddToDataDefinition(DEFINITIONS.AC_POS_STRUCT, "Plane Longitude", "degrees", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simconnect.AddToDataDefinition(DEFINITIONS.AC_POS_STRUCT, "Plane Altitude", "feet", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simconnect.AddToDataDefinition(DEFINITIONS.AC_POS_STRUCT, "PLANE HEADING DEGREES TRUE", "radians", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simconnect.RegisterDataDefineStruct<acPositionStruct>(DEFINITIONS.AC_POS_STRUCT);

                // AC_MOVE_STRUCT has the same fields minus altitude, in acMoveStruct order; it is
                // the layout written to the AI object and, on fly-it, to the user aircraft.
                simconnect.AddToDataDefinition(DEFINITIONS.AC_MOVE_STRUCT, "Plane Latitude", "degrees", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simconnect.AddToDataDefinition(DEFINITIONS.AC_MOVE_STRUCT, "Plane Longitude", "degrees", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simconnect.AddToDataDefinition(DEFINITIONS.AC_MOVE_STRUCT, "PLANE HEADING DEGREES TRUE", "radians", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simconnect.RegisterDataDefineStruct<acMoveStruct>(DEFINITIONS.AC_MOVE_STRUCT);
            }
            catch (Exception)
            {
                // it's all right :
            }
        }

        /// <summary>
        /// Handles real key events from SimConnect and ones built by FakeInputEvent, which passes a
        /// null sender. The livery and model steps run only while an AI object exists; each finds
        /// the tree node of the current asset, picks a neighbour with wrap-around, removes the AI
        /// object and sets asset, so the next position reply spawns the new choice.
        /// </summary>
        private void simconnect_OnRecvEvent(SimConnect sender, SIMCONNECT_RECV_EVENT recEvent)
        {
            switch ((INPUT_EVENTS)recEvent.uEventID)
            {
                case INPUT_EVENTS.FLY_IT:
                    // A null sender tells bFlySelected_Click to also move the user aircraft onto
                    // the AI object's spot before switching.
                    bFlySelected_Click(null, null);
                    break;
                case INPUT_EVENTS.DROP_IT:
                    // Toggling position lock from the keyboard either pins the object in front of
                    // the user every frame or leaves it where it stands.
                    this.cbPosLock.Checked = !this.cbPosLock.Checked;
                    break;
                case INPUT_EVENTS.TURN_MODEL_LEFT:
                    // One step is about one degree in radians; wrapping into range happens on the
                    // next position reply.
                    this.modelHeading -= 0.017453;
                    break;
                case INPUT_EVENTS.TURN_MODEL_RIGHT:
                    this.modelHeading += 0.017453;
                    break;
                case INPUT_EVENTS.NEXT_LIVERY:
                    if (this.simconnect != null && this.asset != null && this.assetObjectId != 0 )
                    {
                        foreach (TreeNode node in treeView1.Nodes)
                        {
                            foreach(TreeNode node1 in node.Nodes)
                            {
                                foreach (TreeNode node2 in node1.Nodes)
                                {
                                    // Only livery nodes whose text starts with the current title
                                    // followed by " | " match.
                                    int p = node2.Text.IndexOf(" | ");
                                    if (p > 0 && this.asset.title.Equals(node2.Text.Substring(0, p)))
                                    {
                                        // Next livery of the same model, wrapping to the first;
                                        // with liveries A, B, C and C current, A is chosen.
                                        TreeNode nextChild = node2.NextNode;
                                        if (nextChild == null)
                                        {
                                            nextChild = node1.FirstNode;
                                        }
                                        p = nextChild.Text.IndexOf(" | ");

                                        foreach (Livery lv in soFinder.liveryData)
                                        {
                                            // Return leaves the whole handler as soon as a new
                                            // asset is set, so the outer tree loops stop.
                                            if (lv.title.Equals(nextChild.Text.Substring(0, p)))
                                            {
                                                if (this.assetObjectId != 0)
                                                {
                                                    // remove object:
                                                    this.simconnect.AIRemoveObject(this.assetObjectId, DATA_REQUESTS.REMOVE_ASSET);
                                                    this.assetObjectId = 0;
                                                }
                                                this.asset = lv;
                                                return;
                                            }
                                        }
                                    }

                                }
                            }
                        }
                    }
                    break;
                case INPUT_EVENTS.PREVIOUS_LIVERY:
                    if (this.simconnect != null && this.asset != null && this.assetObjectId != 0)
                    {
                        foreach (TreeNode node in treeView1.Nodes)
                        {
                            foreach (TreeNode node1 in node.Nodes)
                            {
                                foreach (TreeNode node2 in node1.Nodes)
                                {
                                    int p = node2.Text.IndexOf(" | ");
                                    if (p > 0 && this.asset.title.Equals(node2.Text.Substring(0, p)))
                                    {
                                        // Previous livery of the same model, wrapping to the last;
                                        // with A, B, C and A current, C is chosen.
                                        TreeNode prevChild = node2.PrevNode;
                                        if (prevChild == null)
                                        {
                                            prevChild = node1.LastNode;
                                        }
                                        p = prevChild.Text.IndexOf(" | ");

                                        foreach (Livery lv in soFinder.liveryData)
                                        {
                                            if (lv.title.Equals(prevChild.Text.Substring(0, p)))
                                            {
                                                if (this.assetObjectId != 0)
                                                {
                                                    // remove object:
                                                    this.simconnect.AIRemoveObject(this.assetObjectId, DATA_REQUESTS.REMOVE_ASSET);
                                                    this.assetObjectId = 0;
                                                }
                                                this.asset = lv;
                                                return;
                                            }
                                        }
                                    }

                                }
                            }
                        }
                    }
                    break;
                case INPUT_EVENTS.NEXT_MODEL:
                    if (this.simconnect != null && this.asset != null && this.assetObjectId != 0)
                    {
                        foreach (TreeNode node in treeView1.Nodes)
                        {
                            foreach (TreeNode node1 in node.Nodes)
                            {
                                foreach (TreeNode node2 in node1.Nodes)
                                {
                                    int p = node2.Text.IndexOf(" | ");
                                    if (p > 0 && this.asset.title.Equals(node2.Text.Substring(0, p)))
                                    {
                                        // Next model node under the same top node; past the last
                                        // one it moves to the first model of the next top node,
                                        // and past the last top node back to the first. The first
                                        // livery of that model is then chosen.
                                        TreeNode nextChild = node1.NextNode;
                                        if (nextChild == null)
                                        {
                                            TreeNode nextNode = node.NextNode;
                                            if (nextNode == null)
                                            {
                                                nextNode = treeView1.Nodes[0];
                                            }
                                            nextChild = nextNode.FirstNode;
                                        }
                                        nextChild = nextChild.Nodes[0];
                                        p = nextChild.Text.IndexOf(" | ");

                                        foreach (Livery lv in soFinder.liveryData)
                                        {
                                            if (lv.title.Equals(nextChild.Text.Substring(0, p)))
                                            {
                                                if (this.assetObjectId != 0)
                                                {
                                                    // remove object:
                                                    this.simconnect.AIRemoveObject(this.assetObjectId, DATA_REQUESTS.REMOVE_ASSET);
                                                    this.assetObjectId = 0;
                                                }
                                                this.asset = lv;
                                                return;
                                            }
                                        }
                                    }

                                }
                            }
                        }
                    }
                    break;
                case INPUT_EVENTS.PREVIOUS_MODEL:
                    if (this.simconnect != null && this.asset != null && this.assetObjectId != 0)
                    {
                        foreach (TreeNode node in treeView1.Nodes)
                        {
                            foreach (TreeNode node1 in node.Nodes)
                            {
                                foreach (TreeNode node2 in node1.Nodes)
                                {
                                    int p = node2.Text.IndexOf(" | ");
                                    if (p > 0 && this.asset.title.Equals(node2.Text.Substring(0, p)))
                                    {
                                        // Previous model node, else the last model of the previous
                                        // top node, else of the last top node; the chosen livery
                                        // is then the model's first one, not its last.
                                        TreeNode prevChild = node1.PrevNode;
                                        if (prevChild == null)
                                        {
                                            TreeNode prevNode = node.PrevNode;
                                            if (prevNode == null)
                                            {
                                                prevNode = treeView1.Nodes[treeView1.Nodes.Count - 1];
                                            }
                                            prevChild = prevNode.LastNode;
                                        }
                                        prevChild = prevChild.Nodes[0];
                                        p = prevChild.Text.IndexOf(" | ");

                                        foreach (Livery lv in soFinder.liveryData)
                                        {
                                            if (lv.title.Equals(prevChild.Text.Substring(0, p)))
                                            {
                                                if (this.assetObjectId != 0)
                                                {
                                                    // remove object:
                                                    this.simconnect.AIRemoveObject(this.assetObjectId, DATA_REQUESTS.REMOVE_ASSET);
                                                    this.assetObjectId = 0;
                                                }
                                                this.asset = lv;
                                                return;
                                            }
                                        }
                                    }

                                }
                            }
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// The custom message makes ReceiveMessage dispatch to the OnRecv handlers on the UI
        /// thread, and all other messages go to the default procedure. Any exception from that work
        /// closes the window.
        /// </summary>
        protected override void DefWndProc(ref Message m)
        {
            try
            {
                if (m.Msg == MainDialog.WM_USER_SIMCONNECT)
                {
                    if (simconnect != null)
                    {
                        simconnect.ReceiveMessage();
                    }
                }
                else
                {
                    base.DefWndProc(ref m);
                }
            }
            catch (Exception)
            {
                this.Close();
            }
        }

        /// <summary>
        /// Called when the simulator assigns an id to the object asked for by
        /// AICreateSimulatedObjectEx; only CREATE_ASSET replies count. The object is frozen in
        /// position and attitude with GROUP1 as priority, clamped to the ground, and the fly button
        /// enabled.
        /// </summary>
        private void simconnect_OnRecvAssignedObjectId(SimConnect sender, SIMCONNECT_RECV_ASSIGNED_OBJECT_ID data)
        {
            DATA_REQUESTS rq = (DATA_REQUESTS)data.dwRequestID;
            if (rq == DATA_REQUESTS .CREATE_ASSET)
            {
                // Storing the id stops the position handler from spawning again and lets the
                // navigation events run.
                this.assetObjectId = data.dwObjectID;
                simconnect.TransmitClientEvent(data.dwObjectID, EVENTS.FREEZE_LATITUDE_LONGITUDE_TOGGLE, 1, NOTIFICATION_GROUPS.GROUP1, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
                simconnect.TransmitClientEvent(data.dwObjectID, EVENTS.FREEZE_ATTITUDE_TOGGLE, 1, NOTIFICATION_GROUPS.GROUP1, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
                simconnect.AISetGroundClamp(data.dwObjectID, true);

                this.bFlySelected.Enabled = true;
            }
        }

        private void simconnect_OnRecvOpen(SimConnect sender, SIMCONNECT_RECV_OPEN data)
        {
        }

        /// <summary>
        /// Clearing the field first makes the FormClosing call to closeConnection skip Dispose.
        /// </summary>
        private void simconnect_OnRecvQuit(SimConnect sender, SIMCONNECT_RECV data)
        {
            simconnect = null;
            this.Close();
        }

        /// <summary>
        /// SimConnect errors are only written to the console.
        /// </summary>
        private void simconnect_OnRecvException(SimConnect sender, SIMCONNECT_RECV_EXCEPTION data)
        {
            System.Console.WriteLine("SimConnect Exception " + data.dwException);
        }

        /// <summary>
        /// Makes the selected livery node's title the next asset; nodes without " | " after the
        /// first character are ignored. Any existing AI object is removed and its id cleared so the
        /// next position reply spawns the new one.
        /// </summary>
        private void treeview_nodeMouseDoubleClick(object sender, TreeNodeMouseClickEventArgs e)
        {
            // to je to:
            if (this.simconnect != null && this.treeView1.SelectedNode != null)
            {
                int p = this.treeView1.SelectedNode.Text.IndexOf(" | ");
                if (p > 0)
                {
                    foreach (Livery li in soFinder.liveryData)
                    {
                        if (li.title.Equals(this.treeView1.SelectedNode.Text.Substring(0, p)))
                        {
                            // remove asset if any:
                            if (this.assetObjectId != 0)
                            {
                                // remove object:
                                this.simconnect.AIRemoveObject(this.assetObjectId, DATA_REQUESTS.REMOVE_ASSET);
                                this.assetObjectId = 0;
                            }
                            this.asset = li;
                            return;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Filters the tree by the lowercased text and, when favorites are on and loaded, by
        /// favorite titles; an empty box is passed as an empty string.
        /// </summary>
        private void buttonApplyFilter_Click(object sender, EventArgs e)
        {
            string filter = this.tbFilter.Text.ToLower();
            this.soFinder.ApplyFilter(filter, this.cbFavorites.Checked && myFavorites != null ? myFavorites.titles : null);
            if (treeView1.Nodes.Count > 0)
            {
                treeView1.Nodes[0].Expand();
            }
        }

        /// <summary>
        /// Runs for each per-frame position reply. With no asset it does nothing; otherwise it
        /// wraps modelHeading, then spawns the asset if no AI object exists or, with position lock
        /// on, moves the existing one in front of the user. Exceptions are swallowed so one bad
        /// frame does not stop later ones.
        /// </summary>
        private void simconnect_OnRecvSimobjectData(SimConnect sender, SIMCONNECT_RECV_SIMOBJECT_DATA data)
        {
            try
            {
                DATA_REQUESTS rq = (DATA_REQUESTS)data.dwRequestID;
                switch (rq)
                {
                    case DATA_REQUESTS.GET_USER_POSITION:
                        // dwData[0] holds the AC_POS_STRUCT fields in acPositionStruct order.
                        acPositionStruct pos = (acPositionStruct)data.dwData[0];
                        GeoLocation cameraLoc = new GeoLocation(pos.latitude, pos.longitude, pos.altitude);
                        if (this.asset != null)
                        {
                            // Wingspan sets the spacing, floored at 30: a wingspan of 11 gives 30
                            // and one of 60 stays 60; it is divided by 6072.160 before use.
                            double distance = this.asset.wingSpan;
                            if (distance <= 30.0)
                            {
                                distance = 30.0;
                            }
                            // Wraps by one turn each way: 6.4 becomes about 0.117, and -0.0175
                            // becomes about 6.266.
                            if (this.modelHeading > Math.PI * 2.0)
                            {
                                this.modelHeading -= Math.PI * 2.0;
                            }
                            if (this.modelHeading < 0.0)
                            {
                                this.modelHeading += Math.PI * 2.0;
                            }
                            if (this.assetObjectId == 0)
                            {
                                // A spot is computed when none exists yet or position lock is on;
                                // with lock off, a respawn keeps the old spot.
                                if (this.targetLoc == null || this.cbPosLock.Checked)
                                {
                                    // The point lies from the camera along the user's heading,
                                    // converted to degrees for GeoCalc.
                                    this.targetLoc = GeoCalc.FindPointAtDistanceFrom(cameraLoc, GeoCalc.RadiansToDegrees(pos.heading), distance / 6072.160);
                                }
                                // create AI object and freeze it (position&attitude):
                                SIMCONNECT_DATA_INITPOSITION initPos;
                                // Altitude 0 with OnGround set puts the object on the ground, and
                                // it starts at zero airspeed.
                                initPos.Altitude = 0.0;
                                initPos.Latitude = this.targetLoc.Latitude;
                                initPos.Longitude = this.targetLoc.Longitude;
                                initPos.Pitch = 0.0;    // do we need it?
                                initPos.Bank = 0.0;     // do we need it?
                                // Adding π turns the object to face back toward the user, plus the
                                // user's own rotation; user heading 0 with modelHeading 0 gives
                                // 180 degrees.
                                initPos.Heading = GeoCalc.RadiansToDegrees(pos.heading + Math.PI + this.modelHeading);
                                initPos.OnGround = 1;
                                initPos.Airspeed = 0;
                                // The move record starts at the new object's spot and heading, so
                                // fly-it finds it even when the position lock never moved it.
                                this.moveStruct.latitude = this.targetLoc.Latitude;
                                this.moveStruct.longitude = this.targetLoc.Longitude;
                                this.moveStruct.heading = (pos.heading + Math.PI + this.modelHeading) % (Math.PI * 2.0);
                                // The new id arrives in simconnect_OnRecvAssignedObjectId; until
                                // then assetObjectId stays 0.
                                simconnect.AICreateSimulatedObjectEx(this.asset.title, initPos, DATA_REQUESTS.CREATE_ASSET, false, 0);
                            }
                            else
                            {
                                // With lock on, the existing object is moved every frame; with it
                                // off, the object stays put.
                                if (this.cbPosLock.Checked)
                                {
                                    this.targetLoc = GeoCalc.FindPointAtDistanceFrom(cameraLoc, GeoCalc.RadiansToDegrees(pos.heading), distance / 6072.160);
                                    this.moveStruct.latitude = this.targetLoc.Latitude;
                                    this.moveStruct.longitude = this.targetLoc.Longitude;
                                    // Wrapped by one turn each way: user heading 4.0 with
                                    // modelHeading 0 gives 7.1416, stored as about 0.858.
                                    double h = pos.heading + Math.PI + this.modelHeading;
                                    if ( h > Math.PI * 2.0)
                                    {
                                        h -= Math.PI * 2.0;
                                    }
                                    if (h < 0.0)
                                    {
                                        h += Math.PI * 2.0;
                                    }
                                    this.moveStruct.heading = h;
                                    // Writes latitude, longitude and heading in AC_MOVE_STRUCT
                                    // layout to the AI object.
                                    simconnect.SetDataOnSimObject(DEFINITIONS.AC_MOVE_STRUCT, this.assetObjectId, SIMCONNECT_DATA_SET_FLAG.DEFAULT, this.moveStruct);
                                }
                            }
                            // to je to.
                        }
                        break;
                }
            }
            catch (Exception)
            {
            }
        }


        /// <summary>
        /// Only acts while an AI object exists. It removes the object, changes the user vehicle to
        /// the asset's title, drops the connection and closes. A null sender, from the FLY_IT key,
        /// first moves the user aircraft to moveStruct so it takes the object's spot and heading;
        /// the button path skips that step.
        /// </summary>
        private void bFlySelected_Click(object sender, EventArgs e)
        {
            if (this.simconnect != null && this.assetObjectId != 0)
            {
                simconnect.AIRemoveObject(this.assetObjectId, DATA_REQUESTS.REMOVE_ASSET);
                if (sender == null)
                {
                    simconnect.SetDataOnSimObject(DEFINITIONS.AC_MOVE_STRUCT, SimConnect.SIMCONNECT_OBJECT_ID_USER, SIMCONNECT_DATA_SET_FLAG.DEFAULT, this.moveStruct);
                }
                simconnect.ChangeVehicle(this.asset.title);
                try
                {
                    simconnect.Dispose();
                }
                catch
                {
                }
                // Clearing before Close keeps closeConnection from disposing a second time.
                simconnect = null;
                this.Close();
            }
        }

        private void bClose_Click(object sender, EventArgs e)
        {
            this.Close();
        }

        #region helpers
        /// <summary>
        /// Pads to two digits for the window title: 7 gives "07", 12 stays "12".
        /// </summary>
        public static string make2Digits(int val)
        {
            string ret = "" + val;
            if (val < 10)
            {
                ret = "0" + ret;
            }
            return ret;
        }
        #endregion

        /// <summary>
        /// The four step buttons feed the same handler as the keys through FakeInputEvent.
        /// </summary>
        private void bPrevModel_Click(object sender, EventArgs e)
        {
            this.FakeInputEvent(INPUT_EVENTS.PREVIOUS_MODEL);
        }

        private void bNextModel_Click(object sender, EventArgs e)
        {
            this.FakeInputEvent(INPUT_EVENTS.NEXT_MODEL);
        }

        private void bPrevLivery_Click(object sender, EventArgs e)
        {
            this.FakeInputEvent(INPUT_EVENTS.PREVIOUS_LIVERY);
        }

        private void bNextLivery_Click(object sender, EventArgs e)
        {
            this.FakeInputEvent(INPUT_EVENTS.NEXT_LIVERY);
        }

        /// <summary>
        /// Builds a receive event with the chosen id and calls simconnect_OnRecvEvent with a null
        /// sender, only while connected and an AI object exists.
        /// </summary>
        private void FakeInputEvent (INPUT_EVENTS eventDef)
        {
            if (this.simconnect != null && this.assetObjectId != 0)
            {
                SIMCONNECT_RECV_EVENT evt = new SIMCONNECT_RECV_EVENT();
                evt.uEventID = (uint)eventDef;
                this.simconnect_OnRecvEvent(null, evt);
            }
        }

        /// <summary>
        /// Holding a turn button sets the step and starts repeatTimer; releasing it stops the
        /// timer.
        /// </summary>
        private void bTurnLeft_MouseDown(object sender, MouseEventArgs e)
        {
            this.headingChange = -0.017453;
            this.repeatTimer.Start();
        }

        private void bTurnLeft_MouseUp(object sender, MouseEventArgs e)
        {
            this.repeatTimer.Stop();
        }

        private void bTurnRight_MouseDown(object sender, MouseEventArgs e)
        {
            this.headingChange = 0.017453;
            this.repeatTimer.Start();
        }

        private void bTurnRight_MouseUp(object sender, MouseEventArgs e)
        {
            this.repeatTimer.Stop();
        }

        /// <summary>
        /// Adds the current asset's title to favorites unless an exact match is already there, then
        /// rewrites the whole XML file; with no asset or a duplicate title nothing is written. The
        /// tree is not refiltered here.
        /// </summary>
        private void bAddFav_Click(object sender, EventArgs e)
        {
            if (this.asset != null)
            {
                if (this.myFavorites == null)
                {
                    this.myFavorites = new VehicleFavorites();
                }
                bool addIt = true;
                foreach (string s in this.myFavorites.titles)
                {
                    if (this.asset.title.Equals(s))
                    {
                        addIt = false;
                        break;
                    }
                }
                if (addIt)
                {
                    this.myFavorites.titles.Add(this.asset.title);
                    // save it
                    XmlSerializer serializer = new XmlSerializer(typeof(VehicleFavorites));
                    // The writer replaces any existing content of favFile.
                    StreamWriter sw = new StreamWriter(this.favFile);
                    serializer.Serialize(sw, this.myFavorites);
                    sw.Close();
                }
            }
        }

        /// <summary>
        /// Runs after the click has flipped Checked, so it filters by the new state; empty filter
        /// text is passed as null here.
        /// </summary>
        private void cbFavorites_Click(object sender, EventArgs e)
        {
            string filter = this.tbFilter != null && this.tbFilter.Text.Length > 0 ? this.tbFilter.Text.ToLower() : null;
            this.soFinder.ApplyFilter(filter, this.cbFavorites.Checked && myFavorites != null ? myFavorites.titles : null);
            if (treeView1.Nodes.Count > 0)
            {
                treeView1.Nodes[0].Expand();
            }
        }

        #region structs
        /// <summary>
        /// Field order and types must match the AC_POS_STRUCT definition, since SimConnect fills it
        /// as four packed doubles.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct acPositionStruct
        {
            public double latitude;
            public double longitude;
            public double altitude;
            /// <summary>
            /// Heading in radians, as the data definition requests.
            /// </summary>
            public double heading;
        };

        /// <summary>
        /// Must match AC_MOVE_STRUCT: latitude, longitude, then heading in radians, in this order.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct acMoveStruct
        {
            public double latitude;
            public double longitude;
            public double heading;
        };
        #endregion
    }
}
