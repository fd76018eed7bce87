/*
 * Runs a small set of file commands (ls/dir, rm, mv, cp, mkdir, rmdir, passwd) against the
 * session's file system. Every path argument is combined with the working path copied when the
 * command was built. Handlers record a failure by setting error and status. ExecuteCommand turns
 * any thrown exception into the same pair, writes one error line and then closes with the status.
 * rm and mv share CMRM, which expands a wildcard in the last path segment and removes entries,
 * recursing into directories; cp and passwd only report that they are unsupported.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Pipes
{
  internal class ShellCommand : Command
  {
    private readonly ISessionContext session;
    private readonly string command;
    private readonly ProcessStartInfo psi;
    private readonly IPathContext paths;
    private readonly string currentPath;
    private readonly IFileSystem fileSystem;
    /// <summary>
    /// Message for the single error line; a handler leaves it null on success.
    /// </summary>
    private string error;
    /// <summary>
    /// Exit status passed to Close; it stays 0 unless a handler or ExecuteCommand sets it.
    /// </summary>
    private int status;

    public ShellCommand(ISessionContext session, string command, ProcessStartInfo psi)
      : base(session)
    {
      this.session = session;
      this.command = command;
      this.psi = psi;
      this.paths = session.Paths;
      this.currentPath = session.CurrentPath;
      this.fileSystem = session.FileSystem;
    }

    private static readonly char[] pathSeparators = new char[] { '/', '\\' };
    private static readonly char[] wildcards = new char[] { '*', '?' };

    private static string SplitPath(string path, out string wildcard)
    {
      Int32 pathSeparatorPos = path.LastIndexOfAny(pathSeparators);
      Int32 wildcardPos = path.IndexOfAny(wildcards, pathSeparatorPos + 1);

      if (wildcardPos <= pathSeparatorPos)
      {
        wildcard = null;
        return path;
      }

      wildcard = path.Substring(pathSeparatorPos + 1);
      return path.Substring(0, pathSeparatorPos);
    }

    protected override void ExecuteCommand()
    {
      try
      {
        // An unrecognized command matches no case, leaves error null and closes with status 0.
        switch (this.command)
        {
          case "ls":
          case "dir":
            LS();
            break;

          case "rm":
            RM();
            break;

          case "mv":
            MV();
            break;

          case "cp":
            CP();
            break;

          case "mkdir":
            MKDIR();
            break;

          case "rmdir":
            RMDIR();
            break;

          case "passwd":
            PASSWD();
            break;
        }
      }
      catch (Exception exception)
      {
        // Trailing spaces, newlines and periods are trimmed from the message. Because WriteError
        // adds the command again, a failing rm prints "rm: error in `rm': ...".
        this.error = "error in `" + this.command + "': " + exception.Message.TrimEnd(' ', '\n', '.');
        this.status = 127;
      }

      if (this.error != null)
      {
        WriteError("{0}: {1}", this.command, this.error);
        // Handlers that set only error, such as PASSWD or a refused MVPrepare, still end with
        // status 127.
        if (this.status == 0)
          this.status = 127;
      }

      Close(this.status);
    }

    private void PASSWD()
    {
      this.error = "Password changing not supported yet.";
    }

    private void RMDIR()
    {
      foreach (string argument in this.psi.Arguments)
      {
        string path = this.fileSystem.CombinePath(this.currentPath, argument);
        this.fileSystem.DeleteDirectory(path);
      }
    }

    private void MKDIR()
    {
      foreach (string argument in this.psi.Arguments)
      {
        string path = this.fileSystem.CombinePath(this.currentPath, argument);
        this.fileSystem.CreateDirectory(path);
      }
    }

    private void MV()
    {
      // Without --target-directory, at least a source and a target are needed; with it, one source
      // is enough. The count is taken before -t removes its argument, so -t with a single argument
      // is reported as a missing operand.
      if (this.psi.Arguments.Count < (this.psi.GetOption("target-directory") == null ? 2 : 1))
      {
        this.error = "missing operand";
        this.status = 1;
        return;
      }

      string target = this.psi.GetOption("target-directory");
      // -t takes the first argument as the target and cannot be combined with --target-directory.
      if (this.psi.GetOption("t") != null)
      {
        if (target != null)
        {
          this.error = "duplicate target";
          this.status = 1;
          return;
        }
        target = this.psi.Arguments[0];
        this.psi.Arguments.RemoveAt(0);
      }

      // Otherwise the last argument is the target, as in "mv a b dir".
      if (target == null)
      {
        Int32 i = this.psi.Arguments.Count - 1;
        target = this.psi.Arguments[i];
        this.psi.Arguments.RemoveAt(i);
      }

      bool verbose = ((this.psi.GetOption("v") != null) || (this.psi.GetOption("verbose") != null));
      bool force = ((this.psi.GetOption("f") != null) || (this.psi.GetOption("force") != null));
      bool interactive = ((this.psi.GetOption("i") != null) || (this.psi.GetOption("interactive") != null));

      target = this.fileSystem.CombinePath(this.currentPath, target);
      FileInformation targetInformation = this.fileSystem.GetEntry(target);
      // A missing target or a file target can take only one source; with two or more sources,
      // nothing is moved.
      if ((targetInformation == null) || (targetInformation.Type == EntryType.File))
      {
        if (this.psi.Arguments.Count > 1)
        {
          this.error = "cannot move multiple items to a single file";
          this.status = 1;
          return;
        }
      }

      foreach (string argument in this.psi.Arguments)
      {
        string sourcePath = this.fileSystem.CombinePath(this.currentPath, argument);
        FileInformation sourceInformation = this.fileSystem.GetEntry(sourcePath);
        if (sourceInformation == null)
        {
          this.error = "cannot move `" + sourcePath + "': No such file or directory";
          this.status = 1;
          return;
        }

        if (targetInformation != null)
        {
          if ((targetInformation.Type != EntryType.Directory) && (targetInformation.Type != EntryType.File))
          {
            this.error = "cannot move `" + sourcePath + "': Target is " + targetInformation.Type.ToString().ToLowerInvariant();
            this.status = 1;
            return;
          }
        }

        // destinationPath stays the target itself when the target does not exist, which renames
        // the source to that name.
        string destinationPath = target;
        switch (sourceInformation.Type)
        {
          case EntryType.File:
            if (targetInformation != null)
            {
              if (targetInformation.Type == EntryType.Directory)
              {
                // Moving "a.txt" onto an existing directory "d" gives d joined with a.txt.
                destinationPath = this.fileSystem.CombinePath(target, sourceInformation.Filename);
              }
            }
            if (!MVPrepare(destinationPath, verbose, force, interactive)) return;
            this.fileSystem.Rename(sourcePath, destinationPath);
            break;

          case EntryType.Directory:
            if (targetInformation != null)
            {
              // A directory cannot replace an existing file; moved onto an existing directory, it
              // goes inside it.
              if (targetInformation.Type != EntryType.Directory)
              {
                this.error = "cannot move `" + sourcePath + "': Target is a file";
                this.status = 1;
                return;
              }

              destinationPath = this.fileSystem.CombinePath(target, sourceInformation.Filename);
            }
            if (!MVPrepare(destinationPath, verbose, force, interactive)) return;
            this.fileSystem.Rename(sourcePath, destinationPath);
            break;

          default:
            this.error = "cannot move `" + sourcePath + "': Is " + sourceInformation.Type.ToString().ToLowerInvariant();
            this.status = 1;
            return;
        }

        if (verbose)
        {
          WriteError("moved `" + sourcePath + "'");
        }
      }
    }

    /// <summary>
    /// An existing destination is refused unless force is set and interactive is not. With -f
    /// alone, the destination is first deleted through CMRM with recursion on, so a whole directory
    /// can be replaced. A refusal sets no status, so ExecuteCommand turns it into 127.
    /// </summary>
    private bool MVPrepare(string destination, bool verbose, bool force, bool interactive)
    {
      FileInformation destinationInformation = this.fileSystem.GetEntry(destination);
      if (destinationInformation == null)
        return true;

      if (interactive || !force)
      {
        this.error = "cannot move `" + destination + "': Target already exists";
        return false;
      }

      return CMRM(destination, destinationInformation, verbose, true, true);
    }

    private void CP()
    {
      this.error = "copy not supported yet";
      this.status = 127;
    }

    private void RM()
    {
      bool verbose = ((this.psi.GetOption("v") != null) || (this.psi.GetOption("verbose") != null));
      bool force = ((this.psi.GetOption("f") != null) || (this.psi.GetOption("force") != null));
      bool recursive = ((this.psi.GetOption("r") != null) || (this.psi.GetOption("R") != null) || (this.psi.GetOption("recursive") != null));

      if (this.psi.Arguments.Count == 0)
      {
        this.error = "missing operand";
        this.status = 1;
        return;
      }

      foreach (string argument in this.psi.Arguments)
      {
        string path = this.fileSystem.CombinePath(this.currentPath, argument);
        // The first argument that fails stops the rest and sets status 1; the error text comes
        // from CMRM.
        if (!CMRM(path, null, verbose, force, recursive))
        {
          this.status = 1;
          return;
        }
      }
    }

    /// <summary>
    /// Removes one path, or every match when its last segment holds a wildcard. A caller that
    /// already read the entry passes it in fileInformation to save a GetEntry call; null means look
    /// it up. Returns false after setting error, and callers pass that upward without trying
    /// further paths.
    /// </summary>
    private bool CMRM(string path, FileInformation fileInformation, bool verbose, bool force, bool recursive)
    {
      string wildcard;
      path = SplitPath(path, out wildcard);
      if (wildcard != null)
      {
        FileInformation lastDirectory = null;
        using (FileTransferHandle fileTransferHandle = this.fileSystem.OpenDirectory(path, wildcard))
        {
          for (FileInformation directoryInformation = this.fileSystem.ReadEntry(fileTransferHandle);
            directoryInformation != null;
            directoryInformation = this.fileSystem.ReadEntry(fileTransferHandle))
          {
            switch (directoryInformation.Filename)
            {
              case ".":
              case "..":
                break;

              default:
                // Without recursion, matching directories are skipped and only the first one is
                // kept, so a single error can be reported after the files are gone.
                if (!recursive && (directoryInformation.Type == EntryType.Directory))
                {
                  if (lastDirectory == null)
                    lastDirectory = directoryInformation;
                }
                else
                {
                  string p = this.fileSystem.CombinePath(path, directoryInformation.Filename);
                  if (!CMRM(p, directoryInformation, verbose, force, recursive))
                    return false;
                }
                break;
            }
          }
        }

        // A pattern that matches nothing, or matches only files, succeeds. Otherwise the
        // remembered directory falls through to the checks below and fails with "Is a directory":
        // rm * over a.txt and sub removes a.txt, then reports sub.
        if (recursive || (lastDirectory == null))
          return true;

        path = this.fileSystem.CombinePath(path, lastDirectory.Filename);
        fileInformation = lastDirectory;
      }

      if (fileInformation == null)
        fileInformation = this.fileSystem.GetEntry(path);
      if (fileInformation == null)
      {
        this.error = "cannot remove `" + path + "': No such file or directory";
        return false;
      }

      // Reparse points and read-only entries are refused before the type check, for files and
      // directories alike.
      if ((fileInformation.Attributes & FileFlags.ReparsePoint) != 0)
      {
        this.error = "cannot remove `" + path + "': Is a reparse point";
        return false;
      }

      if ((fileInformation.Attributes & FileFlags.ReadOnly) != 0)
      {
        this.error = "cannot remove `" + path + "': Is read-only";
        return false;
      }

      switch (fileInformation.Type)
      {
        case EntryType.File:
          this.fileSystem.RemoveFile(path);
          if (verbose)
          {
            WriteError("removed `" + path + "'");
          }
          break;

        case EntryType.Directory:
          if (!recursive)
          {
            this.error = "cannot remove `" + path + "': Is a directory";
            return false;
          }

          // Children are removed first through a pattern made of the directory, the file system's
          // separator and '*'. The emptied directory is deleted only if that step succeeds.
          string childPath = this.fileSystem.CombinePath(path, "");
          childPath = childPath + this.fileSystem.GetRoot().DirectorySeparatorChar + "*";
          if (!CMRM(childPath, null, verbose, force, recursive))
          {
            return false;
          }

          this.fileSystem.DeleteDirectory(path);
          if (verbose)
          {
            WriteError("removed `" + path + "'");
          }
          break;

        default:
          this.error = "cannot remove `" + path + "': Is " + fileInformation.Type.ToString().ToLowerInvariant();
          return false;
      }

      return true;
    }

    private void LS()
    {
      bool winscp;
      {
        string sshClient;
        // The client identifies itself through SSH_CLIENT; a missing key, or a value without the
        // checked prefix, leaves the flag false.
        winscp = this.session.Environment.TryGetValue("SSH_CLIENT", out sshClient) && ((sshClient != null) && sshClient.StartsWith("WinSCP"));
      }

      // 0 is the short listing, 1 comes from -l and 2 from --full-time, which wins when both are
      // given.
      Int32 listFormat = 0;
      if (this.psi.GetOption("full-time") != null)
      {
        listFormat = 2;
      }
      else if (this.psi.GetOption("l") != null)
      {
        listFormat = 1;
      }

      IEnumerable<String> patterns;
      // With no arguments, the working path itself is listed.
      if (this.psi.Arguments.Count == 0)
        patterns = new string[] { this.currentPath };
      else
        patterns = this.psi.Arguments;

      // now is taken once, so every line in the listing is formatted against the same time.
      DateTime now = DateTime.Now;
      StringBuilder buffer = new StringBuilder();

      foreach (string argument in patterns)
      {
        string path = this.fileSystem.CombinePath(this.currentPath, argument);
        {
          string wildcard;
          path = SplitPath(path, out wildcard);
          if (wildcard == null)
          {
            FileInformation information = this.fileSystem.GetEntry(path);
            // A path that does not exist is skipped silently, without an error or a status.
            if (information == null)
            {
              continue;
            }
            else if (information.Type != EntryType.Directory)
            {
              buffer.Length = 0;
              FileInformationFormatter.Format(buffer, information, now, winscp, this.paths.HomeDirectory, listFormat);
              buffer.Append('\n');
              WriteMessage(buffer.ToString());
              continue;
            }
            // A directory named without a wildcard is listed in full by treating it as "*".
            wildcard = "*";
          }

          using (FileTransferHandle fileTransferHandle = this.fileSystem.OpenDirectory(path, wildcard))
          {
            for (FileInformation fileInformation = this.fileSystem.ReadEntry(fileTransferHandle);
              fileInformation != null;
              fileInformation = this.fileSystem.ReadEntry(fileTransferHandle))
            {
              // The short format hides . and .., while -l and --full-time show them.
              if ((listFormat == 0) && ((fileInformation.Filename == ".") || (fileInformation.Filename == "..")))
                continue;

              // One StringBuilder is cleared and reused for each line, and each line is written as
              // soon as it is built.
              buffer.Length = 0;
              FileInformationFormatter.Format(buffer, fileInformation, now, winscp, this.paths.HomeDirectory, listFormat);
              buffer.Append('\n');
              WriteMessage(buffer.ToString());
            }
          }
        }
      }
    }
  }
}
