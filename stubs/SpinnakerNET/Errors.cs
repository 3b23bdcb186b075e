// Stand-in for the camera SDK, written from this library's callers.
using System;

namespace SpinnakerNET
{
    /// <summary>
    /// Numbered from zero here, whereas the SDK's error codes are negative numbers.
    /// </summary>
    public enum Error
    {
        SPINNAKER_ERR_SUCCESS,
        SPINNAKER_ERR_ERROR,
        SPINNAKER_ERR_NOT_AVAILABLE,
        SPINNAKER_ERR_INVALID_PARAMETER,
        SPINNAKER_ERR_ACCESS_DENIED,
        SPINNAKER_ERR_TIMEOUT,
        SPINNAKER_ERR_IO
    }

    public class SpinnakerException : Exception
    {
        public SpinnakerException(string message)
            : this(message, Error.SPINNAKER_ERR_ERROR)
        {
        }

        public SpinnakerException(string message, Error errorCode)
            : base(message)
        {
            ErrorCode = errorCode;
        }

        public Error ErrorCode { get; }
    }

    public enum AccessMode
    {
        NotImplemented,
        NoAccess,
        ReadOnly,
        WriteOnly,
        ReadWrite
    }
}
