// Stand-in for Microsoft.Xna.Framework.Storage, the console's storage device, which no package serves:
// the device is a folder on this machine (setting SH_STORAGE, see Guide.BeginShowStorageDeviceSelector),
// connected while that folder exists; a container is a sub-folder of it.
using System;
using System.IO;

namespace Microsoft.Xna.Framework.Storage
{
    public class StorageDevice
    {
        private readonly string folder;

        internal StorageDevice(string folder)
        {
            this.folder = folder;
        }

        public bool IsConnected => Directory.Exists(folder);

        public StorageContainer OpenContainer(string titleName)
        {
            if (!IsConnected)
            {
                throw new InvalidOperationException("The storage device is not connected.");
            }
            return new StorageContainer(System.IO.Path.Combine(folder, titleName));
        }
    }

    public class StorageContainer : IDisposable
    {
        internal StorageContainer(string path)
        {
            this.path = path;
            Directory.CreateDirectory(path);
        }

        private readonly string path;

        /// <summary>The container's folder, read while the container is open.</summary>
        public string Path => IsDisposed ? throw new ObjectDisposedException(nameof(StorageContainer)) : path;

        public bool IsDisposed { get; private set; }

        public void Dispose() => IsDisposed = true;
    }
}
