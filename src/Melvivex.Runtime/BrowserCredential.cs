/*
 * Record carrying a State string plus optional Token, UserId and OrgId values.
 */
namespace Melvivex.Runtime;
public sealed record BrowserCredential(string State,string? Token=null,string? UserId=null,string? OrgId=null);
