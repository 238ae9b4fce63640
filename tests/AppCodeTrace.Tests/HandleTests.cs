/*
 * Exercises two ways of finding and closing open file handles under a folder. ObjectHandles does
 * it in process, while HandleWrapper runs an external handle tool (a stub in the repository) and
 * parses what it prints. When another process holds a file, both report the folder as in use.
 * Descriptors this test process opened are listed and closed, and an empty folder yields null.
 * Further tests cover parsing of the tool's lines, a file locked by an exclusive FileStream, and
 * the licence check.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Instrumentor.Lib;
using Xunit;
using static AppCodeTrace.Tests.Helpers;

namespace AppCodeTrace.Tests
{
    public class HandleTests
    {
        /// <summary>
        /// The message both implementations return when a process other than this one holds a file
        /// in the folder.
        /// </summary>
        const string InUse = "The binaries are already is use by other processes, please stop the process before start patching.";
        static readonly string HandleTool = Path.Combine(RepoDir, "stubs/handle/handle");

        // A descriptor that Mono does not own, so closing it behind Mono's back is safe.
        [DllImport("libc")]
        static extern int open(string path, int flags);

        static int OpenHere(string folder, string name)
        {
            string file = Path.Combine(folder, name);
            File.WriteAllText(file, name);
            // Flag 0 opens the file read-only; the raw descriptor number is returned so the test
            // can look for it under /proc/self/fd afterwards.
            return open(file, 0);
        }

        /// <summary>Another process holding a file under folder open; kill it when done.</summary>
        static Process HoldElsewhere(string folder)
        {
            string file = Path.Combine(folder, "held.txt");
            File.WriteAllText(file, "held");
            // bash keeps held.txt open on descriptor 3, prints open, then replaces itself with
            // sleep, so the descriptor stays held for up to a minute.
            ProcessStartInfo info = new ProcessStartInfo("bash", "-c 'exec 3<\"" + file + "\"; echo open; exec sleep 60'");
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            Process holder = Process.Start(info);
            // Waiting for this line ensures the file is really open before the test looks for
            // handles.
            Assert.Equal("open", holder.StandardOutput.ReadLine());
            return holder;
        }

        [Fact]
        public void J10_ObjectHandlesFindAndCloseHandlesUnderAFolder()
        {
            string other = NewDir(), mine = NewDir(), empty = NewDir();
            using (Process holder = HoldElsewhere(other))
            {
                Assert.Equal(InUse, ObjectHandles.GetSiteHandlesDetails(other));
                StringBuilder error = new StringBuilder(256);
                // Closing a handle inside another process is refused, and the error text names
                // that process's id.
                Assert.False(ObjectHandles.closeHandle(Path.Combine(other, "held.txt"), holder.Id, error));
                Assert.Contains(holder.Id.ToString(), error.ToString());
                holder.Kill();
            }
            // A folder with nothing open gives null rather than a message.
            Assert.Null(ObjectHandles.GetSiteHandlesDetails(empty));

            int first = OpenHere(mine, "a.dll"), second = OpenHere(mine, "b.dll");
            StringList handles = new StringList();
            // The listing is limited to this process's id, so only the two descriptors opened here
            // are returned, as full paths.
            Assert.True(ObjectHandles.getHandles(mine, ref handles, ObjectHandles.getPID(), new StringBuilder(256)));
            Assert.Equal(new[] { Path.Combine(mine, "a.dll"), Path.Combine(mine, "b.dll") }, handles.ToArray());

            Assert.True(ObjectHandles.closeSiteHandles(mine));
            // A closed descriptor no longer appears under /proc/self/fd.
            Assert.False(File.Exists("/proc/self/fd/" + first));
            Assert.False(File.Exists("/proc/self/fd/" + second));
            // Once nothing is left open, and also for an empty folder path, closing reports false.
            Assert.False(ObjectHandles.closeSiteHandles(mine));
            Assert.False(ObjectHandles.closeSiteHandles(""));
        }

        [Fact]
        public void J10_HandleWrapperFindsAndClosesHandlesUnderAFolder()
        {
            HandleWrapper wrapper = new HandleWrapper();
            string other = NewDir(), mine = NewDir(), empty = NewDir();
            using (Process holder = HoldElsewhere(other))
            {
                Assert.Equal(InUse, wrapper.GetSiteHandlesDetails(HandleTool, other));
                holder.Kill();
            }
            Assert.Null(wrapper.GetSiteHandlesDetails(HandleTool, empty));

            int fd = OpenHere(mine, "a.dll");
            Assert.True(wrapper.closeSiteHandles(HandleTool, mine));
            Assert.False(File.Exists("/proc/self/fd/" + fd));
            Assert.False(wrapper.closeSiteHandles(HandleTool, mine));
            Assert.False(wrapper.closeSiteHandles(HandleTool, ""));
        }

        [Fact]
        public void HandleWrapperTakesTheHandleOfLinesWithAPid()
        {
            string tool = Path.Combine(NewDir(), "handle");
            // The stub prints a banner, a line with no pid field, a line with pid 42 followed by a
            // handle and a path, and a bare pid line. Only the third line yields a handle: 1A4,
            // the field after the pid.
            File.WriteAllText(tool, "#!/bin/sh\necho 'Handle v4.22'\necho 'No pid here: 12'\necho 'app.exe pid: 42 1A4: /site/a.dll'\necho 'app.exe pid: 42'\n");
            Process.Start("chmod", "+x " + tool).WaitForExit();

            HandleWrapper wrapper = new HandleWrapper();
            StringList handles = new StringList();
            Assert.True(wrapper.getHandles(tool, "/site", ref handles, 42));
            Assert.Equal(new[] { "1A4" }, handles.ToArray());

            // A tool path that cannot be started gives false and leaves a message in errorMessage.
            Assert.False(wrapper.getHandles(tool + ".missing", "/site", ref handles, 42));
            Assert.NotEmpty(wrapper.errorMessage);
        }

        [Fact]
        public void J10_FileHeldWithoutSharingIsLocked()
        {
            string file = Path.Combine(NewDir(), "app.dll");
            File.WriteAllText(file, "app");
            // FileShare.None refuses any other open, which IsFileLocked detects; once the stream
            // is disposed, the file reads as unlocked.
            using (new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.None))
            {
                Assert.True(ObjectHandles.IsFileLocked(file));
            }
            Assert.False(ObjectHandles.IsFileLocked(file));
        }

        [Fact]
        public void J11_LicenceCheckRefuses()
        {
            // Given OutDir, the licence check returns false.
            Assert.False(SheriffLicenseWrapper.CheckLicense(OutDir));
        }
    }
}
