/*
 * Logs a Windows account on with a password and wraps the resulting token so the caller can read
 * the account name and impersonate it. Logon parses an optional domain prefix, calls LogonUser
 * with a network logon and builds a WindowsIdentity from the token. Impersonate returns a context
 * that the caller must undo. Dispose or the finalizer releases the identity and closes the token
 * handle.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace Pipes
{
  internal static class NativeMethods
  {
    public enum LogonProvider : int
    {
      Default = 0
    }

    /// <summary>
    /// Values are the numeric logon kinds that LogonUser accepts; the constructor passes Network.
    /// </summary>
    public enum LogonType : int
    {
      Interactive = 2,
      Network = 3,
      Batch = 4,
      Service = 5,
      Unlock = 7,
      NetworkCleartext = 8,
      NewCredentials = 9
    }

    [DllImport("advapi32.dll", SetLastError = true)]
    public static extern Boolean LogonUser(String username, String domain, String password,
      LogonType logonType, LogonProvider logonProvider, out IntPtr token);

    [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
    public extern static Boolean CloseHandle(IntPtr handle);

    [DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
    public static extern Boolean DuplicateToken(IntPtr ExistingTokenHandle,
      Int32 SECURITY_IMPERSONATION_LEVEL, out IntPtr DuplicateTokenHandle);
  }

  internal class ImpersonatedUser : IDisposable
  {
    private IntPtr tokenHandle;
    private readonly WindowsIdentity identity;

    private ImpersonatedUser(String user, String password)
    {
      String domain;

      String[] array = user.Split(new Char[] { '\\' });
      if (array.Length == 1)
      {
        domain = ".";
      }
      else if (array.Length == 2)
      {
        user = array[1];
        domain = array[0];
      }
      else
      {
        throw new ApplicationException("Invalid username.");
      }

      if (false == NativeMethods.LogonUser(user, domain, password,
        NativeMethods.LogonType.Network,
        NativeMethods.LogonProvider.Default,
        out tokenHandle))
      {
        // The Win32 error is printed as eight hex digits, so error 5 appears as 0x00000005.
        throw new ApplicationException(String.Format("Unable to logon (0x{0:X8}).",
          Marshal.GetLastWin32Error()));
      }

      this.identity = new WindowsIdentity(tokenHandle);
    }

    public static ImpersonatedUser Logon(String user, String password)
    {
      return new ImpersonatedUser(user, password);
    }

    public String Name
    {
      get
      {
        return this.identity.Name;
      }
    }

    public WindowsImpersonationContext Impersonate()
    {
      return this.identity.Impersonate();
    }

    public void Dispose()
    {
      Release(true);
      GC.SuppressFinalize(this);
    }

    ~ImpersonatedUser()
    {
      Release(false);
    }

    /// <summary>
    /// The managed identity is disposed only on the Dispose path. The native token is closed on
    /// both paths and then zeroed, so a repeated call does nothing.
    /// </summary>
    protected void Release(Boolean disposing)
    {
      if (disposing)
      {
        if (this.identity != null)
        {
          this.identity.Dispose();
        }
      }

      if (this.tokenHandle != IntPtr.Zero)
      {
        NativeMethods.CloseHandle(this.tokenHandle);
        this.tokenHandle = IntPtr.Zero;
      }
    }
  }
}
