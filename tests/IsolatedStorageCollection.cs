using System;
using System.IO.IsolatedStorage;
using Xunit;

namespace MapSnapGPS2.Tests
{
    /// <summary>
    /// The tests that write to the app's isolated storage run one at a time, and each class
    /// removes the files it wrote when it is done.
    /// </summary>
    [CollectionDefinition(Name, DisableParallelization = true)]
    public class IsolatedStorageCollection
    {
        public const string Name = "Isolated storage";

        public static void DeleteFiles(string pattern)
        {
            using (var store = IsolatedStorageFile.GetUserStoreForApplication())
            {
                foreach (var file in store.GetFileNames(pattern))
                {
                    store.DeleteFile(file);
                }
            }
        }
    }
}
