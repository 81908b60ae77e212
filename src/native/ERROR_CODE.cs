/*
 * Result codes that Start returns by casting the native start call's int: zero means success, and
 * each failure has its own negative value.
 */
namespace DrateRo.HID {
    using System;

    public enum ERROR_CODE : int {
        ERROR_OK = 0,
        ERROR_DRATERO_INTER_DLL_NOT_FOUNT = -1,
        ERROR_DRATERO_LIC_DLL_NOT_FOUND = -2,
        ERROR_LICENSE_VALIDATION_FAILED = -3,
        [Obsolete("此值已过时")]
        ERROR_SERVICE_START_FAILED = -4,
        ERROR_LICENSE_TYPE_NOT_MATCH = -5,
        ERROR_LICENSE_NOT_BEGIN = -6,
        ERROR_LICENSE_EXPIRED = -7,
        ERROR_UNKNOWN = -8,
    }
}
