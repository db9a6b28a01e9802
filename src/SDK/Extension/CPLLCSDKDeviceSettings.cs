/*
 * What a driver tells its host about itself: the kind of device, its UI, the prompts of its
 * configuration, the defaults of its connection items, and its licence.
 */
namespace SOLNOTEC.SDK.Extension
{
    public class CPLLCSDKDeviceSettings
    {
        public bool isExtension;
        public bool isDevice;
        public bool hasActions;
        public bool hasEvents;
        public string licenseKey = string.Empty;
        public string licenseBundle = string.Empty;
        public bool isTesting;
        /// <summary>
        /// Without a UI the configuration prompts are removed.
        /// </summary>
        public bool hasUi = true;
        public string ui = string.Empty;
        public string coverType = string.Empty;
        public string uiTitle = string.Empty;
        public string iconClose = string.Empty;
        public bool promptScreen;
        public bool promptPin;
        public bool promptTileOnly;
        public bool promptClick;
        public bool promptFields;
        public bool promptAuto;
        public bool promptFeedback;
        public bool promptPolling;
        public bool promptIcons;
        public bool defClick;
        public bool defFeedback;
        public bool defHome;
        public bool defRoom;
        public bool defTileOnly;
        /// <summary>
        /// A TCP device gets Host and Port items, and hasPassword a Password item.
        /// </summary>
        public bool isTcp;
        public string defHost = string.Empty;
        public int defPort;
        public bool hasPassword;
        public string defPassword = string.Empty;
    }
}
