/*
 * Defines a disposable session that receives each AppMessage through HandleMessage.
 */
using System;

namespace Melvivex.AppSdk;

public interface IAppSession : IDisposable
{
    void HandleMessage(AppMessage message);
}
