using System.Collections.Concurrent;

namespace Renrilio.Torravo.WebToolkit.Annotations
{
    /// <summary>
    /// One lock object per annotation file name, shared by every thread that reads or writes that file.
    /// </summary>
    internal static class AnnotationLocker
    {
        private static readonly ConcurrentDictionary<string, object> LockObjects = new ConcurrentDictionary<string, object>();

        /// <summary>
        /// Forgets every registered lock object.
        /// </summary>
        public static void Clear()
        {
            LockObjects.Clear();
        }

        /// <summary>
        /// Registers a lock object for the file; a registered one is kept.
        /// </summary>
        public static void SetLockObject(string filename)
        {
            GetLockObject(filename);
        }

        /// <summary>
        /// Returns the lock object of the file, made on demand when none is registered.
        /// </summary>
        public static object GetLockObject(string filename)
        {
            return LockObjects.GetOrAdd(filename, f => new object());
        }
    }
}
