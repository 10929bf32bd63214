using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Xml.Serialization;

namespace VisualGDB.Mount_Manager
{
    public class MountedFolder
    {
        public string ShareName;
        public string MountPoint;
    }

    /// <summary>
    /// Public fields are serialized by XmlSerializer under their own names, so renaming one leaves
    /// it empty when older files are read.
    /// </summary>
    public class SharedFolderBase
    {
        //The path to the shared folder
        public string FolderPath;

        //The share name that was exported through Samba
        public string ShareName;
    }

    public class SharedWindowsFolder : SharedFolderBase
    {
        //OS user credentials to use for accessing the folder
        public string UserName;
        /// <summary>
        /// Holds the password as encrypted bytes; no plain-text copy is kept in this class.
        /// </summary>
        public byte[] EncryptedSavedPassword;
    }

    public class SharedUnixFolder : SharedFolderBase
    {
        //The network drive on the 'samba' machine used to access the shared folder. The drive won't be mounted by default, so the client application will have to mount it itslef
        public string LocalNetworkDrive;
    }

    //This class describes the SMB usage on a remote machine. It doesn't store the password explicitly, but only references the XML file (on the local machine) that cotains it together with other SMP parameters.
    public class SMBSettingsForRemoteHost
    {
        //The hostname of the remote machine that uses SMB
        public string HostName;

        //The address on the local machine that can reach the SMB server on the remote machine. If the connection does not go through an SSH tunnel, this will be the IP or domain name of the remote machine
        public string AddressForLocalMachine;

        //The user name to use for logging into the SMB server
        public string SMBUserName;
        /// <summary>
        /// Same encrypted form as SharedWindowsFolder.EncryptedSavedPassword.
        /// </summary>
        public byte[] EncryptedSavedPassword;

        //The list of Windows folders that are shared with the remote device
        public List<SharedUnixFolder> SharedFolders = new List<SharedUnixFolder>();

        //The list of UNIX folders that are mounted on the host
        public List<MountedFolder> MountedFolders = new List<MountedFolder>();

        /// <summary>
        /// Not written to the XML, so it stays null after deserialization unless the caller sets
        /// it.
        /// </summary>
        [XmlIgnore] public string XMLFileName;
    }
}
