// Stand-in for the data storage utility library: net.tcp bindings, proxy closing, file opening with
// retries and the upload exception. Mono's net.tcp serves streamed transfer for one request per
// connection only, so every binding here is buffered, with quotas raised for large messages.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using System.Threading;

namespace DataStorageUtility
{
    public static class DataStorageUtils
    {
        public const string BindingNameTcpStreaming = "TcpStreaming";
        public const string BindingNameFastResponse = "TcpFastResponse";
        public const string BindingNameTcpNonStreaming = "TcpNonStreaming";

        public static NetTcpBinding GetTcpStreamingBinding() { return CreateBinding(BindingNameTcpStreaming, TimeSpan.FromMinutes(10)); }
        public static NetTcpBinding GetTcpFastResponseBinding() { return CreateBinding(BindingNameFastResponse, TimeSpan.FromSeconds(10)); }
        public static NetTcpBinding GetTcpNonStreamingBinding() { return CreateBinding(BindingNameTcpNonStreaming, TimeSpan.FromMinutes(1)); }

        private static NetTcpBinding CreateBinding(string name, TimeSpan timeout)
        {
            var binding = new NetTcpBinding(SecurityMode.None);
            binding.Name = name;
            binding.TransferMode = TransferMode.Buffered;
            binding.MaxReceivedMessageSize = int.MaxValue;
            binding.MaxBufferSize = int.MaxValue;
            binding.ReaderQuotas.MaxArrayLength = int.MaxValue;
            binding.ReaderQuotas.MaxStringContentLength = int.MaxValue;
            binding.ReaderQuotas.MaxBytesPerRead = int.MaxValue;
            binding.ReaderQuotas.MaxDepth = 128;
            binding.OpenTimeout = binding.SendTimeout = binding.ReceiveTimeout = timeout;
            return binding;
        }

        /// <summary>Closes the channel (aborting it when closing fails) and clears the reference.</summary>
        public static void CloseProxy(ref IClientChannel proxy)
        {
            if (proxy == null)
                return;
            try
            {
                if (proxy.State == CommunicationState.Faulted)
                    proxy.Abort();
                else
                    proxy.Close();
            }
            catch (Exception)
            {
                proxy.Abort();
            }
            proxy = null;
        }

        public static void AbortProxy(ref IClientChannel proxy)
        {
            if (proxy == null)
                return;
            proxy.Abort();
        }

        /// <summary>True when the name is an IPv6 address (it must then be bracketed in a URI).</summary>
        public static bool isPrimaryIPv6Address(string serverName)
        {
            IPAddress address;
            return !string.IsNullOrEmpty(serverName) && IPAddress.TryParse(serverName.Trim('[', ']'), out address)
                && address.AddressFamily == AddressFamily.InterNetworkV6;
        }

        /// <summary>
        /// Opens an existing file exclusively, read-only or read-write, retrying while another holder
        /// has it open; null when it stays unavailable. A missing file throws FileNotFoundException.
        /// </summary>
        public static FileStream openFileWithRetry(string path, bool readOnly)
        {
            for (int attempt = 0; attempt < 20; attempt++)
            {
                try
                {
                    return new FileStream(path, FileMode.Open, readOnly ? FileAccess.Read : FileAccess.ReadWrite, FileShare.None);
                }
                catch (FileNotFoundException)
                {
                    throw;
                }
                catch (IOException)
                {
                    Thread.Sleep(100);
                }
            }
            return null;
        }

        public static void deleteFileWithRetry(string path, int retries, int waitMilliseconds)
        {
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    if (File.Exists(path))
                        File.Delete(path);
                    return;
                }
                catch (IOException)
                {
                    if (attempt >= retries)
                        throw;
                    Thread.Sleep(waitMilliseconds);
                }
            }
        }
    }
}

namespace DataStorageUtility.Exceptions
{
    /// <summary>A background upload of a saved file failed.</summary>
    public class AsynchrousFileUploadException : Exception
    {
        public AsynchrousFileUploadException(string message) : base(message) { }
    }
}
