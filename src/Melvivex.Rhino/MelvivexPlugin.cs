/*
 * A startup-loaded Rhino plug-in that keeps one DocumentState per open document, keyed by Rhino's
 * runtime serial number, and stores it inside the saved file. OnLoad starts the runtime services,
 * registers the per-document panel and subscribes to document events. OnShutdown undoes these
 * steps. The document events keep AppPanel in step with Rhino: a full open sends app sessions back
 * to the landing view, end-of-open and activation refresh the panel, and closing drops both the
 * panel and the state. On save the plug-in writes a version integer and the serialized state, and
 * on read it checks that version before restoring.
 */
using Melvivex.Runtime;
using System.Linq;

namespace Melvivex.Rhino;

public sealed class MelvivexPlugin : global::Rhino.PlugIns.PlugIn
{
  /// <summary>
  /// Assigned in the constructor, so it holds the instance Rhino constructed.
  /// </summary>
  public static MelvivexPlugin? Instance { get; private set; }
  public override global::Rhino.PlugIns.PlugInLoadTime LoadTime =>
    global::Rhino.PlugIns.PlugInLoadTime.AtStartup;

  /// <summary>
  /// Serial numbers only last for one session. Each entry is removed when its document closes.
  /// </summary>
  private readonly Dictionary<uint, DocumentState> _documents = [];

  public MelvivexPlugin() => Instance = this;

  /// <summary>
  /// Lookup creates on demand: any unknown serial gets a new, empty DocumentState. Calls made only
  /// for logging, such as the save check or the close log, therefore also add entries.
  /// </summary>
  public DocumentState State(uint serial) =>
    _documents.TryGetValue(serial, out var value) ? value : _documents[serial] = new();

  protected override global::Rhino.PlugIns.LoadReturnCode OnLoad(ref string errorMessage)
  {
    var loadedAt = DateTimeOffset.UtcNow;
    var pluginWrittenAt = File.GetLastWriteTimeUtc(typeof(MelvivexPlugin).Assembly.Location);
    global::Rhino.RhinoApp.WriteLine(
      $"Melvivex[diag]: plugin loading at {loadedAt:O}; Melvivex.Rhino.dll built {pluginWrittenAt:u}; load time {LoadTime}; open documents: {DescribeOpenDocuments()}."
    );
    // Fault monitoring starts first. Scheduled uninstalls then run synchronously, before anything
    // can read the package store.
    RuntimeFaultMonitor.Start();
    RuntimeServices.ApplyScheduledUninstalls();
    // Queued on the Eto UI loop, so the entitlement and auth setup runs after OnLoad has returned.
    Eto.Forms.Application.Instance.AsyncInvoke(RuntimeServices.StartEntitlements);
    global::Rhino.UI.Panels.RegisterPanel(
      this,
      typeof(AppPanel),
      "Melvivex",
      typeof(MelvivexPlugin).Assembly,
      "Melvivex.PanelIcon.svg",
      global::Rhino.UI.PanelType.PerDoc
    );
    global::Rhino.RhinoDoc.BeginOpenDocument += OnBeginOpenDocument;
    global::Rhino.RhinoDoc.EndOpenDocument += OnEndOpenDocument;
    global::Rhino.RhinoDoc.ActiveDocumentChanged += OnActiveDocumentChanged;
    global::Rhino.RhinoDoc.CloseDocument += OnCloseDocument;
    return global::Rhino.PlugIns.LoadReturnCode.Success;
  }

  private void OnBeginOpenDocument(object? sender, global::Rhino.DocumentOpenEventArgs e)
  {
    // Merge and reference opens add to the current document, so its app sessions stay as they are.
    // Only a full open returns them, and the count is logged.
    var returnedSessions = e.Merge || e.Reference
      ? 0
      : AppPanel.ReturnAllToLandingForDocumentOpen();
    global::Rhino.RhinoApp.WriteLine(
      $"Melvivex[diag]: begin open '{e.FileName}' (merge={e.Merge}, reference={e.Reference}); returned {returnedSessions} app session(s) to Apps; active doc #{(global::Rhino.RhinoDoc.ActiveDoc?.RuntimeSerialNumber)}; open documents: {DescribeOpenDocuments()}."
    );
  }

  private void OnEndOpenDocument(object? sender, global::Rhino.DocumentOpenEventArgs e)
  {
    var document = global::Rhino.RhinoDoc.ActiveDoc;
    // During an open, ActiveDoc can still be null. In that case no state is created and no panel
    // is refreshed.
    if (document is null)
    {
      global::Rhino.RhinoApp.WriteLine(
        $"Melvivex[diag]: end open '{e.FileName}'; there is no active document yet."
      );
      return;
    }
    var state = State(document.RuntimeSerialNumber);
    global::Rhino.RhinoApp.WriteLine(
      $"Melvivex[diag]: end open '{e.FileName}'; active doc #{document.RuntimeSerialNumber} '{document.Name}': {Describe(state)}."
    );
    AppPanel.RefreshDocument(document.RuntimeSerialNumber);
  }

  private void OnActiveDocumentChanged(object? sender, global::Rhino.DocumentEventArgs e)
  {
    var document = global::Rhino.RhinoDoc.ActiveDoc;
    if (document is null)
    {
      return;
    }
    global::Rhino.RhinoApp.WriteLine(
      $"Melvivex[diag]: active document is now #{document.RuntimeSerialNumber} '{document.Name}': {Describe(State(document.RuntimeSerialNumber))}."
    );
    AppPanel.RefreshDocument(document.RuntimeSerialNumber);
  }

  private void OnCloseDocument(object? sender, global::Rhino.DocumentEventArgs e)
  {
    global::Rhino.RhinoApp.WriteLine(
      $"Melvivex[diag]: closing doc #{e.Document.RuntimeSerialNumber} '{e.Document.Name}': {Describe(State(e.Document.RuntimeSerialNumber))}."
    );
    // The panel is closed first. The entry is removed last because the State call in the log line
    // above recreates it if it was missing.
    AppPanel.CloseDocument(e.Document.RuntimeSerialNumber);
    _documents.Remove(e.Document.RuntimeSerialNumber);
  }

  protected override bool ShouldCallWriteDocument(global::Rhino.FileIO.FileWriteOptions options)
  {
    // Data is written only when user data is requested, the save is not geometry-only, a document
    // is present, and it holds at least one app envelope. Otherwise nothing is written for this
    // plug-in.
    var shouldWrite =
      options.WriteUserData
      && !options.WriteGeometryOnly
      && options.RhinoDoc is { } document
      && State(document.RuntimeSerialNumber).Apps.Count > 0;
    if (options.RhinoDoc is { } activeDocument)
    {
      global::Rhino.RhinoApp.WriteLine(
        $"Melvivex[diag]: save check doc #{activeDocument.RuntimeSerialNumber} '{activeDocument.Name}', user data={options.WriteUserData}, geometry-only={options.WriteGeometryOnly}, envelopes={State(activeDocument.RuntimeSerialNumber).Apps.Count}, write={shouldWrite}."
      );
    }
    return shouldWrite;
  }

  protected override void WriteDocument(
    global::Rhino.RhinoDoc doc,
    global::Rhino.FileIO.BinaryArchiveWriter archive,
    global::Rhino.FileIO.FileWriteOptions options
  )
  {
    var state = State(doc.RuntimeSerialNumber);
    global::Rhino.RhinoApp.WriteLine(
      $"Melvivex[diag]: writing doc #{doc.RuntimeSerialNumber} '{doc.Name}': {Describe(state)}."
    );
    // The format marker must match the check in ReadDocument. Changing the payload layout means
    // changing both places.
    archive.WriteInt(1);
    archive.WriteString(state.Serialize());
  }

  protected override void ReadDocument(
    global::Rhino.RhinoDoc doc,
    global::Rhino.FileIO.BinaryArchiveReader archive,
    global::Rhino.FileIO.FileReadOptions options
  )
  {
    global::Rhino.RhinoApp.WriteLine(
      $"Melvivex[diag]: reading document data for doc #{doc.RuntimeSerialNumber}; file name may be unavailable until open completes."
    );
    try
    {
      var version = archive.ReadInt();
      // Any version other than 1 throws. The handler below logs it and rethrows, leaving the
      // existing state for this serial unchanged.
      if (version != 1)
      {
        throw new InvalidDataException($"Unsupported Melvivex document format {version}.");
      }
      var data = archive.ReadString();
      global::Rhino.RhinoApp.WriteLine(
        $"Melvivex[diag]: read {data.Length} envelope bytes for doc #{doc.RuntimeSerialNumber}."
      );
      // Replaces whatever is stored for this serial, including an empty state created earlier by
      // State.
      _documents[doc.RuntimeSerialNumber] = DocumentState.Read(data);
      global::Rhino.RhinoApp.WriteLine(
        $"Melvivex[diag]: restored doc #{doc.RuntimeSerialNumber}: {Describe(_documents[doc.RuntimeSerialNumber])}."
      );
    }
    catch (Exception exception)
    {
      global::Rhino.RhinoApp.WriteLine(
        $"Melvivex[diag]: failed reading document data for doc #{doc.RuntimeSerialNumber}: {exception.GetBaseException().Message}"
      );
      throw;
    }
  }

  protected override void OnShutdown()
  {
    // Handlers are removed first so that no document event reaches AppPanel while it is being
    // closed.
    global::Rhino.RhinoDoc.BeginOpenDocument -= OnBeginOpenDocument;
    global::Rhino.RhinoDoc.EndOpenDocument -= OnEndOpenDocument;
    global::Rhino.RhinoDoc.ActiveDocumentChanged -= OnActiveDocumentChanged;
    global::Rhino.RhinoDoc.CloseDocument -= OnCloseDocument;
    AppPanel.CloseAll();
    RuntimeServices.Entitlements.Dispose();
    // Account is only set by StartEntitlements, so it can still be null if that never ran.
    RuntimeServices.Account?.Dispose();
    RuntimeFaultMonitor.Stop();
    base.OnShutdown();
  }

  /// <summary>
  /// Gives one entry per app envelope: id, version, schema version and the length of the raw JSON
  /// state text. The result is an empty string when there are no apps.
  /// </summary>
  private static string Describe(DocumentState state) => string.Join(
    ", ",
    state.Apps.Select(app =>
      $"{app.App.Id} {app.App.Version}, schema {app.SchemaVersion}, {app.State.GetRawText().Length} bytes"
    )
  );

  private static string DescribeOpenDocuments() => string.Join(
    ", ",
    global::Rhino.RhinoDoc.OpenDocuments(true).Select(document =>
      $"#{document.RuntimeSerialNumber} '{document.Name}'"
    )
  );
}
