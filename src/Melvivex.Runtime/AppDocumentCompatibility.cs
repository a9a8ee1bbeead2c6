/*
 * Three outcomes, declared in order: Exact, Compatible, MigrationRequired.
 */
namespace Melvivex.Runtime;

public enum AppDocumentCompatibility
{
  Exact,
  Compatible,
  MigrationRequired,
}
