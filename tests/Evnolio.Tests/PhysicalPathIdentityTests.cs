/*
 * Exercises the leases that PhysicalPathIdentity opens on directories and files. A lease follows
 * its object after a rename, symbolic links are refused both when opened directly and inside a
 * chain, chains stay within their root, and potential paths resolve through their deepest existing
 * ancestor. xUnit builds a new instance for each test, so every test gets its own temporary
 * folder.
 */
using System;
using System.IO;
using System.Text;
using Xunit;

namespace Evnolio.Windows.Tests
{
    public class PhysicalPathIdentityTests
    {
        /// <summary>
        /// Created once per test instance and never deleted.
        /// </summary>
        private readonly string folder = Directory.CreateTempSubdirectory("evnolio-path-").FullName;

        private string Folder(string name)
        {
            return Directory.CreateDirectory(Path.Combine(folder, name)).FullName;
        }

        [Fact]
        public void DirectoryLeaseFollowsItsFolder()
        {
            // After the move, lease.Path reports the new name rather than the path the lease was
            // opened with.
            using (var lease = PhysicalPathIdentity.OpenStableDirectory(Folder("before")))
            {
                Directory.Move(Path.Combine(folder, "before"), Path.Combine(folder, "after"));

                Assert.Equal(Path.Combine(folder, "after"), lease.Path);
            }
        }

        [Fact]
        public void SymbolicLinksAreRefused()
        {
            var root = Folder("root");
            Directory.CreateSymbolicLink(Path.Combine(root, "link"), Folder("target"));

            // The link is refused even though it lies inside a folder that may itself be opened.
            Assert.Throws<IOException>(() => PhysicalPathIdentity.OpenStableDirectory(Path.Combine(root, "link")));
            using (var lease = PhysicalPathIdentity.OpenStableWritableDirectory(root))
            {
                // The chain is refused at its first component because that component is a link.
                Assert.Throws<IOException>(() => PhysicalPathIdentity.OpenOrCreateStableDirectoryChain(lease, "link", "cache"));
            }

            // Nothing was created through the link in the target folder.
            Assert.False(Directory.Exists(Path.Combine(folder, "target", "cache")));
        }

        [Fact]
        public void ChainCreatesFoldersWithinItsRoot()
        {
            var root = Folder("root");
            using (var lease = PhysicalPathIdentity.OpenStableWritableDirectory(root))
            {
                using (var chain = PhysicalPathIdentity.OpenOrCreateStableDirectoryChain(lease, "app", "cache"))
                {
                    Assert.Equal(Path.Combine(root, "app", "cache"), chain.Path);
                    Assert.True(Directory.Exists(Path.Combine(root, "app", "cache")));
                }

                // A ".." component is refused instead of climbing out of the root.
                Assert.Throws<IOException>(() => PhysicalPathIdentity.OpenOrCreateStableDirectoryChain(lease, "app", ".."));
                // Each component must be a single name, so a separator inside one is refused.
                Assert.Throws<IOException>(() => PhysicalPathIdentity.OpenOrCreateStableDirectoryChain(lease, "app/cache"));
                // The volume root contains the lease's folder, and for it the call returns the
                // lease's own path.
                Assert.Equal(root, PhysicalPathIdentity.GetStablePathWithin(lease, Path.GetPathRoot(root)));
            }

            using (var sibling = PhysicalPathIdentity.OpenStableDirectory(Folder("root2")))
            {
                // "root" is a text prefix of "root2" but neither contains nor lies within it, so
                // the call throws.
                Assert.Throws<IOException>(() => PhysicalPathIdentity.GetStablePathWithin(sibling, root));
            }
        }

        [Fact]
        public void ContentEqualsComparesTheWholeFile()
        {
            var file = Path.Combine(folder, "payload");
            File.WriteAllText(file, "abc");

            // Equal length and equal bytes give true; one differing byte gives false.
            using (var lease = PhysicalPathIdentity.OpenStableFile(file)) Assert.True(PhysicalPathIdentity.ContentEquals(lease, Encoding.ASCII.GetBytes("abc")));
            using (var lease = PhysicalPathIdentity.OpenStableFile(file)) Assert.False(PhysicalPathIdentity.ContentEquals(lease, Encoding.ASCII.GetBytes("abd")));
            using (var lease = PhysicalPathIdentity.OpenStableFile(file))
            {
                // The file grows through its path after the lease was opened, and the comparison
                // then fails, so ContentEquals reads the current content and not what was there at
                // open.
                File.AppendAllText(file, "d");

                Assert.False(PhysicalPathIdentity.ContentEquals(lease, Encoding.ASCII.GetBytes("abc")));
            }
        }

        [Fact]
        public void PotentialPathsResolveTheirExistingAncestor()
        {
            var real = Folder("real");
            Directory.CreateDirectory(Path.Combine(real, "sub"));
            Directory.CreateSymbolicLink(Path.Combine(folder, "link"), real);

            // "link" resolves to "real" and "sub" exists; "new" and "x" do not, so they are
            // appended to the resolved "real/sub".
            Assert.Equal(Path.Combine(real, "sub", "new", "x"), PhysicalPathIdentity.ResolvePotential(Path.Combine(folder, "link", "sub", "new", "x")));
            Assert.True(PhysicalPathIdentity.IsSameOrDescendantPotential(Path.Combine(folder, "link", "sub", "new"), real));
            // Sharing the text prefix of "real" does not make a path its descendant.
            Assert.False(PhysicalPathIdentity.IsSameOrDescendantPotential(real + "2", real));
            // The volume root counts as an ancestor of any path on it.
            Assert.True(PhysicalPathIdentity.IsSameOrDescendantPotential(real, Path.GetPathRoot(real)));
        }
    }
}
