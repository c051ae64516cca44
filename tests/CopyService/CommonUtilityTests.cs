/*
 * Tests shared utilities: a password file that rewrites a connection string's pwd, the static Log
 * façade routed to log4net through a factory, and the disk space and hash helpers. The password
 * test makes its own cipher text with Encrypt and points DbConnectionPasswordProvider.RelativePath
 * at a temporary folder. The password and log tests both change static state, and both reset it in
 * finally blocks so that later tests are not affected.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using log4net;
using log4net.Appender;
using log4net.Config;
using Ralnedex.MAP.Common.Logging;
using Ralnedex.MAP.Common.Utility;
using Ralnedex.MAP.Interfaces;
using Xunit;

namespace SecondaryAnalysis.Tests.CopyService
{
    public class CommonUtilityTests
    {
        /// <summary>A cipher text made as the Crypto class describes it, without Crypto.</summary>
        private static string Encrypt(string text, string key)
        {
            using (var aes = Aes.Create())
            using (var sha = SHA256.Create())
            {
                // The AES key is the SHA-256 of the key text's UTF-8 bytes, so any key string
                // gives a 32-byte key.
                aes.Key = sha.ComputeHash(Encoding.UTF8.GetBytes(key));
                // The IV is the bytes 1 to 16. It needs no secrecy because it travels in front of
                // the cipher text.
                aes.IV = Enumerable.Range(1, 16).Select(i => (byte)i).ToArray();
                var plain = Encoding.UTF8.GetBytes(text);
                var cipher = aes.CreateEncryptor().TransformFinalBlock(plain, 0, plain.Length);
                // The result is Base64 of the 16 IV bytes followed by the cipher text, the layout
                // the provider has to split.
                return Convert.ToBase64String(aes.IV.Concat(cipher).ToArray());
            }
        }

        [Fact]
        public void PasswordFileReplacesThePwdOfAConnectionString()
        {
            // A folder with a unique name keeps this test's password file apart from any other
            // run.
            var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "pwd" + Guid.NewGuid().ToString("N"))).FullName;
            try
            {
                DbConnectionPasswordProvider.RelativePath = folder;
                const string connection = "Server=db;pwd=old;Password=x";
                // While no password file exists, the connection string comes back unchanged.
                Assert.Equal(connection, DbConnectionPasswordProvider.UpdateCredentialsIfAvailable(connection, "key-1"));

                // The trailing newline checks that the provider tolerates whitespace after the
                // Base64 text.
                File.WriteAllText(Path.Combine(folder, "connectionPasswordEncrypted.txt"), Encrypt("n3w-secret", "key-1") + "\n");
                // Only the pwd entry is replaced, and its key comes back as Pwd. Password=x is
                // left as it was.
                Assert.Equal("Server=db;Pwd=n3w-secret;Password=x", DbConnectionPasswordProvider.UpdateCredentialsIfAvailable(connection, "key-1"));
                // Decrypting with a different key fails with a CryptographicException.
                Assert.ThrowsAny<CryptographicException>(() => DbConnectionPasswordProvider.UpdateCredentialsIfAvailable(connection, "key-2"));
            }
            finally
            {
                // RelativePath is static, so it is reset even when an assertion fails.
                DbConnectionPasswordProvider.RelativePath = null;
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void LogHandsEntriesToTheFactoryLoggerAndRejectsBlankMessages()
        {
            var memory = new MemoryAppender();
            // The MemoryAppender collects the events of the test assembly's repository so that
            // their rendered text can be read back.
            BasicConfigurator.Configure(LogManager.GetRepository(typeof(CommonUtilityTests).Assembly), memory);
            Log.SetLogFactory(t => new Log4netLogger(LogManager.GetLogger(t), false));
            try
            {
                Log.Event(LoggingEventType.Performance, "copied", TimeSpan.FromSeconds(2.5));
                var entry = memory.GetEvents().Single();
                // The logger is named after the type that called Log.Event, which here is the test
                // class.
                Assert.Equal(typeof(CommonUtilityTests).FullName, entry.LoggerName);
                // 2.5 seconds render as 2500 ms. EndsWith leaves room for any prefix the logger
                // adds.
                Assert.EndsWith("type: Performance message: copied time(ms): 2500", entry.RenderedMessage);

                // A message made only of spaces counts as blank.
                var blank = Assert.Throws<ArgumentException>(() => Log.Event(LoggingEventType.Debug, " "));
                Assert.StartsWith("Value cannot be null or an empty string or string built of spaces only. ('message')", blank.Message);
                var none = Assert.Throws<ArgumentNullException>(() => Log.Exception(null));
                Assert.StartsWith("Value for 'exception' cannot be null.", none.Message);
            }
            finally
            {
                // The factory is static, so putting a DumbLogger back keeps later tests from
                // writing into this test's appender.
                Log.SetLogFactory(t => new DumbLogger());
            }
        }

        [Fact]
        public void DiskSpaceAndHashesWorkUnderMono()
        {
            var drive = DiskUtility.GetDriveInfoFromPath(Path.GetTempPath());
            // An empty string means the drive has room for the byte asked for.
            Assert.Equal("", DiskUtility.CheckEnoughDiskSpace(drive, 1));
            // The request is 2.5 GB more than is free. The message shows need / 1000000000,
            // truncated by long division: for example, 12.5 GB free gives a need of 15000000000
            // and "Need 15 GB".
            var need = drive.AvailableFreeSpace + 2500000000L;
            Assert.Equal("Not enough disk space on drive " + drive.Name + " for analysis. Need " + need / 1000000000 + " GB to complete.",
                DiskUtility.CheckEnoughDiskSpace(drive, need));

            Assert.Equal("kAFQmDzST7DWlj99KOF/cg==", EncryptionHelper.CalculateMD5Hash("abc"));
            // The admin hash is checked only for its form: eight upper-case hexadecimal
            // characters.
            Assert.Matches("^[0-9A-F]{8}$", EncryptionHelper.AdminHashThisMonth("secret", "SHA256", 0, 8));
        }
    }
}
