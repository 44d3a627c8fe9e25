// Stand-in for the camera maker's .NET SDK (BGAPI2). It is no driver: each 8-bit binary PGM file
// (P5) <name>.pgm in the folder that the environment variable BGAPI2_IMAGES names is one camera
// whose DisplayName is <name>, and every frame it takes is that file's pixels as they are then.
// It has only the types and members VisionLib calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using BGAPI2.Def;
using BGAPI2.Events;
using BGAPI2.Exceptions;

namespace BGAPI2.Def
{
    public static class Defaults
    {
        public const string ImagesVariable = "BGAPI2_IMAGES";
        public const int FreeRunMilliseconds = 100;
        public const double ExposureTime = 5000;
        public const long LoopbackSubnet = 0x7F000000;
        public const long LoopbackMask = 0xFF000000;
    }
}

namespace BGAPI2.Exceptions
{
    public class IException : Exception
    {
        public IException(string message) : base(message) { }
    }

    public class ResourceInUseException : IException
    {
        public ResourceInUseException(string message) : base(message) { }
    }
}

namespace BGAPI2.Events
{
    public enum EventMode
    {
        EventQueue,
        EventHandlerThread
    }

    public class NewBufferEventArgs : EventArgs
    {
        public NewBufferEventArgs(Buffer buffer) { BufferObj = buffer; }

        public Buffer BufferObj { get; }
    }

    public class DataStreamEventControl
    {
        public delegate void NewBufferEventHandler(object sender, NewBufferEventArgs mDSEvent);

        public event NewBufferEventHandler NewBufferEvent;

        private EventMode? mode;

        public void RegisterNewBufferEvent(EventMode eventMode) { mode = eventMode; }

        public void UnregisterNewBufferEvent() { mode = null; }

        /// <summary>Calls the handlers only while registered with EventHandlerThread.</summary>
        protected void RaiseNewBuffer(Buffer buffer)
        {
            if (mode == EventMode.EventHandlerThread)
                NewBufferEvent?.Invoke(this, new NewBufferEventArgs(buffer));
        }
    }
}

namespace BGAPI2
{
    /// <summary>Objects by key, enumerated as KeyValuePair in the order they were added.</summary>
    public class KeyedList<T> : IEnumerable<KeyValuePair<string, T>>
    {
        protected readonly Dictionary<string, T> Items = new Dictionary<string, T>();

        public int Count => Items.Count;

        public T this[string key] => Items[key];

        public Dictionary<string, T>.ValueCollection Values => Items.Values;

        public IEnumerator<KeyValuePair<string, T>> GetEnumerator() => Items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class SystemList : KeyedList<System>
    {
        public static SystemList Instance { get; } = new SystemList();

        private SystemList() { Items.Add("StandInSystem", new System()); }

        /// <summary>The stand-in has one fixed system.</summary>
        public void Refresh() { }
    }

    public class System
    {
        public InterfaceList Interfaces { get; } = new InterfaceList();

        public void Open() { }

        public void Close() { }
    }

    public class InterfaceList : KeyedList<Interface>
    {
        internal InterfaceList() { Items.Add("StandInInterface", new Interface()); }

        /// <summary>The stand-in has one fixed interface.</summary>
        public void Refresh(ulong timeout) { }
    }

    public class Interface
    {
        /// <summary>
        /// Always "GEV" in this stub, while BGAPI2 reports the transport layer type of each
        /// interface.
        /// </summary>
        public string TLType => "GEV";

        public NodeMap NodeList { get; } = new NodeMap()
            .Add(new Node("GevInterfaceSubnetIPAddress", Defaults.LoopbackSubnet))
            .Add(new Node("GevInterfaceSubnetMask", Defaults.LoopbackMask));

        public DeviceList Devices { get; } = new DeviceList();

        public void Open() { }

        public void Close() { }
    }

    public class DeviceList : KeyedList<Device>
    {
        /// <summary>Adds a camera for each .pgm file in the folder that BGAPI2_IMAGES names.</summary>
        public void Refresh(ulong timeout)
        {
            string folder = Environment.GetEnvironmentVariable(Defaults.ImagesVariable);
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
                return;
            foreach (string file in Directory.GetFiles(folder, "*.pgm"))
            {
                if (!Items.ContainsKey(file))
                    Items.Add(file, new Device(file));
            }
        }
    }

    /// <summary>
    /// A camera. While open, a thread of its own takes a frame on each software trigger (trigger
    /// mode On, source Software or All), or every FreeRunMilliseconds while trigger mode is Off.
    /// </summary>
    public class Device
    {
        private readonly string file;
        private readonly SemaphoreSlim triggers = new SemaphoreSlim(0);
        private Thread worker;
        private bool acquiring;

        internal Device(string file)
        {
            this.file = file;
            DisplayName = Path.GetFileNameWithoutExtension(file);
            DataStreams = new DataStreamList(this);
            RemoteNodeList = new NodeMap()
                .Add(new Node("ExposureTime", Defaults.ExposureTime))
                .Add(new Node("Gain", 0.0))
                .Add(new Node("TriggerMode", "Off"))
                .Add(new Node("TriggerSource", "All", new NodeMap()
                    .Add(new Node("All", "All")).Add(new Node("Software", "Software")).Add(new Node("Line0", "Line0"))))
                .Add(new Node("UserOutputValue", false))
                .Add(new Node("AcquisitionStart", () => acquiring = true))
                .Add(new Node("AcquisitionStop", () => acquiring = false))
                .Add(new Node("TriggerSoftware", Trigger));
        }

        public string DisplayName { get; }

        public NodeMap RemoteNodeList { get; }

        public DataStreamList DataStreams { get; }

        public NodeMap GetRemoteNodeList() => RemoteNodeList;

        public void Open()
        {
            if (worker != null)
                throw new ResourceInUseException("Device " + DisplayName + " is already open.");
            worker = new Thread(Run) { IsBackground = true };
            worker.Start();
        }

        public void Close()
        {
            worker = null;
        }

        private void Trigger()
        {
            string source = (string)RemoteNodeList["TriggerSource"].Value;
            if ((string)RemoteNodeList["TriggerMode"].Value == "On" && (source == "Software" || source == "All"))
                triggers.Release();
        }

        private void Run()
        {
            while (worker == Thread.CurrentThread)
            {
                bool triggered = triggers.Wait(Defaults.FreeRunMilliseconds);
                if (acquiring && (triggered || (string)RemoteNodeList["TriggerMode"].Value == "Off"))
                    TakeFrame();
            }
        }

        private void TakeFrame()
        {
            byte[] data;
            try
            {
                data = File.ReadAllBytes(file);
            }
            catch (IOException)
            {
                return;
            }
            // P5 header: magic, width, height and maximum value, separated by whitespace, with
            // # comments; a single whitespace byte then precedes the pixels.
            int position = 0;
            string[] header = new string[4];
            for (int i = 0; i < header.Length; i++)
            {
                while (char.IsWhiteSpace((char)data[position]) || data[position] == '#')
                {
                    if (data[position] == '#')
                        while (data[position] != '\n') position++;
                    position++;
                }
                int start = position;
                while (!char.IsWhiteSpace((char)data[position])) position++;
                header[i] = Encoding.ASCII.GetString(data, start, position - start);
            }
            int width = int.Parse(header[1]);
            int height = int.Parse(header[2]);
            byte[] pixels = new byte[width * height];
            Array.Copy(data, position + 1, pixels, 0, pixels.Length);
            foreach (KeyValuePair<string, DataStream> pair in DataStreams)
                pair.Value.Deliver(pixels, width, height);
        }
    }

    public class DataStreamList : KeyedList<DataStream>
    {
        internal DataStreamList(Device parent) { Items.Add("Stream0", new DataStream(parent)); }

        /// <summary>A stand-in camera has one fixed stream.</summary>
        public void Refresh() { }
    }

    public class DataStream : DataStreamEventControl
    {
        private bool acquiring;

        internal DataStream(Device parent) { Parent = parent; }

        public Device Parent { get; }

        public BufferList BufferList { get; } = new BufferList();

        public void Open() { }

        public void Close() { }

        public void StartAcquisition() { acquiring = true; }

        public void StopAcquisition() { acquiring = false; }

        /// <summary>Fills the first queued buffer with the frame; with none queued, drops it.</summary>
        internal void Deliver(byte[] pixels, int width, int height)
        {
            Buffer buffer = acquiring ? BufferList.TakeQueued() : null;
            if (buffer == null)
                return;
            buffer.Fill(pixels, width, height);
            RaiseNewBuffer(buffer);
        }
    }

    public class BufferList : KeyedList<Buffer>
    {
        private readonly List<Buffer> queued = new List<Buffer>();
        private int added;

        public void Add(Buffer buffer)
        {
            buffer.Owner = this;
            Items.Add("Buffer" + added++, buffer);
        }

        public void DiscardAllBuffers()
        {
            lock (queued) queued.Clear();
        }

        public void RevokeBuffer(Buffer buffer)
        {
            lock (queued) queued.Remove(buffer);
            Items.Remove(Items.First(pair => pair.Value == buffer).Key);
            buffer.Fill(null, 0, 0);
        }

        internal void Queue(Buffer buffer)
        {
            lock (queued)
            {
                if (!queued.Contains(buffer))
                    queued.Add(buffer);
            }
        }

        internal Buffer TakeQueued()
        {
            lock (queued)
            {
                Buffer buffer = queued.FirstOrDefault();
                queued.Remove(buffer);
                return buffer;
            }
        }
    }

    public class Buffer
    {
        private GCHandle pin;

        internal BufferList Owner;

        public IntPtr MemPtr => pin.IsAllocated ? pin.AddrOfPinnedObject() : IntPtr.Zero;

        public ulong Width { get; private set; }

        public ulong Height { get; private set; }

        /// <summary>
        /// Always false in this stub, while BGAPI2 reports true for a buffer whose frame was not
        /// fully received.
        /// </summary>
        public bool IsIncomplete => false;

        public void QueueBuffer() { Owner.Queue(this); }

        internal void Fill(byte[] pixels, int width, int height)
        {
            if (pin.IsAllocated)
                pin.Free();
            if (pixels != null)
                pin = GCHandle.Alloc(pixels, GCHandleType.Pinned);
            Width = (ulong)width;
            Height = (ulong)height;
        }
    }

    public class NodeMap
    {
        private readonly Dictionary<string, Node> nodes = new Dictionary<string, Node>();

        internal NodeMap Add(Node node)
        {
            nodes.Add(node.Name, node);
            return this;
        }

        public Node this[string name] => nodes[name];

        public Node GetNode(string name) => nodes[name];

        public bool GetNodePresent(string name) => nodes.ContainsKey(name);
    }

    /// <summary>A camera feature: a value, or a command that Execute runs.</summary>
    public class Node
    {
        private readonly Action command;

        internal Node(string name, object value, NodeMap enumNodeList = null)
        {
            Name = name;
            Value = value;
            EnumNodeList = enumNodeList;
        }

        internal Node(string name, Action command)
        {
            Name = name;
            this.command = command;
        }

        internal string Name { get; }

        /// <summary>
        /// Accepts any object with no type or range check, while BGAPI2 checks a written value
        /// against the feature's type and limits.
        /// </summary>
        public object Value { get; set; }

        public NodeMap EnumNodeList { get; }

        public void Execute() { command(); }
    }
}
