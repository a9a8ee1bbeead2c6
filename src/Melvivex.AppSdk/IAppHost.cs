/*
 * Describes what a host gives an app session: app identity, a session id, a data directory, saving
 * and loading JSON state, sending typed messages, dispatching actions, and choosing file paths,
 * which may be null.
 */
using System;
using System.Text.Json;

namespace Melvivex.AppSdk;

public interface IAppHost
{
    AppReference App { get; }
    string SessionId { get; }
    string DataDirectory { get; }

    JsonElement? LoadState();
    void SaveState(JsonElement state);
    void Send(string type, object? payload, long requestId = 0);
    void Dispatch(Action action);
    string? OpenFile(string title);
    string? SaveFile(string title, string suggestedName);
}
