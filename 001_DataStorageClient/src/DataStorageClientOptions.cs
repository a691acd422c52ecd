using DataStorageClient;

namespace DataStorageClient
{
    /// <summary>
    /// All profile related options for DataStorageClientClass.
    /// </summary>
    public static class DataStorageClientOptions
    {
        #region Fields and Properties
        /// <summary>
        /// Section name for DataStorageClient options.
        /// </summary>
        private const string DataStorageClientSection = "DataStorageClient";


        /// <summary>
        /// Whether the options have already been loaded from the profile.
        /// </summary>
        private static bool s_isOptionsLoaded = false;

        // The three are only for the Client to see the reduction 
        // of size of data sent to servicehost
        /// <summary>
        /// The profile flag to enable compression/decompression 
        /// when we read or write all element permissions.
        /// </summary>
        private static bool s_disableCompressionForReadOrWriteAllElementPermissions = true;

        /// <summary>
        /// The threshold size to compress/decompress ElementsToCheckout.
        /// </summary>
        private static int s_thresholdOfCompressingElementsToBorrow = -1;

        /// <summary>
        /// The threshold size to compress/decompress user name table.
        /// </summary>
        private static int s_thresholdOfCompressingUserNamesToWrite = -1;

        /// <summary>
        /// The threshold size to compress/decompress WorksetPermissionRecords.
        /// </summary>
        private static int s_thresholdOfCompressingWorksetPermissionRecordsToWrite = -1;  
  
        /// <summary>
        /// The threshold size to compress/decompress ElementPermissionRecords.
        /// </summary>
        private static int s_thresholdOfCompressingElementPermissionRecordsToWrite = -1;

        /// <summary>
        /// The threshold size to compress/decompress pending permission requests
        /// </summary>
        private static int s_thresholdOfCompressingRequestsToWrite = -1;
        #endregion

        #region Interface





        /// <summary>
        /// Reads the profile once per process; later profile changes are not picked up, and the
        /// unlocked flag means two threads can both read the profile at first use.
        /// </summary>
        public static void LoadOptions()
        {
            if (s_isOptionsLoaded) return;

            // A profile value of zero enables compression and any non-zero value disables it; the
            // default is disabled, passed as 1.
            s_disableCompressionForReadOrWriteAllElementPermissions = !(0 == DataStorageServices.OptionsService.getProfileInt(DataStorageClientSection, "DisableCompressionForReadOrWriteAllElementPermissions", s_disableCompressionForReadOrWriteAllElementPermissions?1:0));
            // A threshold of -1, the default, disables compression for that data.
            s_thresholdOfCompressingElementsToBorrow = DataStorageServices.OptionsService.getProfileInt(DataStorageClientSection, "ThresholdOfCompressingElementToBorrow", s_thresholdOfCompressingElementsToBorrow);
            s_thresholdOfCompressingUserNamesToWrite = DataStorageServices.OptionsService.getProfileInt(DataStorageClientSection, "ThresholdOfCompressingUserNamesToWrite", s_thresholdOfCompressingUserNamesToWrite);
            s_thresholdOfCompressingWorksetPermissionRecordsToWrite = DataStorageServices.OptionsService.getProfileInt(DataStorageClientSection, "ThresholdOfCompressingWorksetPermissionRecordsToWrite", s_thresholdOfCompressingWorksetPermissionRecordsToWrite);
            s_thresholdOfCompressingElementPermissionRecordsToWrite = DataStorageServices.OptionsService.getProfileInt(DataStorageClientSection, "ThresholdOfCompressingElementPermissionRecordsToWrite", s_thresholdOfCompressingElementPermissionRecordsToWrite);
            s_thresholdOfCompressingRequestsToWrite = DataStorageServices.OptionsService.getProfileInt(DataStorageClientSection, "ThresholdOfCompressingRequestsToWrite", s_thresholdOfCompressingRequestsToWrite);
            s_isOptionsLoaded = true;       
        }

        /// <summary>
        /// NeedCompressElementPermissionRecordsForReadOrWriteAllElementPermissions.
        /// </summary>
        /// <returns>returns true if we need to compress;
        /// otherwise return false.</returns>        
        public static bool NeedCompressElementPermissionRecordsForReadOrWriteAllElementPermissions()
        {
            LoadOptions();
            return !s_disableCompressionForReadOrWriteAllElementPermissions;
        }


        /// <summary>
        /// Need to compress ElementsToCheckout or not.
        /// </summary>
        /// <param name="countOfElementsToCheckout">count of ElementsToCheckout</param>
        /// <returns>returns true if we need to compress;
        /// otherwise return false.</returns>        
        public static bool NeedCompressElementsToCheckout(int countOfElementsToCheckout)
        {
            LoadOptions();

            // Compression applies when the threshold is zero or more and the count is at least the
            // threshold; for example, threshold 100 compresses 100 elements but not 99, and
            // threshold 0 compresses everything, even an empty list.
            if (0 > s_thresholdOfCompressingElementsToBorrow ||
                s_thresholdOfCompressingElementsToBorrow > countOfElementsToCheckout)
            {
                return false;
            }

            return true;
        }


        /// <summary>
        /// Need to compress user name table to write or not.
        /// </summary>
        /// <param name="sizeOfUserTableToWrite">size of user name table to write</param>
        /// <returns>returns true if we need to compress;
        /// otherwise return false.</returns>        
        public static bool NeedCompressUserTableToWrite(int sizeOfUserTableToWrite)
        {
            LoadOptions();

            // The same rule on table size: a negative threshold never compresses, otherwise a size
            // at or above it does.
            if (0 > s_thresholdOfCompressingUserNamesToWrite ||
                s_thresholdOfCompressingUserNamesToWrite > sizeOfUserTableToWrite)
            {
                return false;
            }

            return true;
        }

       
        /// <summary>
        /// Need to compress WorksetPermissionRecords to write or not.
        /// </summary>
        /// <param name="countOfWorksetPermissionRecordsToWrite">count of WorksetPermissionRecords to write</param>
        /// <returns>returns true if we need to compress;
        /// otherwise return false.</returns>        
        public static bool NeedCompressWorksetPermissionRecordsToWrite(int countOfWorksetPermissionRecordsToWrite)
        {
            LoadOptions();

            if (0 > s_thresholdOfCompressingWorksetPermissionRecordsToWrite ||
                s_thresholdOfCompressingWorksetPermissionRecordsToWrite > countOfWorksetPermissionRecordsToWrite)
            {
                return false;
            }

            return true;
        }


        /// <summary>
        /// Need to compress ElementPermissionRecords to write or not.
        /// </summary>
        /// <param name="countOfElementPermissionRecordsToWrite">count of ElementPermissionRecords to write</param>
        /// <returns>returns true if we need to compress;
        /// otherwise return false.</returns>        
        public static bool NeedCompressElementPermissionRecordsToWrite(int countOfElementPermissionRecordsToWrite)
        {
            LoadOptions();

            if (0 > s_thresholdOfCompressingElementPermissionRecordsToWrite ||
                s_thresholdOfCompressingElementPermissionRecordsToWrite > countOfElementPermissionRecordsToWrite)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Need to compress permission requests to write (to central) or not
        /// </summary>
        /// <param name="countOfRequestsToWrite">The number of requests to write to central as a compressed object</param>
        /// <returns>true if we need to compress, false otherwise</returns>
        public static bool NeedCompressRequestsToWrite(int countOfRequestsToWrite)
        {
            LoadOptions();

            if (0 > s_thresholdOfCompressingRequestsToWrite ||
                s_thresholdOfCompressingRequestsToWrite > countOfRequestsToWrite)
            {
                return false;
            }

            return true;
        }

        #endregion

    }
}
