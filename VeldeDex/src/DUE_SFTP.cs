/*
 * Uploads one local file to a folder on an SFTP server and keeps a timestamped log of each upload
 * and each failure. InitSFTP stores the connection settings and must run before UploadFile, which
 * reads them. Each upload opens its own connection, checks the server's host key against the
 * stored fingerprint, sends the file under its own name and disconnects. Failures never escape as
 * exceptions: UploadFile returns false and keeps the message for GetErrorDescription.
 */
using Renci.SshNet;
using System;
using System.IO;
using System.Security.Cryptography;

namespace DUE_SFTP
{
    public interface IDUE_SFTP
    {
        void InitSFTP(string server, string user, string password, int port, string sshHostKeyFingerprint, string logPath);
        bool UploadFile(string remotePath, string localFile);
        string GetErrorDescription();
    }

    /// <summary>
    /// Uploads files by SFTP, trusting the server only when its host key has the given SHA256
    /// fingerprint ("SHA256:..." as ssh-keygen -lf prints it); each upload or error is logged to
    /// the log path.
    /// </summary>
    public class DUE_SFTP : IDUE_SFTP
    {
        /// <summary>
        /// Set only by InitSFTP and read by each later UploadFile, so one instance can upload many
        /// times with the same settings.
        /// </summary>
        private string server, user, password, fingerprint, logPath;
        private int port;
        /// <summary>
        /// Keeps the last failure: a later successful upload does not clear it.
        /// </summary>
        private string errorDescription = string.Empty;

        public void InitSFTP(string server, string user, string password, int port, string sshHostKeyFingerprint, string logPath)
        {
            this.server = server;
            this.user = user;
            this.password = password;
            this.port = port;
            this.fingerprint = sshHostKeyFingerprint;
            this.logPath = logPath;
        }

        public bool UploadFile(string remotePath, string localFile)
        {
            try
            {
                // The caller's path may use Windows separators.
                localFile = localFile.Replace('\\', Path.DirectorySeparatorChar);
                // For example, "/in/" with "C:\data\a.csv" gives "/in/a.csv" on Linux, and an
                // empty remotePath gives "/a.csv".
                string remoteFile = remotePath.TrimEnd('/') + "/" + Path.GetFileName(localFile);
                // Constructing the client does not connect, so a missing local file fails at
                // OpenRead before any network traffic.
                using (SftpClient client = new SftpClient(server, port, user, password))
                using (FileStream stream = File.OpenRead(localFile))
                {
                    // The handler must be attached before Connect, which raises this event while
                    // it checks the host key.
                    client.HostKeyReceived += (sender, e) =>
                    {
                        using (SHA256 sha = SHA256.Create())
                        {
                            // A SHA-256 digest is 32 bytes, which is 44 Base64 characters ending
                            // in one '='; trimming it leaves the 43-character form after
                            // "SHA256:". The comparison is exact and case-sensitive, so a null
                            // fingerprint trusts no server.
                            e.CanTrust = fingerprint == "SHA256:" + Convert.ToBase64String(sha.ComputeHash(e.HostKey)).TrimEnd('=');
                        }
                    };
                    client.Connect();
                    client.UploadFile(stream, remoteFile);
                    client.Disconnect();
                }
                // Runs only after the using blocks have disconnected and closed the file.
                Log("Uploaded " + localFile + " to " + remoteFile);
                return true;
            }
            catch (Exception exc)
            {
                errorDescription = "DUE_SFTP - UploadFile -> " + exc.Message;
                Log(errorDescription);
                return false;
            }
        }

        public string GetErrorDescription()
        {
            return errorDescription;
        }

        private void Log(string line)
        {
            File.AppendAllText(logPath, DateTime.Now.ToString("s") + " " + line + Environment.NewLine);
        }
    }
}
