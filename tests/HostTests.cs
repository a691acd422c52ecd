using System.Net;
using DataStorageClient;
using Xunit;

namespace Tests
{
    /// <summary>What the clients ask of this machine: other application instances, host names.</summary>
    public class HostTests
    {
        /// <summary>No other instance of the application runs here, so the owner check finds none.</summary>
        [Fact]
        public void NoOtherApplicationInstanceIsOpen()
        {
            Assert.False(DataStorageDataClient.MultipleRevitApplicationsAreOpen());
        }

        [Fact]
        public void HostNamesResolveOnceAndFallBackToTheGivenName()
        {
            string localhost = Dns.GetHostEntry("localhost").HostName;
            Assert.Equal(localhost, HostDNSEntryManager.Instance.GetHostDNSName("localhost"));
            // Cached by the lower-cased name.
            Assert.Equal(localhost, HostDNSEntryManager.Instance.GetHostDNSName("LocalHost"));
            // The unspecified address cannot be looked up: the name comes back as given.
            Assert.Equal("0.0.0.0", HostDNSEntryManager.Instance.GetHostDNSName("0.0.0.0"));
            Assert.Equal(string.Empty, HostDNSEntryManager.Instance.GetHostDNSName(string.Empty));
            Assert.Equal(string.Empty, HostDNSEntryManager.Instance.GetHostDNSName(null));
        }
    }
}
