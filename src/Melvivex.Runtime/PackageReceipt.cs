/*
 * Holds an archive SHA-256 string and a string-to-string file map; record equality compares the
 * map by reference, not contents.
 */
using System.Collections.Generic;

namespace Melvivex.Runtime;

public sealed record PackageReceipt(string ArchiveSha256, Dictionary<string, string> Files);
