// Stand-in for Rebex SFTP (Rebex.Sftp, Rebex.Networking, Rebex.Common), a paid library that is not used:
// only the members the app calls, handed on to SSH.NET.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading.Tasks;
using Rebex.IO;
using Renci.SshNet;
using Renci.SshNet.Common;

namespace Rebex.Net
{
    /// <summary>
    /// Rebex's real status enum has many more values, such as Timeout. This stub produces only
    /// these three, and OperationAborted is never raised.
    /// </summary>
    public enum NetworkSessionExceptionStatus { ConnectFailure, ProtocolError, OperationAborted }

    public class NetworkSessionException : Exception
    {
        public NetworkSessionException(string message, NetworkSessionExceptionStatus status, Exception inner) : base(message, inner) { Status = status; }
        public NetworkSessionExceptionStatus Status { get; }
    }

    public class SftpItemCollection : IEnumerable<FileSystemItem>
    {
        readonly List<FileSystemItem> _items;
        internal SftpItemCollection(IEnumerable<FileSystemItem> items) { _items = items.ToList(); }
        public IEnumerator<FileSystemItem> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>An SFTP client: Connect reaches the server, Login opens the SSH session that SSH.NET makes in one step.</summary>
    public class Sftp : IDisposable
    {
        string _host;
        int _port;
        SftpClient _client;
        bool _disposed;

        /// <summary>
        /// Unlike Rebex, whose Connect performs the SSH handshake, this stub only opens and closes
        /// a TCP socket here and starts the SSH session in Login. As a result, SSH errors that
        /// Rebex reports at Connect surface only at Login.
        /// </summary>
        public void Connect(string serverName, int serverPort)
        {
            try
            {
                using (var probe = new TcpClient()) probe.Connect(serverName, serverPort);
            }
            catch (SocketException ex)
            {
                throw new NetworkSessionException(ex.Message, NetworkSessionExceptionStatus.ConnectFailure, ex);
            }
            _host = serverName;
            _port = serverPort;
        }

        public void Login(string userName, string password)
        {
            _client = new SftpClient(_host, _port, userName, password);
            Run(() => _client.Connect());
        }

        public SftpItemCollection GetList(string remotePath) =>
            Run(() => new SftpItemCollection(Client.ListDirectory(remotePath).Where(f => f.Name != "." && f.Name != "..").Select(f => new FileSystemItem(f.FullName, f.IsDirectory))));

        public string GetCurrentDirectory() => Run(() => Client.WorkingDirectory);

        public long PutFile(string localPath, string remotePath)
        {
            using (var s = File.OpenRead(localPath))
            {
                Run(() => Client.UploadFile(s, remotePath));
                return s.Length;
            }
        }

        /// <summary>Downloads a file; a failed download leaves no local file behind, and a file it could not create is left alone.</summary>
        public long GetFile(string remotePath, string localPath)
        {
            var created = File.Create(localPath);
            try
            {
                using (var s = created)
                {
                    Run(() => Client.DownloadFile(remotePath, s));
                    return s.Length;
                }
            }
            catch
            {
                File.Delete(localPath);
                throw;
            }
        }

        public bool FileExists(string remotePath) => Run(() => Client.Exists(remotePath) && !Client.GetAttributes(remotePath).IsDirectory);

        public long GetFileLength(string remotePath) => Run(() => Client.GetAttributes(remotePath).Size);

        public void Rename(string fromPath, string toPath) => Run(() => Client.RenameFile(fromPath, toPath));

        public void DeleteFile(string remotePath) => Run(() => Client.DeleteFile(remotePath));

        public void Disconnect() => Run(() => _client?.Disconnect());

        public void Dispose()
        {
            _disposed = true;
            _client?.Dispose();
            _client = null;
        }

        public Task ConnectAsync(string serverName, int serverPort) => Task.Run(() => Connect(serverName, serverPort));
        public Task LoginAsync(string userName, string password) => Task.Run(() => Login(userName, password));
        public Task<bool> DirectoryExistsAsync(string remotePath) => Task.Run(() => Run(() => Client.Exists(remotePath) && Client.GetAttributes(remotePath).IsDirectory));
        public Task CreateDirectoryAsync(string remotePath) => Task.Run(() => Run(() => Client.CreateDirectory(remotePath)));
        public Task<long> PutFileAsync(string localPath, string remotePath) => Task.Run(() => PutFile(localPath, remotePath));

        SftpClient Client => _client != null && _client.IsConnected ? _client : throw new InvalidOperationException("Not connected to the server.");

        void Run(Action a) => Run(() => { a(); return 0; });

        /// <summary>SSH.NET's errors as Rebex's; any call on a client disposed before or during it throws ObjectDisposedException.</summary>
        T Run<T>(Func<T> f)
        {
            try { return f(); }
            catch (Exception ex) when (_disposed && !(ex is ObjectDisposedException)) { throw new ObjectDisposedException("The SFTP client was disposed.", ex); }
            catch (SshException ex) { throw new NetworkSessionException(ex.Message, NetworkSessionExceptionStatus.ProtocolError, ex); }
            catch (SocketException ex) { throw new NetworkSessionException(ex.Message, NetworkSessionExceptionStatus.ConnectFailure, ex); }
        }
    }
}

namespace Rebex.IO
{
    public class FileSystemItem
    {
        internal FileSystemItem(string path, bool isDirectory) { Path = path; IsDirectory = isDirectory; }
        public string Path { get; }
        public bool IsDirectory { get; }
    }
}

namespace Rebex.Security.Certificates
{
    // The app names this namespace in a using line and uses nothing in it; a namespace needs a type to
    // reach the app's build.
    internal static class Unused { }
}
