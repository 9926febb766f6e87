/*
 * Caches license state in three LData slots: default, extra and status. Each slot is filled by its
 * set method from a store and loaded with the embedded RootCA bytes. Node IDs and serial numbers
 * are read from the extra or status license XML on first successful use. They are kept until
 * clear() runs. The machine's own node strings are computed once on first request and then reused.
 */
using Common.license;
using AgentService.license;

namespace AgentService.license
{
    /** ライセンス情報を保持するオブジェクト */
    internal class LMCache
    {
        /// <summary>
        /// Counts as loaded when either the extra or the default data is loaded; the status data
        /// plays no part here.
        /// </summary>
        public bool isLoad()
        {
            return extraLD.isLoad || defaultLD.isLoad;
        }
        public bool isLoadDefault()
        {
            return defaultLD.isLoad;
        }
        public bool isLoadExtra()
        {
            return extraLD.isLoad;
        }
        public bool isLoadStatus()
        {
            return statusLD.isLoad;
        }

        /// <summary>
        /// Computed on the first call and reused; the value stays until clear() resets it.
        /// </summary>
        public string getSystemNodeId()
        {
            if (systemNodeId == null)
            {
                systemNodeId = Utils.getUniqueNodeString2();
            }
            return systemNodeId;
        }
        /// <summary>
        /// Computed once by a different Utils routine and reused across calls.
        /// </summary>
        public string getSystemNodeId2()
        {
            if (systemNodeId2 == null)
            {
                systemNodeId2 = Utils.getUniqueNodeString3();
            }
            return systemNodeId2;
        }
        public string getSystemNodeIdBySID()
        {
            if (systemNodeIdBySID == null)
            {
                systemNodeIdBySID = Utils.getUniqueNodeStringBySID();
            }
            return systemNodeIdBySID;
        }
        /// <summary>
        /// Returns null while the extra data is not loaded. Once the NODE_ID information property
        /// reads as non-null it is kept; a null read is tried again on the next call.
        /// </summary>
        public string getLicensedNodeId()
        {
            if (licensedNodeId == null && extraLD.isLoad)
            {
                // Looks the property up in the extra license XML under LicenseManager.NS_URI,
                // using the lower-cased Information section name.
                licensedNodeId = Utils.getLicenseProperty(extraLD.licenseXmlDocument, LicenseManager.NS_URI, PropertyType.Information.ToString().ToLower(), PropertyKeys.Info.NODE_ID.ToString(), false);
            }
            return licensedNodeId;
        }
        public string getLicensedSIDBasedNodeId()
        {
            if (licensedSIDBasedNodeId == null && extraLD.isLoad)
            {
                licensedSIDBasedNodeId = Utils.getLicenseProperty(extraLD.licenseXmlDocument, LicenseManager.NS_URI, PropertyType.Information.ToString().ToLower(), PropertyKeys.Info.SID_NODE_ID.ToString(), false);
            }
            return licensedSIDBasedNodeId;
        }
        /// <summary>
        /// Same lazy pattern, reading NODE_ID from the status document instead of the extra one; it
        /// returns null until status data is loaded.
        /// </summary>
        public string getStatusNodeId()
        {
            if (statusNodeId == null && statusLD.isLoad)
            {
                statusNodeId = Utils.getLicenseProperty(statusLD.licenseXmlDocument, LicenseManager.NS_URI, PropertyType.Information.ToString().ToLower(), PropertyKeys.Info.NODE_ID.ToString(), false);
            }
            return statusNodeId;
        }
        /// <summary>
        /// Reads PRODUCT_NUMBER from the extra document and keeps it after the first non-null read.
        /// </summary>
        public string getLicensedSerialNumber()
        {
            if (licensedSerialNumber == null && extraLD.isLoad)
            {
                licensedSerialNumber = Utils.getLicenseProperty(extraLD.licenseXmlDocument, LicenseManager.NS_URI, PropertyType.Information.ToString().ToLower(), PropertyKeys.Info.PRODUCT_NUMBER.ToString(), false);
            }
            return licensedSerialNumber;
        }
        public string getStatusSerialNumber()
        {
            if (statusSerialNumber == null && statusLD.isLoad)
            {
                statusSerialNumber = Utils.getLicenseProperty(statusLD.licenseXmlDocument, LicenseManager.NS_URI, PropertyType.Information.ToString().ToLower(), PropertyKeys.Info.PRODUCT_NUMBER.ToString(), false);
            }
            return statusSerialNumber;
        }

        public LData getDefaultLData()
        {
            return defaultLD;
        }
        public LData getExtraLData()
        {
            return extraLD;
        }
        public LData getStatusLData()
        {
            return statusLD;
        }
        /// <summary>
        /// Clearing first drops the previous load, and the store is set before Utils.loadData
        /// receives defaultLD with the embedded RootCA bytes. Cached IDs and serial numbers from
        /// earlier loads are not reset here; only clear() does that.
        /// </summary>
        public void setDefault(ILicenseStore store)
        {
            defaultLD.clear();
            defaultLD.licenseStore = store;
            Utils.loadData(Properties.Resources.RootCA, defaultLD);
        }
        /// <summary>
        /// Same steps as setDefault, for the extra data that the licensed node IDs and serial
        /// number are read from.
        /// </summary>
        public void setExtra(ILicenseStore store)
        {
            extraLD.clear();
            extraLD.licenseStore = store;
            Utils.loadData(Properties.Resources.RootCA, extraLD);
        }
        /// <summary>
        /// Same steps, for the status data behind getStatusNodeId and getStatusSerialNumber.
        /// </summary>
        public void setStatus(ILicenseStore store)
        {
            statusLD.clear();
            statusLD.licenseStore = store;
            Utils.loadData(Properties.Resources.RootCA, statusLD);
        }
        // フィールド
        private string systemNodeId;
        private string systemNodeId2;
        private string systemNodeIdBySID;
        private string licensedNodeId;
        private string licensedSIDBasedNodeId;
        private string statusNodeId;
        private string licensedSerialNumber;
        private string statusSerialNumber;
        /// <summary>
        /// The three LData objects are created once in the constructor and reused. The set and
        /// clear methods change their contents rather than replace them.
        /// </summary>
        private LData defaultLD;
        private LData extraLD;
        private LData statusLD;

        // 内部クラス・メソッド
        internal LMCache()
        {
            // The LData objects must exist before clear() runs, since clear() calls clear on each
            // of them.
            defaultLD = new LData();
            extraLD = new LData();
            statusLD = new LData();
            clear();
        }
        public void clear()
        {
            defaultLD.clear();
            extraLD.clear();
            statusLD.clear();
            // Nulling these makes the lazy getters read their values again on the next call.
            systemNodeId = null;
            licensedNodeId = null;
            licensedSIDBasedNodeId = null;
            licensedSerialNumber = null;
            statusNodeId = null;
            statusSerialNumber = null;
        }
    }
}
