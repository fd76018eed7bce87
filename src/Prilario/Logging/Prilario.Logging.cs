/*
 * Severity levels for logging, spaced 10000 apart from Detailed up to Off.
 */
namespace Prilario.Logging {
  public enum LogLevel {
    Detailed = 10000,
    Verbose  = 20000,
    Debug    = 30000,
    Info     = 40000,
    Warning  = 50000,
    Error    = 60000,
    Fatal    = 70000,
    Off      = 80000,
  }
}
