using System;
using System.IO;
using DataStorageClient;
using Xunit;

namespace Tests
{
    public class OptionsTests
    {
        /// <summary>
        /// The compression options come from the profile's [DataStorageClient] section, read once per
        /// process (so this one test covers every rule).
        /// </summary>
        [Fact]
        public void CompressionThresholdsComeFromTheProfile()
        {
            string settings = Path.Combine(Path.GetTempPath(), "options-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(settings);
            string profile = Path.Combine(settings, "profile.ini");
            Environment.SetEnvironmentVariable("DATASTORAGE_SETTINGS", settings);
            try
            {
                File.WriteAllText(profile, string.Join(Environment.NewLine,
                    "[DataStorageServer]", "ThresholdOfCompressingRequestsToWrite=0",
                    "[DataStorageClient]", "DisableCompressionForReadOrWriteAllElementPermissions=0",
                    "ThresholdOfCompressingElementToBorrow=100", "ThresholdOfCompressingUserNamesToWrite=0",
                    "ThresholdOfCompressingWorksetPermissionRecordsToWrite=-1", "ThresholdOfCompressingElementPermissionRecordsToWrite=abc"));

                Assert.True(DataStorageClientOptions.NeedCompressElementPermissionRecordsForReadOrWriteAllElementPermissions());
                // count >= threshold compresses
                Assert.False(DataStorageClientOptions.NeedCompressElementsToCheckout(99));
                Assert.True(DataStorageClientOptions.NeedCompressElementsToCheckout(100));
                Assert.True(DataStorageClientOptions.NeedCompressUserTableToWrite(0));
                // a negative threshold never compresses; an unreadable value, or one under another
                // section, keeps the default -1
                Assert.False(DataStorageClientOptions.NeedCompressWorksetPermissionRecordsToWrite(int.MaxValue));
                Assert.False(DataStorageClientOptions.NeedCompressElementPermissionRecordsToWrite(int.MaxValue));
                Assert.False(DataStorageClientOptions.NeedCompressRequestsToWrite(int.MaxValue));

                // Read once: a later profile does not change the answers.
                File.WriteAllText(profile, "[DataStorageClient]" + Environment.NewLine + "DisableCompressionForReadOrWriteAllElementPermissions=1");
                Assert.True(DataStorageClientOptions.NeedCompressElementPermissionRecordsForReadOrWriteAllElementPermissions());
            }
            finally
            {
                Environment.SetEnvironmentVariable("DATASTORAGE_SETTINGS", null);
                Directory.Delete(settings, true);
            }
        }
    }
}
