// Stand-in for RhinoCommon's plug-in, command, file I/O and panel members that the Melvivex plug-in
// calls. The internal members are Rhino's own side of them, used by the example host.
using System.Reflection;
using System.Text;

namespace Rhino.PlugIns
{
    public enum PlugInLoadTime { Disabled, AtStartup, WhenNeeded }

    public enum LoadReturnCode { Success, ErrorShowDialog, ErrorNoDialog }

    public abstract class PlugIn
    {
        public virtual PlugInLoadTime LoadTime => PlugInLoadTime.WhenNeeded;
        protected virtual LoadReturnCode OnLoad(ref string errorMessage) => LoadReturnCode.Success;
        protected virtual void OnShutdown() { }
        protected virtual bool ShouldCallWriteDocument(FileIO.FileWriteOptions options) => false;
        protected virtual void WriteDocument(RhinoDoc doc, FileIO.BinaryArchiveWriter archive, FileIO.FileWriteOptions options) { }
        protected virtual void ReadDocument(RhinoDoc doc, FileIO.BinaryArchiveReader archive, FileIO.FileReadOptions options) { }

        internal LoadReturnCode Load(ref string errorMessage) => OnLoad(ref errorMessage);
        internal void Shutdown() => OnShutdown();

        /// <summary>Writes the plug-in's chunk of doc when the plug-in asks for it.</summary>
        internal void Write(RhinoDoc doc, Stream stream)
        {
            FileIO.FileWriteOptions options = new() { RhinoDoc = doc };
            if (ShouldCallWriteDocument(options)) WriteDocument(doc, new(stream), options);
        }

        /// <summary>Reads the plug-in's chunk, when the file has one.</summary>
        internal void Read(RhinoDoc doc, Stream stream)
        {
            if (stream.Position < stream.Length) ReadDocument(doc, new(stream), new());
        }
    }
}

namespace Rhino.Commands
{
    public enum Result { Success, Cancel, Nothing, Failure }

    public enum RunMode { Interactive, Scripted }

    public abstract class Command
    {
        public abstract string EnglishName { get; }
        protected abstract Result RunCommand(RhinoDoc doc, RunMode mode);
        /// <summary>
        /// This always passes RunMode.Interactive; Rhino runs a command as Scripted when it comes
        /// from a script or macro.
        /// </summary>
        internal Result Run(RhinoDoc doc) => RunCommand(doc, RunMode.Interactive);
    }
}

namespace Rhino.FileIO
{
    public sealed class FileWriteOptions
    {
        public bool WriteUserData { get; set; } = true;
        public bool WriteGeometryOnly { get; set; }
        public RhinoDoc? RhinoDoc { get; set; }
    }

    public sealed class FileReadOptions { }

    /// <summary>
    /// Values go straight to the stream as BinaryWriter's length-prefixed UTF-8, not in Rhino's
    /// chunked 3dm archive format.
    /// </summary>
    public sealed class BinaryArchiveWriter(Stream stream)
    {
        private readonly BinaryWriter _writer = new(stream, Encoding.UTF8, leaveOpen: true);
        public void WriteInt(int value) => _writer.Write(value);
        public void WriteString(string value) => _writer.Write(value);
    }

    public sealed class BinaryArchiveReader(Stream stream)
    {
        private readonly BinaryReader _reader = new(stream, Encoding.UTF8, leaveOpen: true);
        public int ReadInt() => _reader.ReadInt32();
        public string ReadString() => _reader.ReadString();
    }
}

namespace Rhino.UI
{
    public enum PanelType { PerDoc, System }

    public static class Panels
    {
        private static readonly Dictionary<Guid, Type> Registered = [];
        private static readonly Dictionary<(uint, Guid), Eto.Forms.Control> Open = [];

        /// <summary>
        /// This stub keeps only the type and checks only the icon. The caption, plug-in and panel
        /// type are ignored, whereas Rhino shows the caption on the panel's tab.
        /// </summary>
        public static void RegisterPanel(PlugIns.PlugIn plugin, Type panelType, string caption, Assembly iconAssembly, string iconResourceName, PanelType type)
        {
            if (iconAssembly.GetManifestResourceInfo(iconResourceName) is null)
                throw new ArgumentException($"Panel icon '{iconResourceName}' is not a resource of {iconAssembly.GetName().Name}.");
            Registered[panelType.GUID] = panelType;
        }

        /// <summary>Creates the panel for the active document once, and attaches it.</summary>
        public static void OpenPanel(Guid panelId)
        {
            (uint, Guid) key = (RhinoDoc.ActiveDoc?.RuntimeSerialNumber ?? 0, panelId);
            if (Open.ContainsKey(key)) return;
            Eto.Forms.Control panel = (Eto.Forms.Control)Activator.CreateInstance(Registered[panelId])!;
            Open[key] = panel;
            panel.AttachNative();
        }
    }
}
