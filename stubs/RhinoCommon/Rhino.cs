// Stand-in for RhinoCommon's application, document and UI-thread members that the Melvivex plug-in
// calls. Rhino itself is not rebuilt: these do the plain thing so the plug-in can run headless.
using System.Collections.Concurrent;
using Rhino.DocObjects.Tables;

namespace Rhino
{
    public static class RhinoApp
    {
        /// <summary>
        /// This is fixed at 8 here; Rhino reports the major version that is running.
        /// </summary>
        public static int ExeVersion => 8;
        public static bool InvokeRequired => UiLoop.InvokeRequired;
        public static void InvokeOnUiThread(Action action) => UiLoop.Post(action);
        /// <summary>
        /// Messages go to standard output rather than to Rhino's command-line history.
        /// </summary>
        public static void WriteLine(string message) => Console.WriteLine(message);
    }

    public class DocumentEventArgs(RhinoDoc document) : EventArgs
    {
        public RhinoDoc Document { get; } = document;
    }

    public sealed class DocumentOpenEventArgs(RhinoDoc document, string fileName) : DocumentEventArgs(document)
    {
        public string FileName { get; } = fileName;
        /// <summary>
        /// Merge and Reference are always false here, while Rhino reports how the file is really
        /// being opened.
        /// </summary>
        public bool Merge => false;
        public bool Reference => false;
    }

    public sealed class RhinoDoc
    {
        private static readonly List<RhinoDoc> Documents = [];
        private static uint _lastSerial;
        private uint _lastUndoRecord;

        private RhinoDoc(string name) => Name = name;

        public uint RuntimeSerialNumber { get; } = ++_lastSerial;
        public string Name { get; internal set; }
        public bool Modified { get; set; }
        public ViewTable Views { get; } = new();
        public static RhinoDoc? ActiveDoc { get; private set; }

        public static event EventHandler<DocumentOpenEventArgs>? BeginOpenDocument;
        public static event EventHandler<DocumentOpenEventArgs>? EndOpenDocument;
        public static event EventHandler<DocumentEventArgs>? ActiveDocumentChanged;
        public static event EventHandler<DocumentEventArgs>? CloseDocument;

        /// <summary>
        /// includeHeadless is ignored, and every listed document is returned.
        /// </summary>
        public static RhinoDoc[] OpenDocuments(bool includeHeadless) => [.. Documents];
        public static RhinoDoc? FromRuntimeSerialNumber(uint serial) => Documents.Find(document => document.RuntimeSerialNumber == serial);
        /// <summary>
        /// Undo records are only numbered here: nothing is recorded, so no edit can be undone as it
        /// can in Rhino.
        /// </summary>
        public uint BeginUndoRecord(string description) => ++_lastUndoRecord;
        public bool EndUndoRecord(uint record) => record != 0 && record <= _lastUndoRecord;

        /// <summary>A new document that becomes the active one.</summary>
        internal static RhinoDoc Create(string name)
        {
            RhinoDoc document = new(name);
            Documents.Add(document);
            document.Activate();
            return document;
        }

        internal void Activate()
        {
            ActiveDoc = this;
            ActiveDocumentChanged?.Invoke(null, new(this));
        }

        /// <summary>Opens a file into a new active document; read fills it from the file.</summary>
        internal static RhinoDoc Open(string path, Action<RhinoDoc> read)
        {
            RhinoDoc document = new(Path.GetFileName(path));
            BeginOpenDocument?.Invoke(null, new(document, path));
            Documents.Add(document);
            read(document);
            document.Activate();
            EndOpenDocument?.Invoke(null, new(document, path));
            return document;
        }

        internal void Close()
        {
            CloseDocument?.Invoke(null, new(this));
            Documents.Remove(this);
            if (ActiveDoc != this) return;
            ActiveDoc = null;
            Documents.LastOrDefault()?.Activate();
        }
    }

    /// <summary>
    /// The host's UI thread: work posted here runs one item at a time, in order, under a
    /// synchronization context that brings awaits back to it.
    /// </summary>
    internal static class UiLoop
    {
        private static readonly BlockingCollection<Action> Queue = [];
        private static Thread? _thread;

        public static bool InvokeRequired => Thread.CurrentThread != _thread;

        public static void Post(Action action)
        {
            try { Queue.Add(action); }
            catch (InvalidOperationException) { }
        }

        public static void Invoke(Action action)
        {
            if (!InvokeRequired) { action(); return; }
            TaskCompletionSource done = new();
            Post(() =>
            {
                try { action(); done.SetResult(); }
                catch (Exception exception) { done.SetException(exception); }
            });
            done.Task.GetAwaiter().GetResult();
        }

        public static void Run()
        {
            _thread = Thread.CurrentThread;
            SynchronizationContext.SetSynchronizationContext(new UiContext());
            foreach (Action action in Queue.GetConsumingEnumerable())
            {
                try { action(); }
                catch (Exception exception) { RhinoApp.WriteLine("Unhandled exception on the UI thread: " + exception); }
            }
        }

        public static void Stop() => Queue.CompleteAdding();

        private sealed class UiContext : SynchronizationContext
        {
            public override void Post(SendOrPostCallback callback, object? state) => UiLoop.Post(() => callback(state));
            public override void Send(SendOrPostCallback callback, object? state) => Invoke(() => callback(state));
        }
    }
}

namespace Rhino.DocObjects.Tables
{
    public sealed class ViewTable
    {
        /// <summary>
        /// This does nothing; Rhino redraws the document's views.
        /// </summary>
        public void Redraw() { }
    }
}
