/*
 * Wraps the application's IsolatedStorageSettings dictionary in typed properties, each bound to a
 * private string key and a default value. Every getter goes through GetValueOrDefault, which
 * returns the stored object cast to the requested type, or the default when the key is absent.
 * Setters go through AddOrUpdateValue and then call Save at once, so each change is written to
 * storage. The two exceptions are the device id and the auth code. Callers see these two as
 * strings, but they are stored as UTF-8 bytes passed through ProtectedData, and their private
 * byte-array setters do not save. The constructor obtains the settings store once, and every
 * member shares it.
 */
using System.IO.IsolatedStorage;
using System;
using System.Windows;
using Elvelix.Utilities;
using Elvelix.Resources;
using System.Collections.Generic;
using System.Text;
using System.Security.Cryptography;
using Nokia.Browsing.Services.Controls.Elvelix;
using Nokia.Browsing.Services.Controls.Elvelix.Nwt;

namespace Elvelix
{
    /// <summary>
    /// Class for getting, setting, and making changes to persistent settings.
    /// Persistent setting values are stored in Isolated Storage.
    /// </summary>
    public class Settings
    {
        //
        //
        // Begin publicly visible methods and setting properties.
        //
        //
        #region publicSettings
        public StartpageUpdater startpageUpdate;
        /// <summary>
        /// These public fields, together with startpageUpdate above, live only in memory. Nothing
        /// in this class reads them from or writes them to isolated storage, so each new Settings
        /// instance starts them at their initializer or default values.
        /// </summary>
        public SecureTokenUpdater secureTokenUpdater;
        public bool checkForOTAStartpageUpdates = true;
        public bool StartPageUpdateTimerIsOn = false;

        //if you add a setting, don't forget to add an entry to app.xaml.cs
        //under LoadPersistentSettings method. No need to write code in the next region

        /// <summary>
        /// gets or sets whether this is the first instance of Elvelix running on the device.
        /// </summary>
        public bool IsFirstRun
        {
            // Returns IsFirstRunSettingDefault (true) until something assigns the property. A
            // fresh install therefore reads true, and the IsFirstRunSetting key is only created on
            // the first assignment.
            get
            {
                return GetValueOrDefault<bool>(IsFirstRunSettingKeyName, IsFirstRunSettingDefault);
            }
            set
            {
                // AddOrUpdateValue only changes the in-memory dictionary. The Save right after it
                // is what writes the change to isolated storage. Every public setter here follows
                // this pair except AcaDeviceId and WindowsLiveAuthCode.
                AddOrUpdateValue(IsFirstRunSettingKeyName, value);
                Save();
            }
        }

        /// <summary>
        /// gets or sets whether magazine DB has been migrated
        /// </summary>
        public bool IsMagazineDBMigrated
        {
            get
            {
                // Reads false until a value is stored, so a device with no record of this flag
                // counts as not migrated.
                return GetValueOrDefault<bool>(IsMagazineDBMigratedSettingKeyName, IsMagazineDBMigratedSettingDefault);
            }
            set
            {
                AddOrUpdateValue(IsMagazineDBMigratedSettingKeyName, value);
                Save();
            }
        }

        /// <summary>
        /// gets or sets whether the user has accepted the end user license agreement.
        /// </summary>
        public bool UserHasAcceptedEULA
        {
            get
            {
                // Defaults to false, so acceptance must be stored explicitly before this reads
                // true.
                return GetValueOrDefault<bool>(UserHasAcceptedEULASettingKeyName, UserHasAcceptedEULASettingDefault);
            }
            set
            {
                AddOrUpdateValue(UserHasAcceptedEULASettingKeyName, value);
                Save();
            }
        }

        /// <summary>
        /// gets or sets whether the user has completed the first run tips experience.
        /// </summary>
        public bool FirstTimeTipsViewComplete
        {
            get
            {
                // Defaults to false until the flag is first stored.
                return GetValueOrDefault<bool>(FirstTimeTipsViewCompleteSettingKeyName, FirstTimeTipsViewCompleteSettingDefault);
            }
            set
            {
                AddOrUpdateValue(FirstTimeTipsViewCompleteSettingKeyName, value);
                Save();
            }
        }

        /// <summary>
        /// gets or sets whether full screen mode is enabled.
        /// </summary>
        public bool FullScreenEnable
        {
            get
            {
                // Defaults to true, so full screen is on unless false has been stored under
                // FullscreenEnableSetting.
                return GetValueOrDefault<bool>(FullscreenEnableSettingKeyName, FullscreenEnableSettingDefault);
            }
            set
            {
                AddOrUpdateValue(FullscreenEnableSettingKeyName, value);
                Save();
            }
        }

        /// <summary>
        /// setting to display memory in top right of browser screen.
        /// </summary>
        public bool DisplayMemCounters
        {
            get
            {
                // The key string is "MemCounterSetting", which differs from the property name.
                // That string, not the name, is what must stay stable for stored values to be
                // found.
                return GetValueOrDefault<bool>(DisplayMemoryCounterSettingKeyName, DisplayMemCounterSettingDefault);
            }
            set
            {
                AddOrUpdateValue(DisplayMemoryCounterSettingKeyName, value);
                Save();
            }
        }

        /// <summary>
        /// gets or sets whether user has enabled watson.
        /// </summary>
        public bool EnableWatson
        {
            get
            {
                // Stored under "WatsonSetting" with default false. It is independent of
                // OptInImprovementProgram, which has its own key and defaults to true.
                return GetValueOrDefault<bool>(EnableWatsonSettingKeyName, EnableWatsonSettingDefault);
            }
            set
            {
                AddOrUpdateValue(EnableWatsonSettingKeyName, value);
                Save();
            }
        }

        /// <summary>
        /// gets or sets whether the user has registered the device as a test device.
        /// </summary>
        public bool IsTestDevice
        {
            get
            {
                // Stored under "TestDeviceSetting" and defaults to false.
                return GetValueOrDefault<bool>(TestDeviceKeyName, TestDeviceSettingDefault);
            }
            set
            {
                AddOrUpdateValue(TestDeviceKeyName, value);
                Save();
            }
        }

        /// <summary>
        /// gets or sets whether the user has enabled or disabled the RSS toast.
        /// </summary>
        public bool EnableRssToast
        {
            get
            {
                // Defaults to true until the user's choice is stored.
                return GetValueOrDefault<bool>(EnableRssToastSettingKeyName, EnableRssToastSettingDefault);
            }
            set
            {
                AddOrUpdateValue(EnableRssToastSettingKeyName, value);
                Save();
            }
        }

        /// <summary>
        /// gets or sets whether the user wants to precache latest magazine news
        /// </summary>
        public bool EnableRssWifiPrecache
        {
            get
            {
                // Defaults to true, so precaching counts as enabled on a fresh install.
                return GetValueOrDefault<bool>(EnableRssWifiPrecacheSettingKeyName, EnableRssWifiPrecacheSettingDefault);
            }
            set
            {
                AddOrUpdateValue(EnableRssWifiPrecacheSettingKeyName, value);
                Save();
            }
        }

        /// <summary>
        /// gets or sets whether the magazine timestamp should be displayed
        /// </summary>
        public bool EnableMagazineTimestampDisplay
        {
            get
            {
                // Defaults to false, so the timestamp stays hidden until true is stored.
                return GetValueOrDefault<bool>(EnableMagazineTimestampDisplayKeyName, EnableMagazineTimestampDisplaySettingDefault);
            }
            set
            {
                AddOrUpdateValue(EnableMagazineTimestampDisplayKeyName, value);
                Save();
            }
        }

        /// <summary>
        /// gets or sets whether the data savings tile to be displayed
        /// </summary>
        public bool DisplayDataSavingsTile
        {
            get
            {
                // The persisted key is "EnableTheDisplayOfTheQuickLinksDataSavingsTile", and the
                // default is true.
                return GetValueOrDefault<bool>(DisplayDataSavingsTileKeyName, DisplayDataSavingsTileDefault);
            }
            set
            {
                AddOrUpdateValue(DisplayDataSavingsTileKeyName, value);
                Save();
            }
        }

        /// <summary>
        /// Gets or sets the clients WATSON(telemetry) settings
        /// </summary>
        public bool OptInImprovementProgram
        {
            get
            {
                // Uses key "OptInImprovementProgram" with default true. It is separate from the
                // EnableWatson setting.
                return GetValueOrDefault<bool>(OptInImprovementProgramSettingKeyName, OptInImprovementProgramSettingDefault);
            }
            set
            {
                AddOrUpdateValue(OptInImprovementProgramSettingKeyName, value);
                Save();
            }
        }

        /// <summary>
        /// displays the magazine pivot tip that shows the caching and WiFi precache status
        /// </summary>
        public bool ShowMagazinePivotTip
        {
            get
            {
                // Defaults to true until false is stored.
                return GetValueOrDefault<bool>(ShowMagazinePivotTipKeyName, ShowMagazinePivotTipDefault);
            }
            set
            {
                AddOrUpdateValue(ShowMagazinePivotTipKeyName, value);
                Save();
            }
        }

        // acahost name.
        public string AcaHostName
        {
            get
            {
                // Only key presence is checked. If null is assigned, the key still exists and the
                // getter returns null rather than AcaHostNameSettingDefault.
                return GetValueOrDefault<string>(AcaHostNameSettingKeyName, AcaHostNameSettingDefault);
            }
            set
            {
                AddOrUpdateValue(AcaHostNameSettingKeyName, value);
                Save();
            }
        }

        // acarequestport.
        public int AcaRequestPort
        {
            get
            {
                // The port is stored as a boxed int, so it must be read back as int. Defaults to
                // 80.
                return GetValueOrDefault<int>(AcaRequestPortSettingKeyName, AcaRequestPortSettingDefault);
            }
            set
            {
                AddOrUpdateValue(AcaRequestPortSettingKeyName, value);
                Save();
            }
        }

        // acasecurerequestport.
        public int AcaSecureRequestPort
        {
            get
            {
                // Defaults to 443. It is stored separately from AcaRequestPort; neither value is
                // derived from the other.
                return GetValueOrDefault<int>(AcaSecureRequestPortSettingKeyName, AcaSecureRequestPortSettingDefault);
            }
            set
            {
                AddOrUpdateValue(AcaSecureRequestPortSettingKeyName, value);
                Save();
            }
        }

        /// <summary>
        /// A string view over AcaDeviceIdByteArray. Reads decode the decrypted bytes as UTF-8, and
        /// writes encode the string to UTF-8 before encryption.
        /// </summary>
        public string AcaDeviceId
        {
            get
            {
                // Each mention of AcaDeviceIdByteArray runs its getter again, which reads and
                // decrypts the stored bytes each time. When nothing is stored, the length is 0 and
                // the empty string is returned.
                if (AcaDeviceIdByteArray.Length > 0)
                {
                    return Encoding.UTF8.GetString(AcaDeviceIdByteArray, 0, AcaDeviceIdByteArray.Length);
                }
                return "";
            }
            set
            {
                // Encoding.UTF8.GetBytes throws ArgumentNullException for null, so null cannot be
                // assigned. The private setter it calls does not save, so the new value reaches
                // disk only at the next Save call.
                AcaDeviceIdByteArray = Encoding.UTF8.GetBytes(value);
            }
        }

        // acadeviceid.
        private byte[] AcaDeviceIdByteArray
        {
            get
            {
                // The empty array default stands for "not stored". A stored empty array takes the
                // same path and is returned without calling Unprotect.
                byte[] encryptedValue = GetValueOrDefault<byte[]>(AcaDeviceIdSettingKeyName, new byte[0] { });
                if (encryptedValue.Length == 0)
                {
                    return new byte[0] { };
                }                
                // Returns the bytes that were passed to encryptValue when the value was set. If
                // ProtectedData.Unprotect cannot decrypt them, it throws CryptographicException,
                // which propagates out of AcaDeviceId.
                return decryptValue(encryptedValue);
            }
            set
            {
                // Only the output of encryptValue is stored under AcaDeviceIdSetting, so that
                // entry holds protected bytes rather than text.
                byte[] encryptedValue = encryptValue(value);
                // There is no Save here. The encrypted bytes stay in the in-memory store until
                // some later Save, such as the one made by any other public setter.
                AddOrUpdateValue(AcaDeviceIdSettingKeyName, encryptedValue);
            }
        }

        // acadevicekey.
        public string AcaDeviceKey
        {
            get
            {
                // Unlike AcaDeviceId, this value is stored as a plain string without
                // ProtectedData. It defaults to AcaDeviceKeySettingDefault.
                return GetValueOrDefault<string>(AcaDeviceKeySettingKeyName, AcaDeviceKeySettingDefault);
            }
            set
            {
                AddOrUpdateValue(AcaDeviceKeySettingKeyName, value);
                Save();
            }
        }

        // acadeviceutc.
        public long AcaDeviceUTC
        {
            get
            {
                // Stored boxed as long, so it must be read as long. Reading it with
                // GetValueOrDefault<int> would throw InvalidCastException at the unboxing cast.
                // Defaults to 0.
                return GetValueOrDefault<long>(AcaDeviceUTCSettingKeyName, AcaDeviceUTCSettingDefault);
            }
            set
            {
                AddOrUpdateValue(AcaDeviceUTCSettingKeyName, value);
                Save();
            }
        }

        // acadeviceoffset.
        public long AcaDeviceOffset
        {
            get
            {
                // A long that defaults to 0 until a value is stored.
                return GetValueOrDefault<long>(AcaDeviceOffsetSettingKeyName, AcaDeviceOffsetSettingDefault);
            }
            set
            {
                AddOrUpdateValue(AcaDeviceOffsetSettingKeyName, value);
                Save();
            }
        }

        public int AcaImageQuality
        {
            get
            {
                // The default 4 is one of the keys of IMAGE_QUALITY_DICTONARY (0, 4, 6, 8) and
                // maps to the low-quality label. The getter does not check that a stored value is
                // one of those keys.
                return GetValueOrDefault<int>(AcaImageQualitySettingKeyName, AcaImageQualitySettingDefault);
            }
            set
            {
                AddOrUpdateValue(AcaImageQualitySettingKeyName, value);
                Save();
            }
        }

        public string AcaContentDeliveryType
        {
            get
            {
                // The default "xhtml" matches the only key of ACA_CONTENT_DELIVERY_TYPE_DICTONARY,
                // whose display text is "XHTML".
                return GetValueOrDefault<string>(AcaContentDeliveryTypeSettingKeyName, AcaContentDeliveryTypeSettingDefault);
            }
            set
            {
                AddOrUpdateValue(AcaContentDeliveryTypeSettingKeyName, value);
                Save();
            }
        }

        public bool InjectTimingData
        {
            get
            {
                // Defaults to false.
                return GetValueOrDefault<bool>(InjectTimingDataSettingKeyName, InjectTimingDataSettingDefault);
            }
            set
            {
                AddOrUpdateValue(InjectTimingDataSettingKeyName, value);
                Save();
            }
        }

        // stage of OTA update
        public string OTAStartpageState
        {
            get
            {
                // A free-form string that defaults to "not started". This class does not restrict
                // which state strings can be stored.
                return GetValueOrDefault<string>(OTAStartpageStateKeyName, OTAStartpageStateSettingDefault);
            }
            set
            {
                AddOrUpdateValue(OTAStartpageStateKeyName, value);
                Save();
            }
        }

        public bool OTAStartpageUpdateCompleted
        {
            get
            {
                // Defaults to false until true is stored.
                return GetValueOrDefault<bool>(OTAStartpageUpdateCompletedKeyName, OTAStartpageUpdateCompletedDefault);
            }
            set
            {
                AddOrUpdateValue(OTAStartpageUpdateCompletedKeyName, value);
                Save();
            }
        }

        public bool OTAStartpageEnableUpdate
        {
            get
            {
                // A persisted setting that defaults to true. The checkForOTAStartpageUpdates field
                // above is separate and is not persisted.
                return GetValueOrDefault<bool>(OTAStartpageEnableUpdateKeyName, OTAStartpageEnableUpdateSettingDefault);
            }
            set
            {
                AddOrUpdateValue(OTAStartpageEnableUpdateKeyName, value);
                Save();
            }
        }

        public long OTAStartpageSize
        {
            get
            {
                // The default -1 is a literal here rather than a named constant. Any stored size
                // replaces it.
                return GetValueOrDefault<long>(OTAStartpageSizeKeyName, -1);
            }
            set
            {
                AddOrUpdateValue(OTAStartpageSizeKeyName, value);
                Save();
            }
        }

        // waspHostName.
        public string WaspHostName
        {
            get
            {
                // Kept under its own key, separate from AcaHostName, with its own default.
                return GetValueOrDefault<string>(WaspHostNameSettingKeyName, WaspHostNameSettingDefault);
            }
            set
            {
                AddOrUpdateValue(WaspHostNameSettingKeyName, value);
                Save();
            }
        }

        public int WaspRequestPort
        {
            get
            {
                // Defaults to 80, independently of AcaRequestPort.
                return GetValueOrDefault<int>(WaspRequestPortSettingKeyName, WaspRequestPortSettingDefault);
            }
            set
            {
                AddOrUpdateValue(WaspRequestPortSettingKeyName, value);
                Save();
            }
        }

        public int WaspSecureRequestPort
        {
            get
            {
                // Defaults to 443, independently of AcaSecureRequestPort.
                return GetValueOrDefault<int>(WaspSecureRequestPortSettingKeyName, WaspSecureRequestPortSettingDefault);
            }
            set
            {
                AddOrUpdateValue(WaspSecureRequestPortSettingKeyName, value);
                Save();
            }
        }

        /// <summary>
        /// Works like AcaDeviceId. The string is UTF-8 encoded, protected with ProtectedData, and
        /// stored as bytes; it is decoded back only when the stored array is non-empty.
        /// </summary>
        public string WindowsLiveAuthCode
        {
            get
            {
                // Each reference to WindowsLiveAuthCodeByteArray reads and decrypts the stored
                // entry again.
                if (WindowsLiveAuthCodeByteArray.Length > 0)
                {
                    return Encoding.UTF8.GetString(WindowsLiveAuthCodeByteArray, 0, WindowsLiveAuthCodeByteArray.Length);
                }
                return "";
            }
            set
            {
                // Assigning null throws in Encoding.UTF8.GetBytes. As with AcaDeviceId, the value
                // is persisted only at the next Save.
                WindowsLiveAuthCodeByteArray = Encoding.UTF8.GetBytes(value);
            }
        }

        private byte[] WindowsLiveAuthCodeByteArray
        {
            get
            {
                // An empty byte array means nothing is stored, and the getter skips decryption in
                // that case.
                byte[] encryptedValue = GetValueOrDefault<byte[]>(WindowsLiveAuthCodeSettingKeyName, new byte[0] { });
                if (encryptedValue.Length == 0)
                {
                    return new byte[0] { };
                }
                return decryptValue(encryptedValue);
            }
            set
            {
                // Only the protected bytes are placed under WindowsLiveAuthCodeSetting, and no
                // Save follows.
                byte[] encryptedValue = encryptValue(value);
                AddOrUpdateValue(WindowsLiveAuthCodeSettingKeyName, encryptedValue);
            }
        }

        public bool IsLowMemDevice
        {
            get
            {
                // Defaults to false.
                return GetValueOrDefault<bool>(IsLowMemDeviceSettingKeyName, IsLowMemDeviceSettingDefault);
            }
            set
            {
                AddOrUpdateValue(IsLowMemDeviceSettingKeyName, value);
                Save();
            }
        }

        //data savings setting keys

        public long ds_ContentServerCellularDataSent
        {
            get
            {
                // The data-savings counters below default to the literal 0 and simply store
                // whatever total is assigned. To add an amount, a caller reads, adds and assigns
                // back, and each assignment triggers a full Save.
                return GetValueOrDefault<long>(ContentServerCellularDataSentKeyName, 0);
            }
            set
            {
                AddOrUpdateValue(ContentServerCellularDataSentKeyName, value);
                Save();
            }
        }        
        
        public long ds_ContentServerWifiDataSent
        {
            get
            {
                return GetValueOrDefault<long>(ContentServerWifiDataSentKeyName, 0);
            }
            set
            {
                AddOrUpdateValue(ContentServerWifiDataSentKeyName, value);
                Save();
            }
        }        
           
        
        public long ds_TotalCellularDataUsed
        {
            get
            {
                // Stored under "TotalWirelessDataUsedSetting", although the property and constant
                // names say Cellular.
                return GetValueOrDefault<long>(TotalCellularDataUsedSettingKeyName, 0);
            }
            set
            {
                AddOrUpdateValue(TotalCellularDataUsedSettingKeyName, value);
                Save();
            }
        }

        public long ds_TotalWifiDataUsed
        {
            get
            {
                return GetValueOrDefault<long>(TotalWifiDataUsedSettingKeyName, 0);
            }
            set
            {
                AddOrUpdateValue(TotalWifiDataUsedSettingKeyName, value);
                Save();
            }
        }


        public long ds_TotalSkydriveDataUsed
        {
            get
            {
                // A long total that defaults to 0, with the same read-add-assign pattern as the
                // other counters.
                return GetValueOrDefault<long>(TotalSkydriveDataUsedSettingKeyName, 0);
            }
            set
            {
                AddOrUpdateValue(TotalSkydriveDataUsedSettingKeyName, value);
                Save();
            }
        }

        public long ds_ContentServerSkydriveDataSent
        {
            get
            {
                // Uses the constant ContentServerTotalSkydriveDataSentKeyName, whose key string is
                // "ContentServerTotalSkydriveDataSentSetting".
                return GetValueOrDefault<long>(ContentServerTotalSkydriveDataSentKeyName, 0);
            }
            set
            {
                AddOrUpdateValue(ContentServerTotalSkydriveDataSentKeyName, value);
                Save();
            }
        }

        public long ds_TotalSmartTextDataUsed
        {
            get
            {
                return GetValueOrDefault<long>(TotalSmartTextDataUsedSettingKeyName, 0);
            }
            set
            {
                AddOrUpdateValue(TotalSmartTextDataUsedSettingKeyName, value);
                Save();
            }
        }

        public long ds_TotalTranslateDataUsed
        {
            get
            {
                return GetValueOrDefault<long>(TotalTranslateDataUsedSettingKeyName, 0);
            }
            set
            {
                AddOrUpdateValue(TotalTranslateDataUsedSettingKeyName, value);
                Save();
            }
        }

        public long ds_TotalMagazineDataUsed
        {
            get
            {
                return GetValueOrDefault<long>(TotalMagazineDataUsedSettingKeyName, 0);
            }
            set
            {
                AddOrUpdateValue(TotalMagazineDataUsedSettingKeyName, value);
                Save();
            }
        }

        public int ds_PecentSaved
        {
            get
            {
                // Unlike the other ds_ values this is an int, so it must be read and written as
                // int to avoid an InvalidCastException at the unboxing cast.
                return GetValueOrDefault<int>(SavingsPercentageSettingKeyName, 0);
            }
            set
            {
                AddOrUpdateValue(SavingsPercentageSettingKeyName, value);
                Save();
            }
        }

        public long ds_TotalImageDownloadDataUsed
        {
            get
            {
                // A long that defaults to 0, like the other counters.
                return GetValueOrDefault<long>(TotalImageDownloadDataUsedSettingKeyName, 0);
            }
            set
            {
                AddOrUpdateValue(TotalImageDownloadDataUsedSettingKeyName, value);
                Save();
            }
        }

        /// <summary>
        /// Stores the value (in minutes) of the delay timer for magazine batch caching
        /// </summary>
        public int mc_CacheTimerValue
        {
            get
            {
                // Defaults to MagazineCachingTimerSettingDefault, 30 minutes.
                return GetValueOrDefault<int>(MagazineCachingTimerKeyname, MagazineCachingTimerSettingDefault);
            }
            set
            {
                AddOrUpdateValue(MagazineCachingTimerKeyname, value);
                Save();
            }
        }

        /// <summary>
        /// Stores the value (in minutes) of the delay timer for magazine pre cachin in WiFi
        /// </summary>
        public int mc_WiFiPrecacheTimerValue
        {
            get
            {
                // Defaults to MagazineWiFiPrecachingTimerSettingDefault, 20 minutes.
                return GetValueOrDefault<int>(MagazineWiFiPrecachingTimerKeyname, MagazineWiFiPrecachingTimerSettingDefault);
            }
            set
            {
                AddOrUpdateValue(MagazineWiFiPrecachingTimerKeyname, value);
                Save();
            }
        }

        // image quality setting.
        public Dictionary<int, string> IMAGE_QUALITY_DICTONARY = new Dictionary<int, string>()
        {
            {0, Labels.ImageQualityOffLabel},
            {4, Labels.ImageQualityLowLabel},
            {6, Labels.ImageQualityMediumLabel},
            {8, Labels.ImageQualityHighLabel},
        };

        // acacontentdeliverytype
        public Dictionary<string, string> ACA_CONTENT_DELIVERY_TYPE_DICTONARY = new Dictionary<string, string>()
        {
            {"xhtml", "XHTML"}
        };

        /// <summary>
        /// A field created with the name string each time a Settings is constructed. It is not one
        /// of the key-backed properties.
        /// </summary>
        public BWList magazineDomainBlackList = new BWList("magazine-domain-blacklist");

        #endregion
        //
        //
        // Begin private methods and setting related constants.
        //
        //

        //if you add a setting, don't forget to add an entry to app.xaml.cs
        //under LoadPersistentSettings method. No need to write code in this region
        #region privateSettingAndKeysAndMethods

        private System.IO.IsolatedStorage.IsolatedStorageSettings isolatedStore;

        /// <summary>
        /// IsolatedStorageSettings.ApplicationSettings returns the application's single settings
        /// instance. Every Settings object therefore works on the same store and sees values
        /// written through any other instance.
        /// </summary>
        public Settings()
        {
            try
            {
                isolatedStore = System.IO.IsolatedStorage.IsolatedStorageSettings.ApplicationSettings;
            }
            catch (System.Exception)
            {
            }
        }

        /// <summary>
        /// Returns true when the key was added or its stored object was replaced. Both operands of
        /// != are typed object, so the comparison is by reference. For example, assigning 5 over a
        /// stored 5 boxes a new object, so the entry is replaced and true is returned.
        /// </summary>
        public bool AddOrUpdateValue(string key, Object value)
        {
            var valueChanged = false;

            if (isolatedStore.Contains(key))
            {
                if (isolatedStore[key] != value)
                {
                    isolatedStore[key] = value;
                    valueChanged = true;
                }
            }
            else
            {
                // Add is used only for keys that are not yet present, which is why the Contains
                // check comes first.
                isolatedStore.Add(key, value);
                valueChanged = true;
            }

            return valueChanged;
        }

        /// <summary>
        /// Presence of the key decides the result, not its value, so a stored entry is returned
        /// even if it equals the default. For value types the cast is an unboxing, so valueType
        /// must match the stored type exactly.
        /// </summary>
        public valueType GetValueOrDefault<valueType>(string key, valueType defaultValue)
        {
            valueType value;

            if (isolatedStore.Contains(key))
            {
                value = (valueType)isolatedStore[key];
            }
            else
            {
                value = defaultValue;
            }

            return value;
        }

        /// <summary>
        /// Writes the whole in-memory dictionary to isolated storage. Any exception from
        /// IsolatedStorageSettings.Save is caught and dropped, so a failed write leaves the change
        /// in memory only, with no signal to the caller.
        /// </summary>
        public void Save()
        {
            try
            {
                isolatedStore.Save();
            }
            catch (System.Exception)
            {
            }
        }

        // name of key used to track whether this is the first run.
        private const string IsFirstRunSettingKeyName = "IsFirstRunSetting";
        /// <summary>
        /// The string values, not the constant names, are what get persisted. Changing a string
        /// makes values stored under the old key unreachable, and the getter falls back to its
        /// default.
        /// </summary>
        private const string UserHasAcceptedEULASettingKeyName = "UserHasAcceptedEULASetting";
        private const string IsLowMemDeviceSettingKeyName = "IsLowMemDeviceSetting";
        private const string FirstTimeTipsViewCompleteSettingKeyName = "FirstTimeTipsViewCompleteSetting";
        private const string IsMagazineDBMigratedSettingKeyName = "IsMagazineDBMigratedSetting";

        // name of keys used to store ACA values.
        private const string AcaHostNameSettingKeyName = "AcaHostNameSetting";
        private const string AcaRequestPortSettingKeyName = "AcaRequestPortSetting";
        private const string AcaSecureRequestPortSettingKeyName = "AcaSecureRequestPortSetting";
        /// <summary>
        /// This key holds a protected byte array, not a string.
        /// </summary>
        private const string AcaDeviceIdSettingKeyName = "AcaDeviceIdSetting";
        private const string AcaDeviceKeySettingKeyName = "AcaDeviceKeySetting";
        private const string AcaDeviceUTCSettingKeyName = "AcaDeviceUTCSetting";
        private const string AcaDeviceOffsetSettingKeyName = "AcaDeviceOffsetSetting";
        private const string AcaImageQualitySettingKeyName = "AcaImageQualitySetting";
        private const string AcaContentDeliveryTypeSettingKeyName = "AcaContentDeliveryTypeSetting";
        private const string WaspHostNameSettingKeyName = "WaspHostNameSetting";        
        private const string WaspRequestPortSettingKeyName = "WaspRequestPortSetting";
        private const string WaspSecureRequestPortSettingKeyName = "WaspSecureRequestPortSetting";
        private const string OTAStartpageEnableUpdateKeyName = "OTAStartpageEnableUpdateSetting";
        /// <summary>
        /// The stored key uses "StartPage" with a capital P, unlike the constant name and the other
        /// OTA keys. The string as written is the one that must stay stable.
        /// </summary>
        private const string OTAStartpageUpdateCompletedKeyName = "OTAStartPageUpdateCompletedSetting";
        private const string OTAStartpageSizeKeyName = "OTAStartpageSizeSetting";
        private const string OTAStartpageStateKeyName = "OTAStartpageStateSetting";
        /// <summary>
        /// Like AcaDeviceIdSetting, this key holds protected bytes.
        /// </summary>
        private const string WindowsLiveAuthCodeSettingKeyName = "WindowsLiveAuthCodeSetting";

        private const string FullscreenEnableSettingKeyName = "FullscreenEnableSetting";

        private const string InjectTimingDataSettingKeyName = "InjectTimingDataSetting";
        private const string TestDeviceKeyName = "TestDeviceSetting";
        /// <summary>
        /// The key string "MemCounterSetting" is shorter than its constant name.
        /// </summary>
        private const string DisplayMemoryCounterSettingKeyName = "MemCounterSetting";
        private const string EnableWatsonSettingKeyName = "WatsonSetting";
        private const string EnableRssToastSettingKeyName = "EnableRssToastSetting";
        private const string EnableRssWifiPrecacheSettingKeyName = "EnableRssWifiPrecacheSetting";
        private const string OptInImprovementProgramSettingKeyName = "OptInImprovementProgram";
        private const string ShowMagazinePivotTipKeyName = "ShowMagazinePivotTip";
        private const string EnableMagazineTimestampDisplayKeyName = "EnableMagazineTimestampDisplaySetting";
        /// <summary>
        /// The persisted key string is much longer than the property name DisplayDataSavingsTile.
        /// </summary>
        private const string DisplayDataSavingsTileKeyName = "EnableTheDisplayOfTheQuickLinksDataSavingsTile";
        // names of setting defaults.
        private const bool IsFirstRunSettingDefault = true;
        /// <summary>
        /// Defaults apply only while a key is absent. Once a setter stores a value, the stored
        /// value always wins, even when it equals the default.
        /// </summary>
        private const bool UserHasAcceptedEULASettingDefault = false;
        private const bool IsLowMemDeviceSettingDefault = false;
        private const bool FirstTimeTipsViewCompleteSettingDefault = false;
        private const bool TestDeviceSettingDefault = false;
        private const bool IsMagazineDBMigratedSettingDefault = false;
        private const bool EnableRssToastSettingDefault = true;
        private const bool EnableRssWifiPrecacheSettingDefault = true;
        private const bool EnableMagazineTimestampDisplaySettingDefault = false;
        private const bool OptInImprovementProgramSettingDefault = true;
        private const bool ShowMagazinePivotTipDefault = true;
        private const bool DisplayDataSavingsTileDefault = true;

        // data savings setting keys
        private const string ContentServerTotalSkydriveDataSentKeyName = "ContentServerTotalSkydriveDataSentSetting";
        private const string ContentServerCellularDataSentKeyName = "ContentServerCellularDataSentSetting";
        private const string ContentServerWifiDataSentKeyName = "ContentServerWifiDataSentSetting";      
        /// <summary>
        /// The persisted string says "Wireless" while the constant says Cellular.
        /// </summary>
        private const string TotalCellularDataUsedSettingKeyName = "TotalWirelessDataUsedSetting";
        private const string TotalWifiDataUsedSettingKeyName = "TotalWifiDataUsedSetting";        
        private const string TotalSmartTextDataUsedSettingKeyName = "TotalSmartTextDataUsedSetting";
        private const string TotalSkydriveDataUsedSettingKeyName = "TotalSkydriveDataUsedSetting";
        private const string TotalTranslateDataUsedSettingKeyName = "TotalTranslateDataUsedSetting";
        private const string TotalMagazineDataUsedSettingKeyName = "TotalMagazineDataUsedSetting";
        private const string TotalImageDownloadDataUsedSettingKeyName = "TotalImageDownloadDataUsedSetting";

        /// <summary>
        /// The value stored under this key is an int.
        /// </summary>
        private const string SavingsPercentageSettingKeyName = "SavingsPercentageSetting";

        /// <summary>
        /// Stores the value (in minutes) of the delay timer for magazine batch caching
        /// </summary>
        private const string MagazineCachingTimerKeyname = "MagazineCachingTimerSetting";
        /// <summary>
        /// In minutes, per the property's summary.
        /// </summary>
        private const int MagazineCachingTimerSettingDefault = 30;

        /// <summary>
        /// Stores the value (in minutes) of the delay timer for magazine pre cachin in WiFi
        /// </summary>
        private const string MagazineWiFiPrecachingTimerKeyname = "MagazineWiFiPrecachingTimerSetting";
        /// <summary>
        /// In minutes, per the property's summary.
        /// </summary>
        private const int MagazineWiFiPrecachingTimerSettingDefault = 20;

        // names of setting defaults.
        private const string AcaHostNameSettingDefault = "wp.browser.example";
        private const int AcaRequestPortSettingDefault = 80;
        private const int AcaSecureRequestPortSettingDefault = 443;
        private const string AcaDeviceIdSettingDefault = "";
        private const string AcaDeviceKeySettingDefault = "";
        private const long AcaDeviceUTCSettingDefault = 0;
        private const long AcaDeviceOffsetSettingDefault = 0;
        /// <summary>
        /// 4 is one of the image-quality keys 0, 4, 6 and 8.
        /// </summary>
        private const int AcaImageQualitySettingDefault = 4;
        /// <summary>
        /// Matches the key in ACA_CONTENT_DELIVERY_TYPE_DICTONARY.
        /// </summary>
        private const string AcaContentDeliveryTypeSettingDefault = "xhtml";
        private const string WaspHostNameSettingDefault = "wasp.wp.browser.example";
        private const int WaspRequestPortSettingDefault = 80;
        private const int WaspSecureRequestPortSettingDefault = 443;

        private const bool EnableWatsonSettingDefault = false;
        private const bool OTAStartpageUpdateCompletedDefault = false;
	    private const bool OTAStartpageEnableUpdateSettingDefault = true;
	    /// <summary>
	    /// The state string returned while OTAStartpageStateSetting has never been stored.
	    /// </summary>
	    private const string OTAStartpageStateSettingDefault = "not started";
        private const string WindowsLiveAuthCodeSettingDefault = "";

        /// <summary>
        /// Makes FullScreenEnable read true on a fresh install.
        /// </summary>
        private const bool FullscreenEnableSettingDefault = true;

        private const bool InjectTimingDataSettingDefault = false;

        private const bool DisplayMemCounterSettingDefault = false;

        /// <summary>
        /// ProtectedData.Protect with null optional entropy. Only Unprotect with the same null
        /// entropy, as used in decryptValue, can turn the result back into the original bytes.
        /// </summary>
        private byte[] encryptValue(byte[] unencryptedValue)
        {
            return System.Security.Cryptography.ProtectedData.Protect(unencryptedValue, null);
        }

        /// <summary>
        /// The inverse of encryptValue. It throws CryptographicException if the bytes were not
        /// produced by Protect in a way it can reverse.
        /// </summary>
        private byte[] decryptValue(byte[] encryptedValue)
        {
            return System.Security.Cryptography.ProtectedData.Unprotect(encryptedValue, null);
        }

        #endregion
    }
}
