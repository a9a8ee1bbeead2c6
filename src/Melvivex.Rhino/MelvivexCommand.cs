/*
 * Two Rhino commands. "Melvivex" opens the per-document panel, finding it by AppPanel's type GUID.
 * "MelvivexBootstrap" only logs a diagnostic line with the document's runtime serial number. Both
 * return Success.
 */
using Melvivex.Runtime;

namespace Melvivex.Rhino;

public sealed class MelvivexCommand : global::Rhino.Commands.Command
{
  public override string EnglishName => "Melvivex";

  protected override global::Rhino.Commands.Result RunCommand(
    global::Rhino.RhinoDoc doc,
    global::Rhino.Commands.RunMode mode
  )
  {
    // The panel is registered as PerDoc in MelvivexPlugin.OnLoad, so this shows the panel that
    // belongs to the current document.
    global::Rhino.UI.Panels.OpenPanel(typeof(AppPanel).GUID);
    return global::Rhino.Commands.Result.Success;
  }
}

public sealed class MelvivexBootstrapCommand : global::Rhino.Commands.Command
{
  public override string EnglishName => "MelvivexBootstrap";

  protected override global::Rhino.Commands.Result RunCommand(
    global::Rhino.RhinoDoc doc,
    global::Rhino.Commands.RunMode mode
  )
  {
    global::Rhino.RhinoApp.WriteLine(
      $"Melvivex[diag]: bootstrap command ran for doc #{doc.RuntimeSerialNumber}; Melvivex is ready before files are opened."
    );
    return global::Rhino.Commands.Result.Success;
  }
}
