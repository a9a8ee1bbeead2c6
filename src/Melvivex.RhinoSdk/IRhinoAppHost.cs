using Melvivex.AppSdk;
using Rhino;

namespace Melvivex.RhinoSdk;

/// <summary>
/// The host an app gets inside Rhino: the app host plus the document its panel belongs to.
/// </summary>
public interface IRhinoAppHost : IAppHost
{
    /// <summary>
    /// Null once the document is closed.
    /// </summary>
    RhinoDoc? Document { get; }
    /// <summary>
    /// Runs the edit on the UI thread inside one undo record named by description.
    /// </summary>
    void EditDocument(string description, Action<RhinoDoc> edit);
}
