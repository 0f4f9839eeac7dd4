// Replacement of the MutexManager helper library, which no registry serves.
// Mono does not share named mutexes between processes, so the single instance is held by an
// exclusive lock on the user's file in the temp folder, which Mono and Windows honour across processes.
using System;
using System.IO;

namespace MutexManager
{
    public static class SingleInstance
    {
        private static readonly string LockFileName = Path.Combine(Path.GetTempPath(), "iBlockGateway." + Environment.UserName + ".lock");
        private static FileStream lockFile;

        public static bool Start()
        {
            FileStream file = null;
            try
            {
                file = new FileStream(LockFileName, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                file.Lock(0, 1);
                lockFile = file;
                return true;
            }
            catch (IOException)
            {
                if (file != null) { file.Dispose(); }
                return false;
            }
        }

        public static void Stop()
        {
            if (lockFile != null)
            {
                lockFile.Dispose();
                lockFile = null;
            }
        }
    }
}
