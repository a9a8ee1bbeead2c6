/*
 * The app that tests load from packages: each page opens a session, which answers that page's
 * messages through its IAppHost and writes a line to the console when disposed.
 * MigrateDocumentState returns a JSON object holding the old schema version and the old state.
 */
using System.Text.Json;
using Melvivex.AppSdk;
using Melvivex.RhinoSdk;

namespace Melvivex.SampleApp;

/// <summary>
/// Answers page messages: uiReady (ready), save (SaveState of the payload), load, edit
/// (EditDocument), open (a file dialog), and echoes any other; migrates older state by wrapping it.
/// </summary>
public sealed class SampleApp : IMelvivexApp, IAppStateMigrator
{
    public IAppSession CreateSession(IAppHost host) => new Session(host);

    public JsonElement MigrateDocumentState(AppDocument source, AppReference targetApp, int targetSchemaVersion) =>
        JsonSerializer.SerializeToElement(new { migratedFrom = source.SchemaVersion, state = source.State }, AppJson.Options);

    private sealed class Session(IAppHost host) : IAppSession
    {
        public void HandleMessage(AppMessage message)
        {
            switch (message.Type)
            {
                case "uiReady": host.Send("ready", host.App); break;
                case "save": host.SaveState(message.Payload); break;
                case "load": host.Send("state", host.LoadState(), message.RequestId); break;
                case "open": host.Send("opened", host.OpenFile("Open"), message.RequestId); break;
                case "edit":
                    ((IRhinoAppHost)host).EditDocument("Sample edit", document =>
                        host.Send("edited", document.RuntimeSerialNumber, message.RequestId));
                    break;
                default: host.Send(message.Type, message.Payload, message.RequestId); break;
            }
        }

        /// <summary>
        /// Tests wait for this console line to confirm that a session was closed.
        /// </summary>
        public void Dispose() => Console.WriteLine($"[sample] session {host.SessionId} closed");
    }
}
