// Stand-in for the agent framework's platform layer (Torritix.Client.Framework.Common), which is the
// maker's own and not to be had: sessions, process start, path checks, file locks and threads on Linux.
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace Torritix.Client.Framework.Common
{
    public sealed class Platform
    {
        public static Platform Instance { get; } = new Platform();

        [DllImport("libc", SetLastError = true)]
        private static extern int getsid(int pid);

        /// <summary>The Unix session of this process; uint.MaxValue (getsid's -1) when it has none.</summary>
        public uint GetActiveUserSessionId() => (uint)getsid(0);

        /// <summary>The same session: a child process keeps it.</summary>
        public uint GetCurrentUserSessionId() => (uint)getsid(0);

        public bool RunUserProcessAsSystem(string exe, string args, out Process process, Log log)
        {
            process = Process.Start(new ProcessStartInfo(exe, args) { UseShellExecute = false });
            log?.Trace($"started {exe} as process {process?.Id}");
            return process != null;
        }
    }

    public enum PathRedirectionReturn
    {
        None = 0,
        SUCCESS = None,
        SymbolicLink = 1
    }

    public static class PathHelper
    {
        /// <summary>Walks each part of the path, from the file up to the root, for a symbolic link.</summary>
        public static PathRedirectionReturn CheckPathRedirection(string path)
        {
            for (string part = Path.GetFullPath(path); !string.IsNullOrEmpty(part); part = Path.GetDirectoryName(part))
            {
                if (new FileInfo(part).LinkTarget != null)
                {
                    return PathRedirectionReturn.SymbolicLink;
                }
            }

            return PathRedirectionReturn.None;
        }
    }

    public sealed class FileLockOptions
    {
        public FileLockOptions(FileAccess access, FileShare share)
        {
            Access = access;
            Share = share;
        }

        internal FileAccess Access { get; }
        internal FileShare Share { get; }
    }

    /// <summary>Holds the file open with the given access and sharing until Unlock or Dispose.</summary>
    public sealed class FileLock : IDisposable
    {
        private FileStream stream;

        public FileLock(string path, bool lockNow, FileLockOptions options)
        {
            FilePath = Path.GetFullPath(path);
            if (lockNow)
            {
                stream = new FileStream(FilePath, FileMode.Open, options.Access, options.Share);
            }
        }

        internal string FilePath { get; }

        public void Unlock()
        {
            stream?.Dispose();
            stream = null;
        }

        public void Dispose() => Unlock();
    }

    public abstract class FrameworkThread
    {
        private readonly string name;
        private Thread thread;

        protected FrameworkThread(string name)
        {
            this.name = name;
        }

        public Log Log { get; set; }

        /// <summary>Runs OnThreadStart on a thread of its own.</summary>
        public virtual void StartThread()
        {
            thread = new Thread(OnThreadStart) { IsBackground = true, Name = name };
            thread.Start();
        }

        /// <summary>Runs OnThreadStop and waits for the thread to end.</summary>
        public virtual void StopThread()
        {
            OnThreadStop();
            thread?.Join();
        }

        protected virtual void OnThreadStart()
        {
        }

        protected virtual void OnThreadStop()
        {
        }
    }
}
