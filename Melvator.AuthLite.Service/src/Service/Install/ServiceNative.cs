/*
 * P/Invoke declarations for the Windows service control manager functions in advapi32, with the
 * access-right flags, info levels and structures they take. A caller opens the manager with
 * OpenSCManager, opens a service with OpenService, passes ChangeServiceConfig2 a pointer to a
 * marshaled structure, and closes each handle with CloseServiceHandle. SetLastError on the first
 * three imports lets a caller read the Win32 error after a zero or IntPtr.Zero result.
 */
using System;
using System.Configuration.Install;
using System.ServiceProcess;
using System.Runtime.InteropServices;

namespace Melvator.AuthLite.Service.Install
{
    internal static class ServiceNative
    {
        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern
        IntPtr OpenSCManager(string machineName,
        string databaseName,
        ServiceControlAccessRights desiredAccess);

        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern IntPtr OpenService(IntPtr hSCManager,
        string serviceName,
        ServiceAccessRights desiredAccess);

        /// <summary>
        /// lpInfo must point to unmanaged memory laid out as the structure that dwInfoLevel
        /// selects, such as SERVICE_FAILURE_ACTIONS for SERVICE_CONFIG_FAILURE_ACTIONS.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern int ChangeServiceConfig2(IntPtr hService,
            ServiceConfig2InfoLevel dwInfoLevel,
            IntPtr lpInfo);

        [DllImport("advapi32.dll")]
        public static extern int CloseServiceHandle(IntPtr hSCObject);

    }

    [Flags]
    internal enum ServiceControlAccessRights : int
    {
        SC_MANAGER_CONNECT = 0x0001,
        SC_MANAGER_CREATE_SERVICE = 0x0002,
        SC_MANAGER_ENUMERATE_SERVICE = 0x0004,
        SC_MANAGER_LOCK = 0x0008,
        SC_MANAGER_QUERY_LOCK_STATUS = 0x0010,
        SC_MANAGER_MODIFY_BOOT_CONFIG = 0x0020,
        /// <summary>
        /// 0xF0000 ORed with every specific right above gives the full-access mask.
        /// </summary>
        SC_MANAGER_ALL_ACCESS =
        0xF0000 |
        SC_MANAGER_CONNECT |
        SC_MANAGER_CREATE_SERVICE |
        SC_MANAGER_ENUMERATE_SERVICE |
        SC_MANAGER_LOCK |
        SC_MANAGER_QUERY_LOCK_STATUS |
        SC_MANAGER_MODIFY_BOOT_CONFIG,
    }

    [Flags]
    internal enum ServiceAccessRights : int
    {
        SERVICE_QUERY_CONFIG = 0x00001,
        SERVICE_CHANGE_CONFIG = 0x00002,
        SERVICE_QUERY_STATUS = 0x00004,
        SERVICE_ENUMERATE_DEPENDENTS = 0x00008,
        SERVICE_START = 0x00010,
        SERVICE_STOP = 0x00020,
        SERVICE_PAUSE_CONTINUE = 0x00040,
        SERVICE_INTERROGATE = 0x00080,
        SERVICE_USER_DEFINED_CONTROL = 0x00100,
        SERVICE_ALL_ACCESS =
        (0xF0000 |
ServiceAccessRights.SERVICE_QUERY_CONFIG |
ServiceAccessRights.SERVICE_CHANGE_CONFIG |
ServiceAccessRights.SERVICE_QUERY_STATUS |
ServiceAccessRights.SERVICE_ENUMERATE_DEPENDENTS |
ServiceAccessRights.SERVICE_START |
ServiceAccessRights.SERVICE_STOP |
ServiceAccessRights.SERVICE_PAUSE_CONTINUE |
ServiceAccessRights.SERVICE_INTERROGATE |
ServiceAccessRights.SERVICE_USER_DEFINED_CONTROL)
    };

    internal enum ServiceConfig2InfoLevel : int
    {
        SERVICE_CONFIG_DESCRIPTION = 1,
        SERVICE_CONFIG_FAILURE_ACTIONS = 2
    }

    internal enum SC_ACTION_TYPE : uint
    {
        SC_ACTION_NONE = 0,
        SC_ACTION_RESTART = 1,
        SC_ACTION_REBOOT = 2,
        SC_ACTION_RUN_COMMAND = 3
    }

    internal struct SC_ACTION
    {
        [MarshalAs(UnmanagedType.U4)]
        public SC_ACTION_TYPE Type;
        [MarshalAs(UnmanagedType.U4)]
        public UInt32 Delay;
    }

    /// <summary>
    /// Fields follow the native order under C#'s default sequential layout. The strings marshal as
    /// ANSI, matching the ANSI entry point an import without a CharSet binds to, and lpsaActions
    /// must point to cActions SC_ACTION entries in unmanaged memory.
    /// </summary>
    internal struct SERVICE_FAILURE_ACTIONS
    {
        [MarshalAs(UnmanagedType.U4)]
        public UInt32 dwResetPeriod; //reset the failure count after this many seconds without failure

        [MarshalAs(UnmanagedType.LPStr)]
        public string lpRebootMsg;

        [MarshalAs(UnmanagedType.LPStr)]
        public string lpCommand;

        [MarshalAs(UnmanagedType.U4)]
        public UInt32 cActions;//num elements in array

        public IntPtr lpsaActions;//array to configure actions
    }
}
