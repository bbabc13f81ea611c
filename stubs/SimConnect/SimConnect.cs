// Stand-in for the SimConnect client library of Prepar3D v4 (LockheedMartin.Prepar3D.SimConnect).
// The simulator is a host program that this machine lacks, so this library plays the running
// simulator for its one client: it keeps the user aircraft and the AI objects, answers from that
// state and prints one line "SIM: ..." for each change the simulator would show.
// The file named by the environment variable SIMCONNECT_SETTINGS holds the simulator's state
// (running=true, and the user aircraft's latitude, longitude, altitude in feet and true heading in
// degrees); a connection is made only while it says running=true, and a change to it moves the
// user aircraft. A line on standard input, or given to TypeLine, presses a key chord such as
// Ctrl+m+d; the line "quit" makes the simulator quit until the settings file is written anew.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace LockheedMartin.Prepar3D.SimConnect
{
    public enum SIMCONNECT_PERIOD
    {
        VISUAL_FRAME
    }

    public enum SIMCONNECT_DATA_REQUEST_FLAG
    {
        DEFAULT
    }

    public enum SIMCONNECT_DATATYPE
    {
        FLOAT64
    }

    public enum SIMCONNECT_DATA_SET_FLAG
    {
        DEFAULT
    }

    public enum SIMCONNECT_EVENT_FLAG
    {
        GROUPID_IS_PRIORITY
    }

    public struct SIMCONNECT_DATA_INITPOSITION
    {
        public double Latitude;
        public double Longitude;
        public double Altitude;
        public double Pitch;
        public double Bank;
        public double Heading;
        public uint OnGround;
        public uint Airspeed;
    }

    /// <summary>
    /// The real message header carries dwSize, dwVersion and dwID; this base class holds no fields,
    /// so a handler learns nothing from it beyond its type.
    /// </summary>
    public class SIMCONNECT_RECV
    {
    }

    public class SIMCONNECT_RECV_OPEN : SIMCONNECT_RECV
    {
    }

    public class SIMCONNECT_RECV_QUIT : SIMCONNECT_RECV
    {
    }

    /// <summary>
    /// Only uEventID is set here; the real event message also carries the group id and a dwData
    /// value.
    /// </summary>
    public class SIMCONNECT_RECV_EVENT : SIMCONNECT_RECV
    {
        public uint uEventID;
    }

    public class SIMCONNECT_RECV_EXCEPTION : SIMCONNECT_RECV
    {
        public uint dwException;
    }

    /// <summary>
    /// Besides these two fields, the real message also names the object, the definition and entry
    /// counts; here dwData holds exactly one struct, built by ReadStruct.
    /// </summary>
    public class SIMCONNECT_RECV_SIMOBJECT_DATA : SIMCONNECT_RECV
    {
        public uint dwRequestID;
        public object[] dwData;
    }

    public class SIMCONNECT_RECV_ASSIGNED_OBJECT_ID : SIMCONNECT_RECV
    {
        public uint dwRequestID;
        public uint dwObjectID;
    }

    public class SimConnect : IDisposable
    {
        public const uint SIMCONNECT_OBJECT_ID_USER = 0;
        public const uint SIMCONNECT_UNUSED = uint.MaxValue;
        public const uint SIMCONNECT_GROUP_PRIORITY_HIGHEST_MASKABLE = 10000000;

        /// <summary>
        /// Sent in SIMCONNECT_RECV_EXCEPTION when a call names an object that does not exist.
        /// </summary>
        private const uint EXCEPTION_UNKNOWN_OBJECT = 1;

        public delegate void RecvOpenEventHandler(SimConnect sender, SIMCONNECT_RECV_OPEN data);
        public delegate void RecvQuitEventHandler(SimConnect sender, SIMCONNECT_RECV data);
        public delegate void RecvEventEventHandler(SimConnect sender, SIMCONNECT_RECV_EVENT data);
        public delegate void RecvExceptionEventHandler(SimConnect sender, SIMCONNECT_RECV_EXCEPTION data);
        public delegate void RecvSimobjectDataEventHandler(SimConnect sender, SIMCONNECT_RECV_SIMOBJECT_DATA data);
        public delegate void RecvAssignedObjectIdEventHandler(SimConnect sender, SIMCONNECT_RECV_ASSIGNED_OBJECT_ID data);

        public event RecvOpenEventHandler OnRecvOpen;
        public event RecvQuitEventHandler OnRecvQuit;
        public event RecvEventEventHandler OnRecvEvent;
        public event RecvExceptionEventHandler OnRecvException;
        public event RecvSimobjectDataEventHandler OnRecvSimobjectData;
        public event RecvAssignedObjectIdEventHandler OnRecvAssignedObjectId;

        /// <summary>
        /// One object of the simulated world. Angles are kept in radians and altitude in feet,
        /// each under its simulation variable's name.
        /// </summary>
        private class SimObject
        {
            public string Title;
            public Dictionary<string, double> Variables = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            public HashSet<string> Frozen = new HashSet<string>();
        }

        private const string LATITUDE = "Plane Latitude";
        private const string LONGITUDE = "Plane Longitude";
        private const string ALTITUDE = "Plane Altitude";
        private const string HEADING = "PLANE HEADING DEGREES TRUE";

        // The simulator's own state outlives its clients' connections.
        private static readonly Dictionary<uint, SimObject> objects = new Dictionary<uint, SimObject>();
        private static uint lastObjectId = SIMCONNECT_OBJECT_ID_USER;
        private static readonly ConcurrentQueue<string> typedLines = new ConcurrentQueue<string>();
        private static Thread keyboard;
        private static DateTime settingsTime;
        // After a quit the simulator runs again only once its settings file is written anew.
        private static DateTime quitSettingsTime;
        private static readonly MethodInfo wndProc = typeof(Control).GetMethod("WndProc", BindingFlags.Instance | BindingFlags.NonPublic);

        private readonly string name;
        private readonly IntPtr windowHandle;
        private readonly uint userMessage;
        private readonly Queue<SIMCONNECT_RECV> messages = new Queue<SIMCONNECT_RECV>();
        private readonly Dictionary<uint, string> simEvents = new Dictionary<uint, string>();
        private readonly HashSet<uint> notifiedEvents = new HashSet<uint>();
        private readonly List<object[]> inputEvents = new List<object[]>();
        private readonly Dictionary<uint, uint> inputGroupStates = new Dictionary<uint, uint>();
        private readonly Dictionary<uint, List<string[]>> definitions = new Dictionary<uint, List<string[]>>();
        private readonly Dictionary<uint, Type> definitionStructs = new Dictionary<uint, Type>();
        private readonly List<uint[]> frameRequests = new List<uint[]>();
        private readonly System.Windows.Forms.Timer frameTimer = new System.Windows.Forms.Timer();

        /// <summary>
        /// eventHandle and configIndex are not used. Messages here are queued by a 30 ms Windows
        /// Forms timer and delivered by calling the window procedure, whereas the real library
        /// signals the given handle.
        /// </summary>
        public SimConnect(string name, IntPtr windowHandle, uint userMessage, WaitHandle eventHandle, uint configIndex)
        {
            Dictionary<string, string> settings = ReadSettings();
            string running;
            if (settings == null || settingsTime == quitSettingsTime || !settings.TryGetValue("running", out running) || !running.Equals("true", StringComparison.OrdinalIgnoreCase))
            {
                throw new COMException("Prepar3D is not running", unchecked((int)0x80004005));
            }
            this.name = name;
            this.windowHandle = windowHandle;
            this.userMessage = userMessage;
            if (!objects.ContainsKey(SIMCONNECT_OBJECT_ID_USER))
            {
                objects[SIMCONNECT_OBJECT_ID_USER] = new SimObject();
            }
            this.MoveUserAircraft(settings);
            Console.WriteLine("SIM: " + name + " connected");
            this.messages.Enqueue(new SIMCONNECT_RECV_OPEN());
            if (keyboard == null)
            {
                keyboard = new Thread(ReadKeyboard);
                keyboard.IsBackground = true;
                keyboard.Start();
            }
            this.frameTimer.Interval = 30;
            this.frameTimer.Tick += new EventHandler(this.frameTimer_Tick);
            this.frameTimer.Start();
        }

        /// <summary>
        /// A line that a person types to the simulator: a key chord, or "quit".
        /// </summary>
        public static void TypeLine(string line)
        {
            typedLines.Enqueue(line);
        }

        public void Dispose()
        {
            this.frameTimer.Stop();
            this.frameTimer.Dispose();
            this.messages.Clear();
            Console.WriteLine("SIM: " + this.name + " disconnected");
        }

        public void ReceiveMessage()
        {
            while (this.messages.Count > 0)
            {
                SIMCONNECT_RECV data = this.messages.Dequeue();
                if (data is SIMCONNECT_RECV_OPEN)
                {
                    this.OnRecvOpen?.Invoke(this, (SIMCONNECT_RECV_OPEN)data);
                }
                else if (data is SIMCONNECT_RECV_QUIT)
                {
                    this.frameTimer.Stop();
                    this.OnRecvQuit?.Invoke(this, data);
                }
                else if (data is SIMCONNECT_RECV_EVENT)
                {
                    this.OnRecvEvent?.Invoke(this, (SIMCONNECT_RECV_EVENT)data);
                }
                else if (data is SIMCONNECT_RECV_EXCEPTION)
                {
                    this.OnRecvException?.Invoke(this, (SIMCONNECT_RECV_EXCEPTION)data);
                }
                else if (data is SIMCONNECT_RECV_SIMOBJECT_DATA)
                {
                    this.OnRecvSimobjectData?.Invoke(this, (SIMCONNECT_RECV_SIMOBJECT_DATA)data);
                }
                else if (data is SIMCONNECT_RECV_ASSIGNED_OBJECT_ID)
                {
                    this.OnRecvAssignedObjectId?.Invoke(this, (SIMCONNECT_RECV_ASSIGNED_OBJECT_ID)data);
                }
            }
        }

        public void MapClientEventToSimEvent(Enum eventId, string eventName)
        {
            this.simEvents[ToId(eventId)] = eventName;
        }

        public void AddClientEventToNotificationGroup(Enum groupId, Enum eventId, bool maskable)
        {
            // groupId and maskable are ignored: the set only decides whether a typed chord's
            // events are queued, with no group order or masking among clients.
            this.notifiedEvents.Add(ToId(eventId));
        }

        public void MapInputEventToClientEvent(Enum groupId, string inputDefinition, Enum downEventId, uint downValue, Enum upEventId, uint upValue, bool maskable)
        {
            // downValue and upValue are dropped. A chord matches only when the typed line equals
            // the whole definition string, ignoring case, whereas the simulator matches actual key
            // presses.
            this.inputEvents.Add(new object[] { ToId(groupId), inputDefinition, ToId(downEventId), ToId(upEventId) });
        }

        public void SetInputGroupState(Enum groupId, uint state)
        {
            this.inputGroupStates[ToId(groupId)] = state;
        }

        public void SetInputGroupPriority(Enum groupId, uint priority)
        {
            // With one client connected there is no other input group for the priority to rank.
        }

        /// <summary>
        /// datumType, epsilon and datumId are ignored, and every datum is handled as one FLOAT64.
        /// Only the unit "degrees" is converted, to the radians kept inside; any other unit passes
        /// the kept value through unchanged, whereas the simulator converts among many units.
        /// </summary>
        public void AddToDataDefinition(Enum defineId, string datumName, string unitsName, SIMCONNECT_DATATYPE datumType, float epsilon, uint datumId)
        {
            uint id = ToId(defineId);
            if (!this.definitions.ContainsKey(id))
            {
                this.definitions[id] = new List<string[]>();
            }
            this.definitions[id].Add(new string[] { datumName, unitsName });
        }

        public void RegisterDataDefineStruct<T>(Enum defineId)
        {
            this.definitionStructs[ToId(defineId)] = typeof(T);
        }

        public void RequestDataOnSimObject(Enum requestId, Enum defineId, uint objectId, SIMCONNECT_PERIOD period, SIMCONNECT_DATA_REQUEST_FLAG flags, uint origin, uint interval, uint limit)
        {
            // period, flags, origin, interval and limit are ignored: the struct is sent on every
            // 30 ms tick, changed or not, until the connection ends.
            this.frameRequests.Add(new uint[] { ToId(requestId), ToId(defineId), objectId });
        }

        public void SetDataOnSimObject(Enum defineId, uint objectId, SIMCONNECT_DATA_SET_FLAG flags, object data)
        {
            SimObject simObject;
            if (!objects.TryGetValue(objectId, out simObject))
            {
                this.SendException();
                return;
            }
            List<string[]> definition = this.definitions[ToId(defineId)];
            double[] values = new double[definition.Count];
            IntPtr buffer = Marshal.AllocHGlobal(Marshal.SizeOf(data));
            try
            {
                Marshal.StructureToPtr(data, buffer, false);
                Marshal.Copy(buffer, values, 0, values.Length);
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
            Dictionary<string, double> changed = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < values.Length; i++)
            {
                changed[definition[i][0]] = FromUnits(values[i], definition[i][1]);
            }
            SetVariables(objectId, simObject, changed);
        }

        /// <summary>
        /// Pitch, bank and airspeed of initPosition are ignored, as are option and optionValue;
        /// OnGround only adds ", on ground" to the printed line.
        /// </summary>
        public void AICreateSimulatedObjectEx(string containerTitle, SIMCONNECT_DATA_INITPOSITION initPosition, Enum requestId, bool option, uint optionValue)
        {
            SimObject simObject = new SimObject();
            simObject.Title = containerTitle;
            simObject.Variables[LATITUDE] = FromUnits(initPosition.Latitude, "degrees");
            simObject.Variables[LONGITUDE] = FromUnits(initPosition.Longitude, "degrees");
            simObject.Variables[ALTITUDE] = initPosition.Altitude;
            simObject.Variables[HEADING] = Angle(FromUnits(initPosition.Heading, "degrees"));
            uint objectId = ++lastObjectId;
            objects[objectId] = simObject;
            Console.WriteLine("SIM: object " + objectId + " \"" + containerTitle + "\" created at " + Position(simObject)
                + (initPosition.OnGround != 0 ? ", on ground" : ""));
            SIMCONNECT_RECV_ASSIGNED_OBJECT_ID assigned = new SIMCONNECT_RECV_ASSIGNED_OBJECT_ID();
            assigned.dwRequestID = ToId(requestId);
            assigned.dwObjectID = objectId;
            this.messages.Enqueue(assigned);
        }

        public void AIRemoveObject(uint objectId, Enum requestId)
        {
            if (objectId == SIMCONNECT_OBJECT_ID_USER || !objects.Remove(objectId))
            {
                this.SendException();
                return;
            }
            Console.WriteLine("SIM: object " + objectId + " removed");
        }

        public void AISetGroundClamp(uint objectId, bool clamp)
        {
            if (!objects.ContainsKey(objectId))
            {
                this.SendException();
                return;
            }
            Console.WriteLine("SIM: " + Describe(objectId) + " ground clamp " + (clamp ? "on" : "off"));
        }

        /// <summary>
        /// Apart from FREEZE_..._TOGGLE events, which flip a flag that nothing else here reads, a
        /// transmitted event changes nothing, and data, groupId and flags are unused; the simulator
        /// acts on each event it knows.
        /// </summary>
        public void TransmitClientEvent(uint objectId, Enum eventId, uint data, Enum groupId, SIMCONNECT_EVENT_FLAG flags)
        {
            SimObject simObject;
            string simEvent;
            if (!objects.TryGetValue(objectId, out simObject))
            {
                this.SendException();
                return;
            }
            if (this.simEvents.TryGetValue(ToId(eventId), out simEvent) && simEvent.StartsWith("FREEZE_") && simEvent.EndsWith("_TOGGLE"))
            {
                string what = simEvent.Substring(7, simEvent.Length - 14).ToLower().Replace('_', '/');
                bool frozen = simObject.Frozen.Add(what) || !simObject.Frozen.Remove(what);
                Console.WriteLine("SIM: " + Describe(objectId) + " " + what + (frozen ? " frozen" : " released"));
            }
        }

        /// <summary>
        /// Only the title is stored and printed; no aircraft is loaded.
        /// </summary>
        public void ChangeVehicle(string title)
        {
            objects[SIMCONNECT_OBJECT_ID_USER].Title = title;
            Console.WriteLine("SIM: user vehicle changed to \"" + title + "\"");
        }

        private void frameTimer_Tick(object sender, EventArgs e)
        {
            string line;
            while (typedLines.TryDequeue(out line))
            {
                this.Press(line.Trim());
            }
            string settingsFile = SettingsFile();
            if (settingsFile != null && File.GetLastWriteTimeUtc(settingsFile) != settingsTime)
            {
                this.MoveUserAircraft(ReadSettings());
            }
            foreach (uint[] request in this.frameRequests)
            {
                SimObject simObject;
                if (objects.TryGetValue(request[2], out simObject))
                {
                    SIMCONNECT_RECV_SIMOBJECT_DATA data = new SIMCONNECT_RECV_SIMOBJECT_DATA();
                    data.dwRequestID = request[0];
                    data.dwData = new object[] { this.ReadStruct(request[1], simObject) };
                    this.messages.Enqueue(data);
                }
            }
            // Under Mono a posted window message does not arrive, so the window procedure of the
            // client's window is called here, on the UI thread, with the client's message id.
            Control window = Control.FromHandle(this.windowHandle);
            if (this.messages.Count > 0 && window != null)
            {
                wndProc.Invoke(window, new object[] { Message.Create(this.windowHandle, (int)this.userMessage, IntPtr.Zero, IntPtr.Zero) });
            }
        }

        private void Press(string line)
        {
            if (line.Equals("quit", StringComparison.OrdinalIgnoreCase))
            {
                quitSettingsTime = settingsTime;
                Console.WriteLine("SIM: simulator quits");
                this.messages.Enqueue(new SIMCONNECT_RECV_QUIT());
                return;
            }
            foreach (object[] input in this.inputEvents)
            {
                uint state;
                if (((string)input[1]).Equals(line, StringComparison.OrdinalIgnoreCase)
                    && this.inputGroupStates.TryGetValue((uint)input[0], out state) && state != 0)
                {
                    // A chord typed is pressed and released: the down event, then the up event.
                    for (int i = 2; i < 4; i++)
                    {
                        if (this.notifiedEvents.Contains((uint)input[i]))
                        {
                            SIMCONNECT_RECV_EVENT evt = new SIMCONNECT_RECV_EVENT();
                            evt.uEventID = (uint)input[i];
                            this.messages.Enqueue(evt);
                        }
                    }
                }
            }
        }

        private object ReadStruct(uint defineId, SimObject simObject)
        {
            List<string[]> definition = this.definitions[defineId];
            double[] values = new double[definition.Count];
            for (int i = 0; i < values.Length; i++)
            {
                double value;
                simObject.Variables.TryGetValue(definition[i][0], out value);
                values[i] = ToUnits(value, definition[i][1]);
            }
            IntPtr buffer = Marshal.AllocHGlobal(sizeof(double) * values.Length);
            try
            {
                Marshal.Copy(values, 0, buffer, values.Length);
                return Marshal.PtrToStructure(buffer, this.definitionStructs[defineId]);
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }

        private void MoveUserAircraft(Dictionary<string, string> settings)
        {
            Dictionary<string, double> values = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            values[LATITUDE] = FromUnits(ReadNumber(settings, "latitude"), "degrees");
            values[LONGITUDE] = FromUnits(ReadNumber(settings, "longitude"), "degrees");
            values[ALTITUDE] = ReadNumber(settings, "altitude");
            values[HEADING] = FromUnits(ReadNumber(settings, "heading"), "degrees");
            SetVariables(SIMCONNECT_OBJECT_ID_USER, objects[SIMCONNECT_OBJECT_ID_USER], values);
        }

        private void SendException()
        {
            SIMCONNECT_RECV_EXCEPTION exception = new SIMCONNECT_RECV_EXCEPTION();
            exception.dwException = EXCEPTION_UNKNOWN_OBJECT;
            this.messages.Enqueue(exception);
        }

        private static void SetVariables(uint objectId, SimObject simObject, Dictionary<string, double> values)
        {
            bool moved = false;
            bool turned = false;
            foreach (KeyValuePair<string, double> value in values)
            {
                bool isHeading = value.Key.Equals(HEADING, StringComparison.OrdinalIgnoreCase);
                double newValue = isHeading ? Angle(value.Value) : value.Value;
                double old;
                if (!simObject.Variables.TryGetValue(value.Key, out old) || old != newValue)
                {
                    moved |= !isHeading;
                    turned |= isHeading;
                    simObject.Variables[value.Key] = newValue;
                }
            }
            if (moved || turned)
            {
                Console.WriteLine("SIM: " + Describe(objectId) + (moved ? " moved" : "") + (moved && turned ? " and" : "")
                    + (turned ? " turned" : "") + " to " + Position(simObject));
            }
        }

        private static string Describe(uint objectId)
        {
            return objectId == SIMCONNECT_OBJECT_ID_USER ? "user aircraft" : "object " + objectId;
        }

        private static string Position(SimObject simObject)
        {
            double latitude, longitude, altitude, heading;
            simObject.Variables.TryGetValue(LATITUDE, out latitude);
            simObject.Variables.TryGetValue(LONGITUDE, out longitude);
            simObject.Variables.TryGetValue(ALTITUDE, out altitude);
            simObject.Variables.TryGetValue(HEADING, out heading);
            return string.Format(CultureInfo.InvariantCulture, "latitude {0:F6} longitude {1:F6} altitude {2:F0} ft heading {3:F1}",
                ToUnits(latitude, "degrees"), ToUnits(longitude, "degrees"), altitude, ToUnits(heading, "degrees"));
        }

        /// <summary>
        /// An angle in radians brought into 0..2pi, as the simulator keeps a heading.
        /// </summary>
        private static double Angle(double radians)
        {
            radians %= 2.0 * Math.PI;
            return radians < 0.0 ? radians + 2.0 * Math.PI : radians;
        }

        /// <summary>
        /// Converts a kept value (radians for angles) into the units a data definition asks for.
        /// </summary>
        private static double ToUnits(double value, string units)
        {
            return units.Equals("degrees", StringComparison.OrdinalIgnoreCase) ? value * 180.0 / Math.PI : value;
        }

        private static double FromUnits(double value, string units)
        {
            return units.Equals("degrees", StringComparison.OrdinalIgnoreCase) ? value * Math.PI / 180.0 : value;
        }

        private static uint ToId(Enum id)
        {
            return Convert.ToUInt32(id);
        }

        private static Dictionary<string, string> ReadSettings()
        {
            string settingsFile = SettingsFile();
            if (settingsFile == null)
            {
                return null;
            }
            settingsTime = File.GetLastWriteTimeUtc(settingsFile);
            Dictionary<string, string> settings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string line in File.ReadAllLines(settingsFile))
            {
                int p = line.IndexOf('=');
                if (p > 0 && !line.StartsWith("#"))
                {
                    settings[line.Substring(0, p).Trim()] = line.Substring(p + 1).Trim();
                }
            }
            return settings;
        }

        /// <summary>
        /// The settings file that SIMCONNECT_SETTINGS names, or null when there is none.
        /// </summary>
        private static string SettingsFile()
        {
            string settingsFile = Environment.GetEnvironmentVariable("SIMCONNECT_SETTINGS");
            return settingsFile != null && File.Exists(settingsFile) ? settingsFile : null;
        }

        private static double ReadNumber(Dictionary<string, string> settings, string key)
        {
            string value;
            return settings.TryGetValue(key, out value) ? double.Parse(value, CultureInfo.InvariantCulture) : 0.0;
        }

        private static void ReadKeyboard()
        {
            string line;
            while ((line = Console.In.ReadLine()) != null)
            {
                TypeLine(line);
            }
        }
    }
}
