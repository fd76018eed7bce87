/*
 * Public enums naming SSH key algorithms and authentication methods.
 */
namespace Prilario.Net {
  public enum SshKeyAlgorithm {
    None = 0,
    RSA = 1,
    DSS = 2,
  }

  public enum AuthenticationMethod {
    Windows = 0,
  }
}
