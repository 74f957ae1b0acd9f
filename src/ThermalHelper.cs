/*
 * Reads a CPU temperature through an overclocking SDK that is loaded by reflection, and exposes it
 * to COM callers through IThermalHelper. CheckIsSuppurt looks for the XTU service executable and
 * records its path. DoInit then uses that file's version to choose which SDK and helper DLL paths
 * to use, copies the helper DLL when needed, and reads a plugin version from an INI file to decide
 * whether a registry switch should gate monitoring. GetTemperatureData is polled repeatedly. The
 * ready and init flags it shares with StartUpXTUService move it from starting the service, to
 * loading the SDK, to returning readings, so the three calls are meant to run in that order.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using System.Reflection;
using Microsoft.Win32;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;

namespace ThermalHelper
{
    class CommonFunc
    {
        /// <summary>
        /// Returns null when the file does not exist, so callers must check before reading version
        /// parts.
        /// </summary>
        static public FileVersionInfo SafeFileVersion(String file)
        {
            FileVersionInfo fi = null;
            if (IsFileExist(file))
                fi = FileVersionInfo.GetVersionInfo(file);

            return fi;
        }


        static public String GetCurrentDir()
        {
            // The result always ends with a backslash, so a file name can be appended directly.
            return Path.GetDirectoryName(Assembly.GetEntryAssembly().Location) + "\\";
        }

        static public bool IsFileExist(String file)
        {
            return File.Exists(file);
        }

        static public void SafeCopyFile(String src, String des)
        {
            if (File.Exists(src))
            {
                // The true argument overwrites an existing destination. A missing source,
                // including an empty path, copies nothing and raises no error.
                File.Copy(src, des, true);
            }
        }
    }
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    [Guid("52C0BAF3-F67D-42B5-8C05-E92B33315495")]
    public class ThermalHelper : IThermalHelper
    {
        [DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "WritePrivateProfileString")]
        private static extern bool WritePrivateProfileString(string sectionName, string keyName, string keyValue, string filePath);


        [DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "GetPrivateProfileString")]
        private static extern int GetPrivateProfileString(string sectionName, string keyName, string defaultReturnString, StringBuilder returnString, int returnStringLength, string filePath);


        [DllImport("kernel32", EntryPoint = "GetPrivateProfileSectionNames")]

        private static extern int GetPrivateProfileSectionNames(byte[] lpszReturnBuffer, int nSize, string lpFileName);

        /// <summary>
        /// The return value is discarded. When the key or file is missing, returnString holds
        /// defaultReturnString.
        /// </summary>
        public void GetProfile(string sectionName, string keyName, string defaultReturnString, StringBuilder returnString, int returnStringLength, string filePath)
        {
            GetPrivateProfileString(sectionName, keyName, defaultReturnString, returnString, returnStringLength, filePath);
        }

        /// <summary>
        /// Set only by CheckIsSuppurt. While false, DoInit skips its setup and GetTemperatureData
        /// always returns 0.
        /// </summary>
        private bool m_FoundXtuSDK = false;
        /// <summary>
        /// Becomes true only when StartUpXTUService finds the service running and loads the SDK. It
        /// is cleared by a zero reading or any exception, which sends the next poll back through
        /// service startup.
        /// </summary>
        private bool m_XtuServiceReady = false;
        private bool m_Init = false;
        /// <summary>
        /// True only for a 6.5 service. It makes the non-registry path stop the monitor after every
        /// reading.
        /// </summary>
        private bool m_powerSaving = false;
        private bool m_TemperatureRegistrySupport = false;
        private Assembly m_XtuDLL;
        private Type m_type;
        private dynamic m_ocLibrary;
        private dynamic m_monitor;
        string XTUSERVICE = "XTU3SERVICE";
        /// <summary>
        /// Starts as "0", so the first time the registry mode reads "1" counts as a change and
        /// starts the monitor.
        /// </summary>
        string LastTemperatureMode = "0";

        string SERVICE_PATH = @"C:\Program Files (x86)\Intel\Intel(R) Extreme Tuning Utility\Drivers\XtuService.exe";
        string SERVICE_PATH2 = @"C:\Program Files (x86)\Intel\Intel(R) Extreme Tuning Utility\XtuService.exe";

        //source path
        string SDK_OC_SRC_65 = @"C:\Program Files\BRIVERIA\Aac_NBDT\6_5\IntelOverclockingSDK.dll";
        string SDK_OC_SRC_64 = @"C:\Program Files\BRIVERIA\Aac_NBDT\6_4\IntelOverclockingSDK.dll";
        string SDK_PH_SRC_65 = @"C:\Program Files\BRIVERIA\Aac_NBDT\6_5\ProfileHelperModel.dll";
        string SDK_PH_SRC_64 = @"C:\Program Files\BRIVERIA\Aac_NBDT\6_4\ProfileHelperModel.dll";
        //Destination path
        string SDK_PH_DST = @"C:\Program Files (x86)\LightingService\ProfileHelperModel.dll";
        String m_XtuServicePath = "";
        String m_XtuSdkPath = "";


        public ThermalHelper()
        {
            
        }

        public bool IsInit()
        {
            return m_Init;
        }

        /// <summary>
        /// Returns true in every case and marks the object initialised even when no SDK was found.
        /// </summary>
        public bool DoInit()
        {
            if (m_FoundXtuSDK)
            {
                FileVersionInfo XtuServiceVersionInfo = CommonFunc.SafeFileVersion(m_XtuServicePath);
                // For any service version other than 6.4 or 6.5, this path and m_XtuSdkPath stay
                // empty, so no copy takes place.
                String ProfileHelperSdkSrcPath = "";
                //copy ProfileHelperModel.dll
                if (  (XtuServiceVersionInfo.ProductMajorPart == 6 && XtuServiceVersionInfo.ProductMinorPart == 5))
                {
                    m_XtuSdkPath = SDK_OC_SRC_65;
                    ProfileHelperSdkSrcPath = SDK_PH_SRC_65;
                    m_powerSaving = true;
                }
                else if (XtuServiceVersionInfo.ProductMajorPart == 6 && XtuServiceVersionInfo.ProductMinorPart == 4)
                {
                    m_XtuSdkPath = SDK_OC_SRC_64;
                    m_powerSaving = false;
                    ProfileHelperSdkSrcPath = SDK_PH_SRC_64;
                }

                if(CommonFunc.IsFileExist(SDK_PH_DST))
                {
                    FileVersionInfo dstVersionInfo = CommonFunc.SafeFileVersion(SDK_PH_DST);
                    // Compares the copied DLL's file version with the service executable's. For
                    // example, a 6.4 DLL next to a 6.5 service gets overwritten, while matching
                    // major and minor parts leave it in place.
                    if(dstVersionInfo.FileMajorPart != XtuServiceVersionInfo.FileMajorPart || dstVersionInfo.FileMinorPart != XtuServiceVersionInfo.FileMinorPart)
                    {
                        CommonFunc.SafeCopyFile(ProfileHelperSdkSrcPath, SDK_PH_DST);
                    }

                }else
                {
                    CommonFunc.SafeCopyFile(ProfileHelperSdkSrcPath, SDK_PH_DST);
                }


                StringBuilder auraVersionText = new StringBuilder(255);
                GetProfile("ARMOURY CRATE STATUS", "AuraPlugIn_Version", "0", auraVersionText, 255, @"C:\ProgramData\BRIVERIA\RogAura30\Plugin_Status.ini");
                if (Version.TryParse(auraVersionText.ToString(), out Version auraVersion) && auraVersion >= new Version("2.4.0.0"))
                    m_TemperatureRegistrySupport = true;

            }
            m_Init = true;
            return true;
        }
        
        public bool CheckIsSuppurt()
        {
            // The Drivers subfolder location is checked first. The second path is used only if the
            // first is absent, and if both are missing the path becomes empty and support is
            // false.
            if (CommonFunc.IsFileExist(SERVICE_PATH))
            {
                m_XtuServicePath = SERVICE_PATH;
                m_FoundXtuSDK = true;
            }
            else
            {
                m_XtuServicePath = (CommonFunc.IsFileExist(SERVICE_PATH2)) ? SERVICE_PATH2 : "";
                m_FoundXtuSDK = m_XtuServicePath.Length > 0;
            }
            return m_FoundXtuSDK;
        }

        /// <summary>
        /// Returns the reading times ten, or 0 when unsupported, not yet ready, switched off by the
        /// registry mode, or after an error. A call that makes the service ready still returns 0,
        /// and readings start on the next poll.
        /// </summary>
        public int GetTemperatureData()
        {
            if (m_FoundXtuSDK == false)
                return 0;

            // check service
            if (m_XtuServiceReady == true)
            {
                try
                {
                    if(m_TemperatureRegistrySupport == true)
                    {
                        String CurrTemperatureMode = CheckTemperatureMode();
                        // The monitor is started or stopped only when the mode differs from the
                        // previous poll, so repeated polls in the same mode do not toggle it.
                        if(!LastTemperatureMode.Equals(CurrTemperatureMode))
                        {
                            if(CurrTemperatureMode.Equals("1"))
                            {
                                m_monitor.Start();
                            }else
                            {
                                m_monitor.Stop();
                            }
                            LastTemperatureMode = CurrTemperatureMode;
                        }
                    

                    
                        if(CurrTemperatureMode.Equals("1"))
                        {
                            //enable XTU service
                            if (!m_monitor.IsRunning())
                            {
                                m_monitor.Start();
                            }

                            // The reading is converted to int before multiplying, so a value of 52
                            // returns 520.
                            int TemperatureDegree = (int)m_monitor.GetValue(0xA1000001)*10;

                            // Clearing readiness makes the next poll look up the service again and
                            // reload the SDK.
                            if (TemperatureDegree == 0)// The current value read is 0, which does not mean that XTU is running normally.
                                m_XtuServiceReady = false;

                            return TemperatureDegree;
                        }
                        else
                        {
                            return 0;
                        }
                    }
                    else
                    {
                        //enable XTU service
                        if (!m_monitor.IsRunning())
                        {
                            // Under power saving the monitor is stopped after each read, so this
                            // restart runs on every poll.
                            m_monitor.Start();
                        }
                        int TemperatureDegree = (int)m_monitor.GetValue(0xA1000001) * 10;

                        if (TemperatureDegree == 0)// The current value read is 0, which does not mean that XTU is running normally.
                            m_XtuServiceReady = false;

                        // power saving
                        if(m_powerSaving == true)
                        {
                            // Stopping right after the read keeps the monitor idle between polls
                            // on 6.5 services.
                            m_monitor.Stop();
                        }

                        return TemperatureDegree;
                    }
                }
                catch (Exception)
                {
                    //XTU Service does not work properly
                    m_XtuServiceReady = false;
                    // Clearing both flags means the next poll takes the startup path instead of
                    // using the existing monitor.
                    m_Init = false;
                    return 0;
                }
            }
            else
            {
                // A missing service leaves the flags untouched, so polls keep returning 0 until it
                // appears.
                ServiceController XTUService = this.FindServiceControl(XTUSERVICE);
                if( XTUService != null)
                {
                    try
                    {
                        // Errors here, such as being denied a service start or failing to load the
                        // SDK, are turned into cleared flags rather than thrown to the COM caller.
                        this.StartUpXTUService(XTUService);
                    }
                    catch (Exception)
                    {
                        m_Init = false;
                        m_XtuServiceReady = false;
                    }
                }
            }

            return 0;
        }


        /// <summary>
        /// Moves toward readiness one step per poll. A stopped service is asked to start, a pending
        /// start just waits, and only a running service causes the SDK to load. Statuses not listed
        /// leave the flags unchanged.
        /// </summary>
        private void StartUpXTUService(ServiceController sc)
        {
            switch (sc.Status)
            {
                case ServiceControllerStatus.Running:
                    {
                        // The SDK assembly is loaded from the path chosen in DoInit, and its
                        // library type is created and initialised by reflection. The monitoring
                        // object obtained from it is the one GetTemperatureData uses.
                        m_XtuDLL = Assembly.LoadFile(m_XtuSdkPath);
                        m_type = m_XtuDLL.GetType("Intel.Overclocking.SDK.IntelOverclockingLibrary");
                        m_ocLibrary = Activator.CreateInstance(m_type);
                        m_ocLibrary.Initialize();
                        m_monitor = m_ocLibrary.MonitoringLib;
                        m_Init = true;
                        m_XtuServiceReady = true;
                        break;
                    }

                case ServiceControllerStatus.Stopped:
                    {
                        // Start only requests the start, so readiness stays false until a later
                        // poll sees Running.
                        sc.Start();
                        m_Init = false;
                        m_XtuServiceReady = false;
                        break;
                    }
                case ServiceControllerStatus.StartPending:
                    {
                        m_Init = false;
                        m_XtuServiceReady = false;
                        break;
                    }

                case ServiceControllerStatus.StopPending:
                    {
                        break;
                    }

            }
        }

        /// <summary>
        /// Matches against the name held in XTUSERVICE and returns null when no installed service
        /// has that name.
        /// </summary>
        private ServiceController FindServiceControl(string name)
        {
            ServiceController XTUService = null;
            ServiceController[] services = ServiceController.GetServices();

            foreach (ServiceController sc in services)
            {
                if (sc.ServiceName == XTUSERVICE)
                {
                    XTUService = sc;
                    break;
                }
            }

            return XTUService;
        }

        private String CheckTemperatureMode()
        {
            // Uses the 64-bit registry view so that a 32-bit host reads the same key as 64-bit
            // processes.
            RegistryKey RegLocal = RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, RegistryView.Registry64);
            RegistryKey key = RegLocal.CreateSubKey("SOFTWARE\\BRIVERIA\\");

            // Creating the key first ensures OpenSubKey returns a key. A missing TemperatureMode
            // value yields "0", which the poller treats as off.
            key.CreateSubKey("ROGLiveServicePackage");
            return key.OpenSubKey("ROGLiveServicePackage", true).GetValue("TemperatureMode", "0").ToString();
            

        }
    }

    /// <summary>
    /// COM contract implemented by ThermalHelper. The intended call order is CheckIsSuppurt, then
    /// DoInit, then repeated GetTemperatureData.
    /// </summary>
    [ComVisible(true)]
    public interface IThermalHelper
    {
        int GetTemperatureData();
        bool IsInit();
        bool DoInit();
        bool CheckIsSuppurt();
    }
}
