/*
 * Exercises Logger in a fresh temporary folder. The files are named test.<user name>.txt and
 * test.<user name>.Rolling.txt and are read back as UTF-16 while allowing concurrent writes, and
 * each test deletes its folder afterwards.
 */
using System;
using System.IO;
using System.Text;
using Logging;
using Xunit;

namespace IxdeNor.Tests
{
    public class LoggerTests : IDisposable
    {
        /// <summary>
        /// A new GUID for each test instance keeps tests from sharing log files.
        /// </summary>
        readonly string _dir = Path.Combine(Path.GetTempPath(), "dormelio-log-" + Guid.NewGuid().ToString("N"));

        string FileOf(string suffix) => Path.Combine(_dir, "test." + Environment.UserName + suffix);

        string Read(string suffix)
        {
            // FileShare.ReadWrite lets the file open even if the logger still holds it for
            // writing.
            using (var stream = new FileStream(FileOf(suffix), FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var reader = new StreamReader(stream, Encoding.Unicode))
            {
                return reader.ReadToEnd();
            }
        }

        public void Dispose() => Directory.Delete(_dir, true);

        [Fact]
        public void WriteErrorAndDebugExceptionReachTheFile()
        {
            var log = new Logger(_dir, "test");
            log.Write("plain line");
            log.Error("error line");
            try { throw new InvalidOperationException("debug exception"); }
            catch (InvalidOperationException e) { log.Debug(e); }
            log.Debug("debug text");
            log.Dispose();

            string text = Read(".txt");
            Assert.Contains(":plain line", text);
            Assert.Contains("[ERR]:error line", text);
            Assert.Contains("[DBG]:System.InvalidOperationException: debug exception", text);
            // The test expects Debug with plain text to leave nothing in the file, while Debug
            // with an exception does write to it.
            Assert.DoesNotContain("debug text", text);
        }

        [Fact]
        public void AtTheRollingSizeTheFileMovesToRollingAndANewOneStarts()
        {
            var log = new Logger(_dir, "test");
            log.Write("first");
            // 0x300000 / 2 is 1,572,864 characters, which is 0x300000 bytes in UTF-16. That is
            // enough to reach the rolling size, so the next write starts a new file.
            log.Write(new string('x', 0x300000 / 2));
            log.Write("after rolling");
            log.Dispose();

            Assert.Contains("first", Read(".Rolling.txt"));
            Assert.DoesNotContain("first", Read(".txt"));
            Assert.Contains("after rolling", Read(".txt"));

            // A second logger appends to the existing file. When it rolls again the old Rolling
            // file is replaced, so "first" is gone and "after rolling" moves into it.
            log = new Logger(_dir, "test");
            log.Write(new string('y', 0x300000 / 2));
            log.Dispose();
            Assert.DoesNotContain("first", Read(".Rolling.txt"));
            Assert.Contains("after rolling", Read(".Rolling.txt"));
        }
    }
}
