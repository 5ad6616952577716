namespace ValleTra.WinShell.COMInterfaces
{
    using System;
    using System.Runtime.InteropServices;

    /// <summary>
    /// HRESULT values returned by PreserveSig shell methods. Bit 31 set marks failure, bits 16 to
    /// 26 hold the facility and the low 16 bits hold the code. S_OK, NOERROR and S_FALSE have bit
    /// 31 clear, so they count as success.
    /// </summary>
    internal class COMErrors
    {        
        // Represents a success code that indicates the successfull completion of a desired operation.  
        public const UInt32 NOERROR = 0x00000000;
        // Represents a catastrophic failure.  
        public const UInt32 E_UNEXPECTED = 0x8000FFFF;
        // Represents the return value for methods that are not implemented.  
        public const UInt32 E_NOTIMPL = 0x80004001;
        // Represents a general failure.  
        public const UInt32 E_FAIL = 0x80004005;
        // Ran out of memory.
        public const UInt32 E_OUTOFMEMORY = 0x8007000e;
        // One or more arguments are not valid.  
        public const uint E_INVALIDARG = 0x80070057;
        // Represents a failure to fetch the requested interface.  
        public const UInt32 E_NOINTERFACE = 0x80004002;
        // Invalid pointer.
        public const UInt32 E_POINTER = 0x80004003;
        /// <summary>
        /// Facility 7 wraps a Win32 error code in the low 16 bits. Here that code is 6, the invalid
        /// handle error. Likewise E_INVALIDARG 0x80070057 wraps Win32 error 87 and E_ACCESSDENIED
        /// wraps 5.
        /// </summary>
        public const UInt32 E_HANDLE = 0x80070006;
        // Operation aborted.  
        public const UInt32 E_ABORT = 0x80004004;
        // Access is denied.  
        public const UInt32 E_ACCESSDENIED = 0x80070005;
        // Returned when an asynchronous operation is requested, and the call will be completed at a later time.  
        // In this situation the final success/failure is conveyed via an implementation of the IAsyncOperation interface.  
        public const UInt32 E_PENDING = 0x8000000A;


        // Thread local storage failure  
        public const UInt32 CO_E_INIT_TLS = 0x80004006;
        // Get shared memory allocator failure  
        public const UInt32 CO_E_INIT_SHARED_ALLOCATOR = 0x80004007;
        // Get memory allocator failure  
        public const UInt32 CO_E_INIT_MEMORY_ALLOCATOR = 0x80004008;
        // Unable to initialize class cache  
        public const UInt32 CO_E_INIT_CLASS_CACHE = 0x80004009;
        // Unable to initialize RPC services  
        public const UInt32 CO_E_INIT_RPC_CHANNEL = 0x8000400A;
        // Cannot set thread local storage channel control  
        public const UInt32 CO_E_INIT_TLS_SET_CHANNEL_CONTROL = 0x8000400B;
        // Could not allocate thread local storage channel control  
        public const UInt32 CO_E_INIT_TLS_CHANNEL_CONTROL = 0x8000400C;
        // The user supplied memory allocator is unacceptable  
        public const UInt32 CO_E_INIT_UNACCEPTED_USER_ALLOCATOR = 0x8000400D;
        // OLE Service could not bind object                   
        public const UInt32 CO_E_INIT_SCM_MUTEX_EXISTS = 0x8000400E;
        // OLE Service could not bind object                   
        public const UInt32 CO_E_INIT_SCM_FILE_MAPPING_EXISTS = 0x8000400F;
        // OLE Service could not bind object                   
        public const UInt32 CO_E_INIT_SCM_MAP_VIEW_OF_FILE = 0x80004010;
        // OLE Service could not bind object                   
        public const UInt32 CO_E_INIT_SCM_EXEC_FAILURE = 0x80004011;
        /// <summary>
        /// Like the CO_E codes around them, these have facility 0 and codes counting up from
        /// 0x4006.
        /// </summary>
        public const UInt32 CO_E_INIT_ONLY_SINGLE_THREADED = 0x80004012;
        public const UInt32 CO_E_CANT_REMOTE = 0x80004013;
        // The server name is not valid  
        public const UInt32 CO_E_BAD_SERVER_NAME = 0x80004014;
        public const UInt32 CO_E_WRONG_SERVER_IDENTITY = 0x80004015;
        // DDE is not enabled  
        public const UInt32 CO_E_OLE1DDE_DISABLED = 0x80004016;
        public const UInt32 CO_E_RUNAS_SYNTAX = 0x80004017;
        // Internal Creation of new process failed  
        public const UInt32 CO_E_CREATEPROCESS_FAILURE = 0x80004018;
        // RunAs CreateProcess Failed for reason other than access failure  
        public const UInt32 CO_E_RUNAS_CREATEPROCESS_FAILURE = 0x80004019;
        // RunAs CreateProcess Failed for failure due to failed logon  
        public const UInt32 CO_E_RUNAS_LOGON_FAILURE = 0x8000401A;
        public const UInt32 CO_E_LAUNCH_PERMSSION_DENIED = 0x8000401B;
        // Could not start service entry  
        public const UInt32 CO_E_START_SERVICE_FAILURE = 0x8000401C;
        public const UInt32 CO_E_REMOTE_COMMUNICATION_FAILURE = 0x8000401D;
        public const UInt32 CO_E_SERVER_START_TIMEOUT = 0x8000401E;
        // Clsreg is inconsistent  
        public const UInt32 CO_E_CLSREG_INCONSISTENT = 0x8000401F;
        // Iidreg is inconsistent  
        public const UInt32 CO_E_IIDREG_INCONSISTENT = 0x80004020;
        // Operation not supported  
        public const UInt32 CO_E_NOT_SUPPORTED = 0x80004021;
        // Library indicated it has been reloaded, but DllCanUnloadNow says otherwise  
        public const UInt32 CO_E_RELOAD_DLL = 0x80004022;
        // Install service returned non-specific MSI error  
        public const UInt32 CO_E_MSI_ERROR = 0x80004023;
        // In a no-impersonate activation attempt to create a object server outside the object's client's context   
        public const UInt32 CO_E_ATTEMPT_TO_CREATE_OUTSIDE_CLIENT_CONTEXT = 0x80004024;
        // Server which received the activation request is unable to pause due to a wait  
        public const UInt32 CO_E_SERVER_PAUSED = 0x80004025;
        // Server which received the unpause request as able to unpause  
        public const UInt32 CO_E_SERVER_NOT_PAUSED = 0x80004026;
        // Class is disabled as a result of system policy  
        public const UInt32 CO_E_CLASS_DISABLED = 0x80004027;
        // Class is not available due to the .NET runtime not being installed  
        public const UInt32 CO_E_CLRNOTAVAILABLE = 0x80004028;
        public const UInt32 CO_E_ASYNC_WORK_REJECTED = 0x80004029;
        public const UInt32 CO_E_SERVER_INIT_TIMEOUT = 0x8000402A;
        // An attempt to create a security context in ActivateActivity failed because no impersonation token was provided  
        public const UInt32 CO_E_NO_SECCTX_IN_ACTIVATE = 0x8000402B;
        /// <summary>
        /// The sequence skips from 0x402B to 0x4030, so these values are not contiguous with the
        /// ones above.
        /// </summary>
        public const UInt32 CO_E_TRACKER_CONFIG = 0x80004030;
        // The pool name was either ill-formated or was not configured on the computer  
        public const UInt32 CO_E_THREADPOOL_CONFIG = 0x80004031;
        // A safe mode dll did not support the ISxsActivate interface.  
        public const UInt32 CO_E_SXS_CONFIG = 0x80004032;
        // A syntax error was encountered while parsing the principal name  
        public const UInt32 CO_E_MALFORMED_SPN = 0x80004033;

        // The operation completed successfully.  
        public const uint S_OK = 0x00000000;
        // The operation completed successfully, but the return values are such that it failed.Some functions return this value as a negative failure code that doesn't indicate the reason for the error.  
        public const uint S_FALSE = 0x00000001;

    }
}
