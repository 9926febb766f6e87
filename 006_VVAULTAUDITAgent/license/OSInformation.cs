/*
 * Detects the running Windows release through Win32 calls and keeps the result as public fields of
 * one shared object. Building the static instance runs checkEnvironment. That method resets every
 * field to a placeholder and reads an OSVERSIONINFOEX through GetVersionEx, retrying with the
 * shorter structure size if the first call fails. Only for NT-platform versions above 4 does it
 * then read processor data and map the version, product type, suite mask and, for major version 6,
 * the GetProductInfo code to a family, type, use type, product name and edition text. Callers
 * reach the object through getInstance and may call checkEnvironment again to refresh the same
 * fields in place.
 */
using System;
using System.Runtime.InteropServices;

using System.Security.Principal;


namespace AgentService.license
{
    /// <summary>
    /// Holds both the Win32 declarations it needs and the parsed results; with only a private
    /// constructor, getInstance is the sole way to reach an instance.
    /// </summary>
    public class OSInformation
    {

        #region Variable declarations
        
        /// <summary>
        /// Created when the type is initialized; the private constructor runs the full detection
        /// then, so the fields are already filled when getInstance first returns.
        /// </summary>
        private static OSInformation osInfo = new OSInformation();
        /// <summary>
        /// NO_ERROR stays set when detection finishes, and also when an exception is caught
        /// partway. GET_VERSION_EX_ERROR means both GetVersionEx attempts returned zero.
        /// UNSUPPORTED_VERSION_ERROR means the platform is not NT or the major version is 4 or
        /// lower.
        /// </summary>
        public enum PARSE_RESULT { NO_ERROR, GET_VERSION_EX_ERROR, UNSUPPORTED_VERSION_ERROR };
        /// <summary>
        /// Set only for the version combinations handled in checkEnvironment; any other version,
        /// such as major 6 with minor 3 or a major above 6, leaves UNKNOWN.
        /// </summary>
        public enum OS_FAMILY
            {
                UNKNOWN,
                WINDOWS_2000,
                WINDOWS_XP,
                WINDOWS_VISTA,
                WINDOWS_7,
                WINDOWS_8,
                WINDOWS_2000_SERVER,
                WINDOWS_2003_SERVER,
                WINDOWS_2003_R2_SERVER,
                WINDOWS_2008_SERVER,
                WINDOWS_2008_R2_SERVER,
                WINDOWS_2012_SERVER
            }

        /// <summary>
        /// checkEnvironment assigns only UNKNOWN, CLIENT and SERVER; the embedded values are never
        /// chosen here.
        /// </summary>
        public enum OS_TYPE { UNKNOWN, CLIENT, EMBEDED_CLIENT, SERVER, EMBEDED_SERVER };

        /// <summary>
        /// HOME_SERVER and STORAGE_SERVER are picked from the VER_SUITE_WH_SERVER and
        /// VER_SUITE_STORAGE_SERVER suite bits; every other case is GENERIC.
        /// </summary>
        public enum OS_USE_TYPE { GENERIC, HOME_SERVER, STORAGE_SERVER };
        /// <summary>
        /// Has a single value, so OSEdition carries no information; the edition is reported as text
        /// in EditionName instead.
        /// </summary>
        public enum OS_EDITION { NONE };


        /// <summary>
        /// Parsed results, reset on every checkEnvironment call. ProductName starts as "unknown",
        /// EditionName as "none" and ArchitectureName as "unknown", and each keeps that value when
        /// no branch matches.
        /// </summary>
        public PARSE_RESULT Status;
        public string ProductName;
        public string EditionName;
        public string ArchitectureName;
        public OS_TYPE OSType;
        public OS_FAMILY OSFamily;
        public OS_USE_TYPE OSUseType;
        public OS_EDITION OSEdition;

        /// <summary>
        /// Raw values copied from the version and system info structures as text, each "n/a" until
        /// its source is read. SuiteMaskString and ProcessorTypeString are hexadecimal without a
        /// prefix, and SMServerR2ResultString is filled only on version 5.2.
        /// </summary>
        public string MajorVersionString;
        public string MinorVersionString;
        public string BuildNumberString;
        public string PlatformIdString;
        public string ServicePackMajorVersionString;
        public string ServicePackMinorVersionString;
        public string SuiteMaskString;
        public string ProductTypeString;
        public string ProcessorTypeString;
        public string SMServerR2ResultString;


        #endregion

        #region From windows.h
        /*
         * defined at WinNT.h
         */
        const short OSVERSIONINFOEX_SIZE = 156;
        /// <summary>
        /// The value above, 156, matches the packed OSVERSIONINFOEX below under ANSI string
        /// marshalling: five 4-byte ints (20) plus the 128-byte szCSDVersion buffer (148) plus
        /// three shorts and two bytes (8). This value, 148, is the length up to the end of
        /// szCSDVersion, the older structure without the service-pack, suite and product-type
        /// fields.
        /// </summary>
        const short OSVERSIONINFO_SIZE = 148;

        /*
         * defined at WinNT.h
         */
        const byte VER_PLATFORM_WIN32s = 0;
        const byte VER_PLATFORM_WIN32_WINDOWS = 1;
        /// <summary>
        /// Only VER_PLATFORM_WIN32_NT is tested; any other platform id ends detection with
        /// UNSUPPORTED_VERSION_ERROR.
        /// </summary>
        const byte VER_PLATFORM_WIN32_NT = 2;

        /*
         * defined at WinNT.h
         */
        const byte VER_NT_WORKSTATION = 1;
        const byte VER_NT_DOMAIN_CONTROLLER = 2;
        /// <summary>
        /// Only VER_NT_WORKSTATION is compared against, so domain controllers and servers both fall
        /// into the server branches.
        /// </summary>
        const byte VER_NT_SERVER = 3;

        /*
         * - defined at WinNT.h
         * - definitions for OSVERSIONINFOEX.wSuiteMask and wProductType field.
         */
        const int VER_SUITE_SMALLBUSINESS = 0x00000001;
        /// <summary>
        /// These and the constant above are single bits tested against wSuiteMask through nonZero.
        /// Several can be set at once, so the order of the if/else chains in checkEnvironment
        /// decides which one wins.
        /// </summary>
        const int VER_SUITE_ENTERPRISE = 0x00000002;
        const int VER_SUITE_TERMINAL = 0x00000010;
        const int VER_SUITE_DATACENTER = 0x00000080;
        const int VER_SUITE_SINGLEUSERTS = 0x00000100;
        const int VER_SUITE_PERSONAL = 0x00000200;
        const int VER_SUITE_BLADE = 0x00000400;
        const int VER_SUITE_STORAGE_SERVER = 0x00002000;
        const int VER_SUITE_COMPUTE_SERVER = 0x00004000;
        const int VER_SUITE_WH_SERVER = 0x00008000;

        /* 
         * - defined at WinNT.h
         * - Definitions for SYSTEM_INFO.wProcessorArchitecture
         */
        const int PROCESSOR_ARCHITECTURE_INTEL = 0;
        /// <summary>
        /// These and the INTEL value above are compared against SYSTEM_INFO.wProcessorArchitecture.
        /// Only INTEL, IA64 and AMD64 steer a branch; the raw code is kept separately in
        /// ProcessorTypeString.
        /// </summary>
        const int PROCESSOR_ARCHITECTURE_MIPS = 1;
        const int PROCESSOR_ARCHITECTURE_ALPHA = 2;
        const int PROCESSOR_ARCHITECTURE_PPC = 3;
        const int PROCESSOR_ARCHITECTURE_SHX = 4;
        const int PROCESSOR_ARCHITECTURE_ARM = 5;
        const int PROCESSOR_ARCHITECTURE_IA64 = 6;
        const int PROCESSOR_ARCHITECTURE_ALPHA64 = 7;
        const int PROCESSOR_ARCHITECTURE_MSIL = 8;
        const int PROCESSOR_ARCHITECTURE_AMD64 = 9;
        const int PROCESSOR_ARCHITECTURE_IA32_ON_WIN64 = 10;
        const int PROCESSOR_ARCHITECTURE_UNKNOWN = 0xFFFF;


        /* 
         * Definitions for  GetProductInfo
         * - wProductType -
         */
        public const uint PRODUCT_UNDEFINE = 0x00000000;
        /// <summary>
        /// Codes as returned by GetProductInfo in pdwReturnedProductType. Only a subset appears in
        /// the switch; every other code, including PRODUCT_UNDEFINE, yields "Unknown Edition".
        /// </summary>
        public const uint PRODUCT_ULTIMATE = 0x00000001;
        public const uint PRODUCT_HOME_BASIC = 0x00000002;
        public const uint PRODUCT_HOME_PREMIUM = 0x00000003;
        public const uint PRODUCT_ENTERPRISE = 0x00000004;
        public const uint PRODUCT_HOME_BASIC_N = 0x00000005;
        public const uint PRODUCT_BUSINESS = 0x00000006;
        public const uint PRODUCT_STANDARD_SERVER = 0x00000007;
        public const uint PRODUCT_DATACENTER_SERVER = 0x00000008;
        public const uint PRODUCT_SMALLBUSINESS_SERVER = 0x00000009;
        public const uint PRODUCT_ENTERPRISE_SERVER = 0x0000000A;
        public const uint PRODUCT_STARTER = 0x0000000B;
        public const uint PRODUCT_DATACENTER_SERVER_CORE = 0x0000000C;
        public const uint PRODUCT_STANDARD_SERVER_CORE = 0x0000000D;
        public const uint PRODUCT_ENTERPRISE_SERVER_CORE = 0x0000000E;
        public const uint PRODUCT_ENTERPRISE_SERVER_IA64 = 0x0000000F;
        public const uint PRODUCT_BUSINESS_N = 0x00000010;
        public const uint PRODUCT_WEB_SERVER = 0x00000011;
        public const uint PRODUCT_CLUSTER_SERVER = 0x00000012;
        public const uint PRODUCT_HOME_SERVER = 0x00000013;
        public const uint PRODUCT_STORAGE_EXPRESS_SERVER = 0x00000014;
        public const uint PRODUCT_STORAGE_STANDARD_SERVER = 0x00000015;
        public const uint PRODUCT_STORAGE_WORKGROUP_SERVER = 0x00000016;
        public const uint PRODUCT_STORAGE_ENTERPRISE_SERVER = 0x00000017;
        public const uint PRODUCT_SERVER_FOR_SMALLBUSINESS = 0x00000018;
        public const uint PRODUCT_SMALLBUSINESS_SERVER_PREMIUM = 0x00000019;
        public const uint PRODUCT_UNLICENSED = 0xABCDABCD;/*Windows Activation determined that the OS is not genuine*/
        public const uint PRODUCT_HOME_PREMIUM_N = 0x0000001A;
        public const uint PRODUCT_ENTERPRISE_N = 0x0000001B;
        public const uint PRODUCT_ULTIMATE_N = 0x0000001C;
        public const uint PRODUCT_WEB_SERVER_CORE = 0x0000001D;
        public const uint PRODUCT_MEDIUMBUSINESS_SERVER_MANAGEMENT = 0x0000001E;
        public const uint PRODUCT_MEDIUMBUSINESS_SERVER_SECURITY = 0x0000001F;
        public const uint PRODUCT_MEDIUMBUSINESS_SERVER_MESSAGING = 0x00000020;
        public const uint PRODUCT_SERVER_FOUNDATION = 0x00000021;
        public const uint PRODUCT_HOME_PREMIUM_SERVER = 0x00000022;
        public const uint PRODUCT_SERVER_FOR_SMALLBUSINESS_V = 0x00000023;
        public const uint PRODUCT_STANDARD_SERVER_V = 0x00000024;
        public const uint PRODUCT_DATACENTER_SERVER_V = 0x00000025;
        public const uint PRODUCT_ENTERPRISE_SERVER_V = 0x00000026;
        public const uint PRODUCT_DATACENTER_SERVER_CORE_V = 0x00000027;
        public const uint PRODUCT_STANDARD_SERVER_CORE_V = 0x00000028;
        public const uint PRODUCT_ENTERPRISE_SERVER_CORE_V = 0x00000029;
        public const uint PRODUCT_HYPERV = 0x0000002A;
        public const uint PRODUCT_STORAGE_EXPRESS_SERVER_CORE = 0x0000002B;
        public const uint PRODUCT_STORAGE_STANDARD_SERVER_CORE = 0x0000002C;
        public const uint PRODUCT_STORAGE_WORKGROUP_SERVER_CORE = 0x0000002D;
        public const uint PRODUCT_STORAGE_ENTERPRISE_SERVER_CORE = 0x0000002E;
        public const uint PRODUCT_STARTER_N = 0x0000002F;
        public const uint PRODUCT_PROFESSIONAL = 0x00000030;
        public const uint PRODUCT_PROFESSIONAL_N = 0x00000031;
        public const uint PRODUCT_SB_SOLUTION_SERVER = 0x00000032;
        public const uint PRODUCT_SERVER_FOR_SB_SOLUTIONS = 0x00000033;
        public const uint PRODUCT_STANDARD_SERVER_SOLUTIONS = 0x00000034;
        public const uint PRODUCT_STANDARD_SERVER_SOLUTIONS_CORE = 0x00000035;
        public const uint PRODUCT_SB_SOLUTION_SERVER_EM = 0x00000036;
        public const uint PRODUCT_SERVER_FOR_SB_SOLUTIONS_EM = 0x00000037;
        public const uint PRODUCT_SOLUTION_EMBEDDEDSERVER = 0x00000038;
        public const uint PRODUCT_SOLUTION_EMBEDDEDSERVER_CORE = 0x00000039;
        public const uint PRODUCT_SMALLBUSINESS_SERVER_PREMIUM_CORE = 0x0000003F;
        public const uint PRODUCT_ESSENTIALBUSINESS_SERVER_MGMT = 0x0000003B;
        public const uint PRODUCT_ESSENTIALBUSINESS_SERVER_ADDL = 0x0000003C;
        public const uint PRODUCT_ESSENTIALBUSINESS_SERVER_MGMTSVC = 0x0000003D;
        public const uint PRODUCT_ESSENTIALBUSINESS_SERVER_ADDLSVC = 0x0000003E;
        public const uint PRODUCT_CLUSTER_SERVER_V = 0x00000040;
        public const uint PRODUCT_EMBEDDED = 0x00000041;
        public const uint PRODUCT_STARTER_E = 0x00000042;
        public const uint PRODUCT_HOME_BASIC_E = 0x00000043;
        public const uint PRODUCT_HOME_PREMIUM_E = 0x00000044;
        public const uint PRODUCT_PROFESSIONAL_E = 0x00000045;
        public const uint PRODUCT_ENTERPRISE_E = 0x00000046;
        public const uint PRODUCT_ULTIMATE_E = 0x00000047;

        const int SM_SERVERR2 = 89;    // GetSystemMetrics(SM_SERVERR2)

        /// <summary>
        /// Pack=1 keeps the fields back to back, giving the 156-byte layout that
        /// OSVERSIONINFOEX_SIZE announces. No CharSet is given, so szCSDVersion is marshalled as a
        /// 128-byte ANSI buffer.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack=1)]
        /// This structure contains information about a platform.
        public struct OSVERSIONINFOEX
        {
            /// OS version info data structure size in byte
            public int dwOSVersionInfoSize;

            /// MajorVersion shows the Windows version
            ///     - 5 : Windows 2000
            ///     - 5 : Windows XP or Windows Server 2003
            ///     - 6 : Windows Vista or Windows Server 2008
            public int dwMajorVersion;

            /// Windows version MinorVersion
            ///     - 0 : Windows 2000
            ///     - 1 : Windows XP
            ///     - 2 : Windows Server 2003, or Windows XP Professional x64 Edition
            ///     - 0 : Windows Vista or Windows Server 2008
            public int dwMinorVersion;

            /// Windows build number
            public int dwBuildNumber;

            /// Operating system platform
            public int dwPlatformId;

            /// Maintenance string(Service pack)
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string szCSDVersion;

            /// Major version of Service Pack
            public short wServicePackMajor;

            /// Minor version of Service Pack
            public short wServicePackMinor;

            /// Product suite bit vector
            public short wSuiteMask;

            /// one of product type:
            ///     - VER_NT_WORKSTATION : Workstation
            ///     - VER_NT_DOMAIN_CONTROLLER : Domain Controller
            ///     - VER_NT_SERVER : Server
            public byte wProductType;

            /// Reserved
            public byte wReserved;
        };

        /// <summary>
        /// Default sequential layout. The IntPtr and UIntPtr members make its size follow the
        /// process bitness, as the native structure does.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct SYSTEM_INFO
        {
            public ushort wProcessorArchitecture;
            public ushort wReserved;
            public uint dwPageSize;
            public IntPtr lpMinimumApplicationAddress;
            public IntPtr lpMaximumApplicationAddress;
            public UIntPtr dwActiveProcessorMask;
            public uint dwNumberOfProcessors;
            public uint dwProcessorType;
            public uint dwAllocationGranularity;
            public ushort wProcessorLevel;
            public ushort wProcessorRevision;
        }

        /// <summary>
        /// This function retrieves operating system  version information of the
        /// lpVersionInformation input parameter.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError=false)]
        public static extern int GetVersionEx(ref OSVERSIONINFOEX o);


        /// <summary>
        /// Called only for major version 6, and EditionName is replaced only when it returns true.
        /// The service-pack arguments are the shorts from OSVERSIONINFOEX widened to int.
        /// </summary>
        [DllImport("kernel32.dll")]
        public static extern bool GetProductInfo(
            int dwOSMajorVersion,
            int dwOSMinorVersion,
            int dwOSSpManorVersion,
            int dwOSSpMinorVersion,
            out uint pdwReturnedProductType
        );
        
        /// <summary>
        /// Used from version 5.1 on, so a 32-bit process on 64-bit Windows sees the native
        /// architecture rather than the emulated one; the AMD64 checks rely on that.
        /// </summary>
        [DllImport("kernel32.dll")]
        public static extern void GetNativeSystemInfo(ref SYSTEM_INFO si);

        /// <summary>
        /// Used only for version 5.0.
        /// </summary>
        [DllImport("kernel32.dll")]
        public static extern void GetSystemInfo(ref SYSTEM_INFO si);

        /// <summary>
        /// Its bool result is what the 5.2 branch uses to mark Windows Server 2003 R2.
        /// </summary>
        [DllImport("USER32.DLL")]
        private static extern bool GetSystemMetrics(int nIndex);
        #endregion

        /// <summary>
        /// The static initializer runs once, so every caller gets the same object. A later
        /// checkEnvironment call rewrites its fields in place, and every holder sees the change.
        /// </summary>
        public static OSInformation getInstance()
        {
            return osInfo;
        }


        /// <summary>
        /// Private so that only the static field creates an instance; detection runs at once.
        /// </summary>
        private OSInformation()
        {
            this.checkEnvironment();
        }

        /// <summary>
        /// Fills every public field from scratch and may be called again to refresh them. The steps
        /// are: reset, read version, read processor info, map the version in separate if blocks,
        /// and set the architecture name last. An early return or a caught exception leaves later
        /// fields at their placeholders.
        /// </summary>
        public void checkEnvironment()
        {

            // initialize fields
            Status = PARSE_RESULT.NO_ERROR;
            // These defaults survive whenever a step below is skipped or fails, so a second call
            // keeps nothing from the first.
            OSType = OS_TYPE.UNKNOWN;
            OSFamily = OS_FAMILY.UNKNOWN;
            OSUseType = OS_USE_TYPE.GENERIC;
            OSEdition = OS_EDITION.NONE;

            ProductName = "unknown";
            EditionName = "none";
            ArchitectureName = "unknown";

            MajorVersionString = "n/a";
            MinorVersionString = "n/a";
            BuildNumberString = "n/a";
            PlatformIdString = "n/a";
            ServicePackMajorVersionString = "n/a";
            ServicePackMinorVersionString = "n/a";
            SuiteMaskString = "n/a";
            ProductTypeString = "n/a";
            ProcessorTypeString = "n/a";
            SMServerR2ResultString = "n/a";

            // Any exception is caught at the end and only printed. Status then stays NO_ERROR,
            // with fields filled up to the point of failure.
            try
            {
                // get OSVERSION info
                OSVERSIONINFOEX osVerInfo = new OSVERSIONINFOEX();
                // The size tells GetVersionEx which structure layout it has been given, so it must
                // be set before the call.
                osVerInfo.dwOSVersionInfoSize = (int)OSVERSIONINFOEX_SIZE;

                // If that fails, try using the OLD version of OSVERSIONINFO...
                int callStatus = GetVersionEx(ref osVerInfo);
                // A zero return means failure, and the call is repeated with the older size. That
                // call does not fill the service-pack, suite-mask and product-type fields, so they
                // are expected to keep the zero they were built with.
                if (callStatus == 0) // failed
                {

                    osVerInfo.dwOSVersionInfoSize = (int)OSVERSIONINFO_SIZE;
                    int status = GetVersionEx(ref osVerInfo);

                    // Both attempts failed: Status records it, and every other field keeps its
                    // placeholder.
                    if (status == 0)
                    {
                        this.Status = PARSE_RESULT.GET_VERSION_EX_ERROR;
                        return;
                    }
                }


                // Copied before the platform check, so these strings are filled even when the
                // version is then judged unsupported. The casts leave the int fields as they are
                // and widen the shorts and the byte.
                MajorVersionString = ((int)osVerInfo.dwMajorVersion).ToString();
                MinorVersionString = ((int)osVerInfo.dwMinorVersion).ToString();
                BuildNumberString = ((int)osVerInfo.dwBuildNumber).ToString();
                PlatformIdString = ((int)osVerInfo.dwPlatformId).ToString();
                ServicePackMajorVersionString = ((int)osVerInfo.wServicePackMajor).ToString();
                ServicePackMinorVersionString = ((int)osVerInfo.wServicePackMinor).ToString();
                // Hex without a prefix. For example, a mask of 0x0110 (terminal services plus
                // single-user TS) gives "110".
                SuiteMaskString = Convert.ToString(osVerInfo.wSuiteMask, 16);
                ProductTypeString = ((int)osVerInfo.wProductType).ToString();

                // Only NT-family releases from major version 5 upward are analysed. NT 4.0, with
                // major 4, ends with UNSUPPORTED_VERSION_ERROR.
                if ((osVerInfo.dwPlatformId == VER_PLATFORM_WIN32_NT)
                    && (osVerInfo.dwMajorVersion > 4))
                {

                    // Filled by one of the two calls below; its wProcessorArchitecture drives both
                    // the XP x64 versus 2003 choice and ArchitectureName.
                    SYSTEM_INFO si = new SYSTEM_INFO();

                    // Version 5.0 takes GetSystemInfo, while 5.1, 5.2 and every 6.x or higher take
                    // GetNativeSystemInfo.
                    if ((osVerInfo.dwMajorVersion > 5)
                        || ((osVerInfo.dwMajorVersion == 5)
                        && (osVerInfo.dwMinorVersion >= 1)))
                    {
                        GetNativeSystemInfo(ref si);
                    }
                    else
                    {
                        GetSystemInfo(ref si);
                    }

                    // Hex text of the architecture code. For example, AMD64 (9) gives "9" and IA64
                    // (6) gives "6".
                    ProcessorTypeString = Convert.ToString((int)si.wProcessorArchitecture, 16);

                    // Major 6 covers minor 0, 1 and 2 through separate ifs. A minor of 3 or more
                    // matches none, so type, family and name keep their defaults while the edition
                    // lookup below still runs.
                    if (osVerInfo.dwMajorVersion == 6)
                    {
                        if (osVerInfo.dwMinorVersion == 0)
                        {
                            // wProductType 1 marks a workstation; a domain controller (2) and a
                            // server (3) both take the server branch.
                            if (osVerInfo.wProductType == VER_NT_WORKSTATION)
                            {
                                OSType = OS_TYPE.CLIENT;
                                OSFamily = OS_FAMILY.WINDOWS_VISTA;
                                OSUseType = OS_USE_TYPE.GENERIC;
                                ProductName = "Windows Vista";
                            }
                            else
                            {
                                OSType = OS_TYPE.SERVER;
                                OSFamily = OS_FAMILY.WINDOWS_2008_SERVER;
                                OSUseType = OS_USE_TYPE.GENERIC;
                                ProductName = "Windows Server 2008";
                            }
                        }
                        // Not chained with else, but the minor values are exclusive, so at most
                        // one of these blocks runs.
                        if (osVerInfo.dwMinorVersion == 1)
                        {
                            if (osVerInfo.wProductType == VER_NT_WORKSTATION)
                            {
                                OSType = OS_TYPE.CLIENT;
                                OSFamily = OS_FAMILY.WINDOWS_7;
                                OSUseType = OS_USE_TYPE.GENERIC;
                                ProductName = "Windows 7";
                            }
                            else
                            {
                                // Storage Server is checked before Home Server, so a mask with
                                // both bits reports storage. Example: product type 3 with
                                // wSuiteMask 0x2000 yields WINDOWS_2008_R2_SERVER, STORAGE_SERVER
                                // and "Windows Storage Server 2008 R2".
                                if (nonZero(osVerInfo.wSuiteMask & VER_SUITE_STORAGE_SERVER))
                                {
                                    OSType = OS_TYPE.SERVER;
                                    OSFamily = OS_FAMILY.WINDOWS_2008_R2_SERVER;
                                    OSUseType = OS_USE_TYPE.STORAGE_SERVER;
                                    ProductName = "Windows Storage Server 2008 R2";
                                }
                                else if (nonZero(osVerInfo.wSuiteMask & VER_SUITE_WH_SERVER))
                                {
                                    OSType = OS_TYPE.SERVER;
                                    OSFamily = OS_FAMILY.WINDOWS_2008_R2_SERVER;
                                    OSUseType = OS_USE_TYPE.HOME_SERVER;
                                    ProductName = "Windows Home Server 2011";
                                }
                                else
                                {
                                    OSType = OS_TYPE.SERVER;
                                    OSFamily = OS_FAMILY.WINDOWS_2008_R2_SERVER;
                                    OSUseType = OS_USE_TYPE.GENERIC;
                                    ProductName = "Windows Server 2008 R2";
                                } 
                            }
                        }
                        if (osVerInfo.dwMinorVersion == 2)
                        { 
                            if (osVerInfo.wProductType == VER_NT_WORKSTATION)
                            {
                                OSType = OS_TYPE.CLIENT;
                                OSFamily = OS_FAMILY.WINDOWS_8;
                                OSUseType = OS_USE_TYPE.GENERIC;
                                ProductName = "Windows 8";
                            }
                            else
                            {
                                OSType = OS_TYPE.SERVER;
                                OSFamily = OS_FAMILY.WINDOWS_2012_SERVER;
                                OSUseType = OS_USE_TYPE.GENERIC;
                                ProductName = "Windows Server 2012";
                            }

                        }

                        // editionName 
                        uint pType = PRODUCT_UNDEFINE;
                        // Runs for every 6.x minor version, including ones not named above; pType
                        // starts as PRODUCT_UNDEFINE but is only read after a true return.
                        if (GetProductInfo(
                            osVerInfo.dwMajorVersion,
                            osVerInfo.dwMinorVersion,
                            osVerInfo.wServicePackMajor,
                            osVerInfo.wServicePackMinor,
                            out pType))
                        {
                            // Different codes can give the same text: both PRODUCT_ENTERPRISE (4)
                            // and PRODUCT_ENTERPRISE_SERVER (0x0A) give "Enterprise Edition".
                            switch (pType)
                            {
                                case PRODUCT_ULTIMATE:
                                    EditionName = "Ultimate Edition";                                    
                                    break;
                                case PRODUCT_PROFESSIONAL:
                                    EditionName = "Professional";
                                    break;
                                case PRODUCT_HOME_PREMIUM:
                                    EditionName = "Home Premium Edition";
                                    break;
                                case PRODUCT_HOME_BASIC:
                                    EditionName = "Home Basic Edition";
                                    break;
                                case PRODUCT_ENTERPRISE:
                                    EditionName = "Enterprise Edition";
                                    break;
                                case PRODUCT_BUSINESS:
                                    EditionName = "Business Edition";
                                    break;
                                case PRODUCT_STARTER:
                                    EditionName = "Starter Edition";
                                    break;
                                case PRODUCT_CLUSTER_SERVER:
                                    EditionName = "Cluster Server Edition";
                                    break;
                                case PRODUCT_DATACENTER_SERVER:
                                    EditionName = "Datacenter Edition";
                                    break;
                                case PRODUCT_DATACENTER_SERVER_CORE:
                                    EditionName = "Datacenter Edition (core installation)";
                                    break;
                                case PRODUCT_ENTERPRISE_SERVER:
                                    EditionName = "Enterprise Edition";
                                    break;
                                case PRODUCT_ENTERPRISE_SERVER_CORE:
                                    EditionName = "Enterprise Edition (core installation)";
                                    break;
                                case PRODUCT_ENTERPRISE_SERVER_IA64:
                                    EditionName = "Enterprise Edition for Itanium-based Systems";
                                    break;
                                case PRODUCT_SMALLBUSINESS_SERVER:
                                    EditionName = "Small Business Server";
                                    break;
                                case PRODUCT_SMALLBUSINESS_SERVER_PREMIUM:
                                    EditionName = "Small Business Server Premium Edition";
                                    break;
                                case PRODUCT_STANDARD_SERVER:
                                    EditionName = "Standard Edition";
                                    break;
                                case PRODUCT_STANDARD_SERVER_CORE:
                                    EditionName = "Standard Edition (core installation)";
                                    break;
                                case PRODUCT_WEB_SERVER:
                                    EditionName = "Web Server Edition";
                                    break;

                                // Any code not listed, such as PRODUCT_HYPERV or
                                // PRODUCT_UNLICENSED, lands here.
                                default:
                                    EditionName = "Unknown Edition";
                                    break;
                            }
                        }

                    }

                    // Version 5.2 covers Server 2003, its R2 release, the storage and home-server
                    // variants and XP Professional x64. The checks run in this order, and the
                    // first match wins.
                    if ((osVerInfo.dwMajorVersion == 5)
                        && (osVerInfo.dwMinorVersion == 2))
                    {
                        // Asked first, so an R2 system is reported as R2 even when storage or
                        // home-server suite bits are also set.
                        bool b = GetSystemMetrics(SM_SERVERR2);
                        SMServerR2ResultString = b.ToString();

                        if (b)
                        {
                            OSType = OS_TYPE.SERVER;
                            OSFamily = OS_FAMILY.WINDOWS_2003_R2_SERVER;
                            OSUseType = OS_USE_TYPE.GENERIC;
                            ProductName = "Windows Server 2003 R2";
                        }
                        else if (nonZero(osVerInfo.wSuiteMask & VER_SUITE_STORAGE_SERVER))
                        {
                            OSType = OS_TYPE.SERVER;
                            OSFamily = OS_FAMILY.WINDOWS_2003_SERVER;
                            OSUseType = OS_USE_TYPE.STORAGE_SERVER;
                            ProductName = "Windows Storage Server 2003";
                        }
                        else if (nonZero(osVerInfo.wSuiteMask & VER_SUITE_WH_SERVER))
                        {
                            OSType = OS_TYPE.SERVER;
                            OSFamily = OS_FAMILY.WINDOWS_2003_SERVER;
                            OSUseType = OS_USE_TYPE.HOME_SERVER;
                            ProductName = "Windows Home Server";
                        }
                        else if (si.wProcessorArchitecture == PROCESSOR_ARCHITECTURE_AMD64)
                        {
                            // Reached only when no R2 flag and no storage or home-server bit
                            // matched and the native architecture is AMD64; wProductType is not
                            // consulted here.
                            OSType = OS_TYPE.CLIENT;
                            OSFamily = OS_FAMILY.WINDOWS_XP;
                            OSUseType = OS_USE_TYPE.GENERIC;
                            ProductName = "Windows XP Professional x64 Edition";
                        }
                        else
                        {
                            OSType = OS_TYPE.SERVER;
                            OSFamily = OS_FAMILY.WINDOWS_2003_SERVER;
                            OSUseType = OS_USE_TYPE.GENERIC;
                            ProductName = "Windows 2003 Server";
                        }

                        // editionName 
                        if (osVerInfo.wProductType != VER_NT_WORKSTATION)
                        {
                            // Workstations skip this block, so XP x64 keeps EditionName "none". On
                            // IA64 and AMD64 only the datacenter and enterprise bits are
                            // recognised, and any other mask leaves EditionName unchanged.
                            if (si.wProcessorArchitecture == PROCESSOR_ARCHITECTURE_IA64)
                            {
                                if (nonZero(osVerInfo.wSuiteMask & VER_SUITE_DATACENTER))
                                {
                                    EditionName = "DataCenter Edition for Itanium-based Systems";
                                }
                                else if (nonZero(osVerInfo.wSuiteMask & VER_SUITE_ENTERPRISE))
                                {
                                    EditionName = "Enterprise Edition for Itanium-based Systems";
                                }
                            }
                            else if (si.wProcessorArchitecture == PROCESSOR_ARCHITECTURE_AMD64)
                            {
                                if (nonZero(osVerInfo.wSuiteMask & VER_SUITE_DATACENTER))
                                {
                                    EditionName = "DataCenter x64 Edition";
                                }
                                else if (nonZero(osVerInfo.wSuiteMask & VER_SUITE_ENTERPRISE))
                                {
                                    EditionName = "Enterprise x64 Edition";
                                }
                            }
                            else
                            {
                                // On other architectures the order is compute cluster, datacenter,
                                // enterprise, blade, then the fallback. A mask of 0x0082 has both
                                // the datacenter and enterprise bits and yields "Datacenter
                                // Edition".
                                if (nonZero(osVerInfo.wSuiteMask & VER_SUITE_COMPUTE_SERVER))
                                {
                                    EditionName = "Compute Cluster Edition";
                                }
                                else if (nonZero(osVerInfo.wSuiteMask & VER_SUITE_DATACENTER))
                                {
                                    EditionName = "Datacenter Edition";
                                }
                                else if (nonZero(osVerInfo.wSuiteMask & VER_SUITE_ENTERPRISE))
                                {
                                    EditionName = "Enterprize Edition";
                                }
                                else if (nonZero(osVerInfo.wSuiteMask & VER_SUITE_BLADE))
                                {
                                    EditionName = "Web Edition";
                                }
                                else
                                {
                                    EditionName = "Standard Edition";
                                }
                            }
                        }

                    }
                    // Version 5.1 is always treated as a client, and VER_SUITE_PERSONAL separates
                    // Home from Professional.
                    if ((osVerInfo.dwMajorVersion == 5)
                        && (osVerInfo.dwMinorVersion == 1))
                    {
                        OSType = OS_TYPE.CLIENT;
                        OSFamily = OS_FAMILY.WINDOWS_XP;
                        OSUseType = OS_USE_TYPE.GENERIC;
                        ProductName = "Windows XP";

                        // editionName 
                        if (nonZero(osVerInfo.wSuiteMask & VER_SUITE_PERSONAL))
                        {
                            EditionName = "Home Edition";
                        }
                        else
                        {
                            EditionName = "Professional";
                        }
                    }
                    if ((osVerInfo.dwMajorVersion == 5)
                        && (osVerInfo.dwMinorVersion == 0))
                    {
                        // Family and name are fixed for 5.0, while OSType is chosen below from
                        // wProductType, unlike the 5.1 block.
                        OSFamily = OS_FAMILY.WINDOWS_2000;
                        OSUseType = OS_USE_TYPE.GENERIC;
                        ProductName = "Windows 2000";

                        // editionName 
                        if (osVerInfo.wProductType == VER_NT_WORKSTATION)
                        {
                            OSType = OS_TYPE.CLIENT;
                            EditionName = "Professional";
                        }
                        else
                        {
                            // Datacenter is checked before enterprise, so a mask of 0x0082 reports
                            // "Datacenter Server".
                            OSType = OS_TYPE.SERVER;
                            if (nonZero(osVerInfo.wSuiteMask & VER_SUITE_DATACENTER))
                            {
                                EditionName = "Datacenter Server";
                            }
                            else if (nonZero(osVerInfo.wSuiteMask & VER_SUITE_ENTERPRISE))
                            {
                                EditionName = "Advanced Server";
                            }
                            else
                            {
                                EditionName = "Server";
                            }
                        }
                    }

                    // Architecture text is set only for major 6 and above; on 5.x ArchitectureName
                    // stays "unknown" even though ProcessorTypeString holds the code.
                    if (osVerInfo.dwMajorVersion >= 6)
                    {
                        // Any other code, such as IA64 or ARM, leaves ArchitectureName at
                        // "unknown".
                        if (si.wProcessorArchitecture == PROCESSOR_ARCHITECTURE_AMD64)
                            this.ArchitectureName = "x64";
                        else if (si.wProcessorArchitecture == PROCESSOR_ARCHITECTURE_INTEL)
                            this.ArchitectureName = "x86";
                    }

                }
                else
                {
                    // Reached for non-NT platforms and for NT with major version 4 or lower; the
                    // raw version strings above are already filled.
                    Status = PARSE_RESULT.UNSUPPORTED_VERSION_ERROR;
                }

            }
            catch (Exception ex)
            {
                // Only written to the console. Status is left unchanged, so it does not show that
                // detection stopped early.
                System.Console.WriteLine(ex.ToString());
            }            
        }

        /// <summary>
        /// Used for suite-mask tests, where a short mask is promoted to int and ANDed with one
        /// single-bit constant.
        /// </summary>
        private static bool nonZero(int p)
        {
            // The AND gives either zero or that bit's positive value. Even for 0x8000, a
            // sign-extended mask such as 0xFFFF8000 ANDed with 0x8000 gives 0x8000, which is
            // positive.
            return p > 0;

        }
    }

    
    
}
