/*
 * Mounts, lists and unmounts CIFS shares on a remote Linux machine, and sets up the Samba side
 * there: a share section in smb.conf, smbpasswd credentials, firewall and SELinux settings. Each
 * step runs a shell command through an IUserInterfaceHost or CommandRunner2 and turns a nonzero
 * exit code into an Exception with a readable message. Every path, user name or option string
 * passed to these commands goes through QuoteShellArgument first. MountShare is the entry point
 * for mounting: it either runs EnsureMounted directly with a progress handler or inside an
 * interactive action window.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using VisualGDBExtensibility;
using Dravidor.GUI.Portable.Dialogs;
using VisualGDB.WPF.LinuxKernel;
using Dravidor.GUI.Portable.Legacy;

internal class SambaShareManager
{
    public const string MountCommand = "mount.cifs";

    /// <summary>
    /// With a progress handler, the runner is wrapped in a MountAction and the mount runs directly;
    /// without one, it runs in an interactive window with a single step. The lambda returns 0 only
    /// because RunActionInteractively needs a result type.
    /// </summary>
    public static void MountShare(
        CommandRunner2 runner, string server, string shareName, string folder,
        string user, string password, OutputLineHandler progress = null)
    {
        if (progress != null)
        {
            EnsureMounted(new MountAction(runner, progress, default(ActionToken), false), server, shareName, folder, user, password);
        }
        else
        {
            InteractiveLinuxActionWindow.RunActionInteractively<int>(runner, rtc =>
            {
                EnsureMounted(rtc, server, shareName, folder, user, password);
                return 0;
            },
            "Mounting a Samba share",
            new[] { new ActionStep("Mounting share", null) });
        }
    }

    /// <summary>
    /// Wraps the value in single quotes and turns each embedded quote into '\'' so the shell reads
    /// it as one literal word; for example O'Neil becomes 'O'\''Neil', and null becomes ''.
    /// </summary>
    static string QuoteShellArgument(string value)
    {
        return "'" + (value ?? "").Replace("'", "'\\''") + "'";
    }

    /// <summary>
    /// Creates the mount point with mkdir -p first, so mount.cifs has a directory to mount onto and
    /// an existing one is not an error. The mount is tried once with default options and, if it
    /// fails, once more with vers=2.0.
    /// </summary>
    public static void EnsureMounted(IUserInterfaceHost rtc, string server, string shareName, string folder, string user, string password)
    {
        int rc = rtc.ShowDialog("mkdir", $"-p {QuoteShellArgument(folder)}", null, true, true, null).ExitCode;
        if (rc != 0)
            throw new Exception($"Cannot mkdir {folder}: command failed with code {rc}");

        string args = BuildMountArguments(server, shareName, folder, user, password);

        rc = rtc.ShowDialog(MountCommand, args, null, true, true, null).ExitCode;
        if (rc != 0)
        {
            //Try with vers=2.0 if this didn't work
            args = BuildMountArguments(server, shareName, folder, user, password, true);
            rc = rtc.ShowDialog(MountCommand, args, null, true, true, null).ExitCode;
        }

        if (rc != 0)
        {
            // The message rebuilds the command with "****" in place of the password, so the real
            // password does not appear in the exception text.
            var text = $"Cannot execute {MountCommand} {BuildMountArguments(server, shareName, folder, user, "****")}: command failed with code {rc}";
            // Exit code -1 gets an extra hint about allowing folder sharing through the firewall.
            if (rc == -1)
                text += "\nPlease ensure that Windows Firewall allows folder sharing.";
            throw new Exception(text);
        }
    }

    /// <summary>
    /// Returns null if the share, folder or user is empty, and uses the local machine name when no
    /// server is given. For server "pc", share "src", folder "/mnt/src", user "u" and password "p"
    /// the result is '//pc/src' '/mnt/src' -o 'user=u,pass=p,noperm'; with specificVersion,
    /// ",vers=2.0" is added inside the quoted option string.
    /// </summary>
    internal static string BuildMountArguments(string server, string sambaShare, string folder, string user, string password, bool specificVersion = false)
    {
        if (string.IsNullOrEmpty(server))
            server = Environment.MachineName;

        if (string.IsNullOrEmpty(sambaShare) || string.IsNullOrEmpty(folder) || string.IsNullOrEmpty(user))
            return null;

        string extra = "";
        if (specificVersion)
            extra = ",vers=2.0";

        return $"{QuoteShellArgument($"//{server}/{sambaShare}")} {QuoteShellArgument(folder)} -o {QuoteShellArgument($"user={user},pass={password},noperm" + extra)}";
    }

    /// <summary>
    /// Connections whose key is not "root" run umount with sudo and interactive flags.
    /// </summary>
    internal static void Unmount(CommandRunner2 site, string folder)
    {
        var flags = CommandFlags.None;
        if (site.ConnectionKey != "root")
            flags |= CommandFlags.RequiresSudo | CommandFlags.Interactive;

        site.RunCommandChecked("umount", QuoteShellArgument(folder), null, null, 10000, flags, null);
    }

    /// <summary>
    /// Parses the output of the plain mount command and keeps only cifs entries. A null server or
    /// samba_share means no filtering on that field. If the output has no lines, an empty list is
    /// returned.
    /// </summary>
    public static List<MountModels.MountedShare> GetMountedShares(CommandRunner2 context, string server = null, string samba_share = null)
    {
        List<MountModels.MountedShare> mounts = new List<MountModels.MountedShare>();
        CommandResult2 cap = context.RunCommand("mount", "", null, null, -1, CommandFlags.None, null);
        if (cap.OutputLines == null) //Not found
            return mounts;

        // For the line "//pc/src on /mnt/src type cifs (rw)", the groups give server "pc", share
        // "src" and directory "/mnt/src".
        Regex r = new Regex("^//([^/]+)/([^/]+) on (/.*) type cifs");

        foreach (string l in cap.OutputLines)
        {
            var m = r.Match(l);
            if (m.Success)
            {
                MountModels.MountedShare mount = new MountModels.MountedShare();
                mount.server = m.Groups[1].ToString();
                mount.share = m.Groups[2].ToString();
                mount.directory = m.Groups[3].ToString();

                if (server != null && server != mount.server)
                    continue;

                if (samba_share != null && samba_share != mount.share)
                    continue;

                mounts.Add(mount);
            }
        }
        return mounts;
    }

    /// <summary>
    /// Installs samba-client with yum if which cannot find smbpasswd. The password is then set in
    /// two passes: first for an existing user, and if that exits nonzero, again with -a to add the
    /// user.
    /// </summary>
    internal static void SetSambaPassword(IUserInterfaceHost run, CommandRunner2 context, string username, string password)
    {
        if (run.ShowDialog("which", "smbpasswd", null, false, false, null).ExitCode != 0)
        {
            if (run.ShowDialog("yum", "install -y samba-client", null, true, true, null).ExitCode != 0)
                throw new Exception("Smbpasswd is missing and cannot be installed");
        }

        var flags = CommandFlags.None;
        if (context.ConnectionKey != "root")
            flags |= CommandFlags.RequiresSudo | CommandFlags.Interactive;

        // With -s, smbpasswd reads the new password and its confirmation from standard input,
        // which is why the password is written twice.
        using (var p = context.StartInteractiveProcess("smbpasswd", "-L -s " + QuoteShellArgument(username), null, null, flags))
        {
            if (p == null)
                throw new Exception("Cannot launch smbpasswd");

            p.Append(password);
            p.Append(password);
            if (!p.Accept(3000))
                throw new Exception("Failed to change SMB password with smbpasswd");

            // Success here ends the method; a nonzero exit code falls through to the -a attempt
            // below.
            if (p.ExitCode == 0)
                return;
        }

        using (var p = context.StartInteractiveProcess("smbpasswd", "-L -s -a " + QuoteShellArgument(username), null, null, flags))
        {
            if (p == null)
                throw new Exception("Cannot launch smbpasswd");

            p.Append(password);
            p.Append(password);
            if (!p.Accept(3000))
                throw new Exception("Failed to change SMB password with smbpasswd");

            if (p.ExitCode != 0)
                throw new Exception($"Cannot change SMB password for {username}: command failed with code {p.ExitCode}:\n{p.Output.ToString()}");
        }
    }

    /// <summary>
    /// Rejects share names containing spaces, square brackets, '|' or '/', since the name becomes a
    /// bracketed section header in smb.conf. An empty or unreadable smb.conf is treated as Samba
    /// not being installed.
    /// </summary>
    internal static void CreateShare(IUserInterfaceHost rtc, string folder, string shareName, bool writeAccess, string owner, string tempDir)
    {
        if (shareName.IndexOfAny(new[] { ' ', '[', ']', '|', '/' }) != -1)
            throw new Exception("Share name should not contain spaces or special characters");

        if (string.IsNullOrEmpty(rtc.GetText("/etc/samba/smb.conf")))
            throw new Exception($"Cannot read /etc/samba/smb.conf. Please install samba on the remote machine.");

        int rc = rtc.ShowDialog("mkdir", $"-p {QuoteShellArgument(folder)}", null, true, true, null).ExitCode;
        if (rc != 0)
            throw new Exception($"Cannot mkdir {folder}: command failed with code {rc}");

        if (owner != null)
        {
            rc = rtc.ShowDialog("chown", $"{QuoteShellArgument(owner)} {QuoteShellArgument(folder)}", null, true, true, null).ExitCode;
            if (rc != 0)
                throw new Exception($"Cannot chown {folder}: command failed with code {rc}");
        }

        // Write access makes the folder mode 777 and, in the section below, sets guest ok to yes.
        if (writeAccess)
        {
            rc = rtc.ShowDialog("chmod", $"777 {QuoteShellArgument(folder)}", null, true, true, null).ExitCode;
            if (rc != 0)
                throw new Exception($"Cannot chmod {folder}: command failed with code {rc}");
        }

        string addl = $"\n[{shareName}]\n    path = {folder}\n    read only = no\n    guest ok = {(writeAccess ? "yes" : "no")}\n    comment = Created by VisualGDB\n\n";

        // The section is written to a temp file named with the current process id and then
        // appended with cat >>, so the existing smb.conf content is kept. The temp file is removed
        // before the append's exit code is checked, so it is cleaned up even when the append
        // fails.
        var tempFile = tempDir + "/VisualGDB_NewShare-" + Process.GetCurrentProcess().Id + ".txt";
        rtc.SetText(tempFile, addl);
        rc = rtc.ShowDialog("cat", $"{QuoteShellArgument(tempFile)} >> /etc/samba/smb.conf", null, true, true, null).ExitCode;
        rtc.ShowDialog("rm", QuoteShellArgument(tempFile), null, false, false, null);

        if (rc != 0)
            throw new Exception($"Cannot update /etc/samba/smb.conf: command failed with code {rc}");

        // Four restart commands are tried in order, and each later one runs only if the previous
        // one failed; the error is raised only when all four fail.
        rc = rtc.ShowDialog("service", "smbd restart", null, true, true, null).ExitCode;
        if (rc != 0)
            rc = rtc.ShowDialog("service", "smb restart", null, true, true, null).ExitCode;
        if (rc != 0)
            rc = rtc.ShowDialog("/etc/init.d/smbd", "restart", null, true, true, null).ExitCode;
        if (rc != 0)
            rc = rtc.ShowDialog("/etc/init.d/smb", "restart", null, true, true, null).ExitCode;
        if (rc != 0)
            throw new Exception($"Failed to restart smbd. Please restart it yourself.");
    }

    /// <summary>
    /// Tries a TCP connection to port 139 with a one-second wait. On a timeout the user chooses:
    /// Yes throws a DialogException, which is caught below to request firewall configuration; No
    /// falls through to EndConnect, which waits for the connection to finish; Cancel aborts. Any
    /// other connection error asks whether to configure the firewall, and declining aborts.
    /// </summary>
    internal static void EnsureRemoteSmbReachable(IUserInterfaceHost rtc, string server)
    {
        bool updateConfiguration = false;
        try
        {
            var tcp = new TcpClient();

            var iar = tcp.BeginConnect(server, 139, (a) => { }, null);
            var wh = iar.AsyncWaitHandle;

            if (!wh.WaitOne(1000, false))
            {
                switch (Dialogs2.AskYesNoCancel($"Timed out while trying to connect to {server}. Do you want to try configuring remote firewall to enable incoming SMB connections? Select 'No' to continue waiting."))
                {
                    case CommonDialogResult.Yes:
                        throw new DialogException(CommonDialogResult.Yes, new TimeoutException());
                    case CommonDialogResult.No:
                        break;
                    case CommonDialogResult.Cancel:
                        throw new OperationCanceledException();
                }
            }

            tcp.EndConnect(iar);
        }
        catch (OperationCanceledException)
        {
            // Rethrown here so the general Exception handler below does not swallow a
            // cancellation.
            throw;
        }
        catch (DialogException)
        {
            updateConfiguration = true;
        }
        catch (Exception ex)
        {
            if (!Dialogs2.AskYesNo("Cannot connect to " + server + ": " + ex.Message + ". Do you want to try configuring remote firewall to enable incoming SMB connections?"))
                throw new OperationCanceledException();
            updateConfiguration = true;
        }

        if (!updateConfiguration)
            return;

        // Adds the samba service to the permanent firewall-cmd configuration, then reloads it so
        // the change takes effect.
        if (rtc.ShowDialog("firewall-cmd", "--permanent --add-service=samba", null, true, true, null).ExitCode != 0)
            throw new Exception("Failed to configure remote firewall");

        if (rtc.ShowDialog("firewall-cmd", "--reload", null, true, true, null).ExitCode != 0)
            throw new Exception("Failed to reload firewall configuration");
    }

    /// <summary>
    /// Nothing happens if getsebool exits nonzero. If it reports samba_export_all_rw as not "--&gt;
    /// on", the user is asked on the GUI thread, and setsebool -P sets the boolean persistently.
    /// </summary>
    internal static void EnsureSelinuxSambaAccess(IUserInterfaceHost rtc)
    {
        var output = rtc.ShowDialog("getsebool", "samba_export_all_rw", null, false, false, null);
        if (output.ExitCode == 0 && !output.OutputText.Contains("--> on"))
        {
            if (rtc.InvokeGUIAction<bool>(() => Dialogs2.Confirm("The current SELinux settings do not allow write access to the samba service. You may encounter problems writing files on the remote machine. Do you want to give write access to the Samba service on the SELinux level?")))
            {
                if (rtc.ShowDialog("setsebool", "-P samba_export_all_rw=1", null, true, true, null).ExitCode != 0)
                    throw new Exception("Failed to update SELinux configuration");
            }
        }
    }
}
