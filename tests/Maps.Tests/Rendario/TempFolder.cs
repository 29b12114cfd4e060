/*
 * Gives each test a uniquely named folder under the system temp path. The folder is created on
 * construction and deleted recursively, with its contents, on Dispose.
 */
using System;
using System.IO;

namespace Maps.Tests.Rendario
{
    internal sealed class TempFolder : IDisposable
    {
        public string Path { get; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "rtest-" + Guid.NewGuid().ToString("N"));

        public TempFolder()
        {
            Directory.CreateDirectory(Path);
        }

        public string Combine(params string[] parts) => System.IO.Path.Combine(Path, System.IO.Path.Combine(parts));

        public void Dispose()
        {
            // An IOException during deletion is swallowed, so leftover files cannot turn cleanup
            // into a test failure.
            try
            {
                Directory.Delete(Path, true);
            }
            catch (IOException)
            {
            }
        }
    }
}
