using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Windows.Forms;

namespace Britetec.Util
{
    /// <summary>
    /// This class is used as single point of access to centralized errorhandling
    /// </summary>
    public static class ErrorHandler
    {
        /// <summary>
        /// Indicates if the VSDK should shut down the application should any critical (still possible to run) errors being logged
        /// </summary>
        public static bool StopApplicationOnVsdkOtherException = true;

        /// <summary>
        /// HResult mappings from exceptions
        /// </summary>
        [SuppressMessage("Microsoft.Naming", "CA1717:OnlyFlagsEnumsShouldHavePluralNames",
            Justification = "Keep name HResult to be syncronoize with literature")]
        [SuppressMessage("Microsoft.Design", "CA1028:SupportRequired", Justification = "To be resolved")]
        public enum HResult : uint
        {
            /// <summary>
            /// Returned when no error is thrown
            /// </summary>
            S_OK = 0,

            /// <summary>
            /// Generic Failure
            /// </summary>
            E_FAIL = 0x80004005,

            /// <summary>
            /// Catastrophic Failure
            /// </summary>
            E_UNEXPECTED = 0x8000FFFF,

            /// <summary>
            /// Not Implemented
            /// </summary>
            E_NOTIMPL = 0x80004001,

            /// <summary>
            /// Invalid arguments passed to the function
            /// </summary>
            E_INVALIDARG = 0x80070057,

            /// <summary>
            /// Unable to map to a meaningful HRESULT
            /// </summary>
            Other = 0xFFFFFFFE,

            /// <summary>
            /// Ignore and resolve later for naming consistency with VSDK
            /// </summary>
            [SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "Lat",
                Justification = "Keep name to be syncronoize with namings in VSDK")]
            [SuppressMessage("Microsoft.Naming", "CA1720:IdentifiersShouldNotContainTypeNames", MessageId = "long",
                Justification = "Keep name to be syncronoize with namings in VSDK")]
            IgnoreAndFixLater = 0xFFFFFFFF
        }

        /// <summary>
        /// Sample implementation of Native COMException hresult extraction
        /// </summary>
        /// <param name="e">The exeption to handle</param>
        /// <returns>Return a failure code according to hr code</returns>
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0",
            Justification = "e is used, but it is a 'simple', so will pass statements without an error")]
        public static HResult GetHResult(Exception e)
        {
            // Null, unknown exception types, and COM codes other than E_FAIL and E_UNEXPECTED all
            // map to Other.
            HResult hr = HResult.Other;
            if (e != null)
            {
                if (e is System.Runtime.InteropServices.COMException)
                {
                    // ErrorCode is a signed int; the cast reinterprets its bits so it compares
                    // with the uint enum values, for example -2147467259 becomes 0x80004005.
                    uint errorCode = (uint)(e as System.Runtime.InteropServices.COMException).ErrorCode;
                    if (errorCode == (uint)HResult.E_FAIL)
                    {
                        hr = HResult.E_FAIL;
                    }
                    else if (errorCode == (uint)HResult.E_UNEXPECTED)
                    {
                        hr = HResult.E_UNEXPECTED;
                    }
                }
                else if (e is NotImplementedException)
                {
                    hr = HResult.E_NOTIMPL;
                }
                else if (e is ArgumentException)
                {
                    // Derived types such as ArgumentNullException and ArgumentOutOfRangeException
                    // also map here.
                    hr = HResult.E_INVALIDARG;
                }
            }

            return hr;
        }

        /// <summary>
        /// Appends to a current exeption message and logs it
        /// </summary>
        /// <param name="e">Current exception to handle</param>
        /// <param name="format">C/C++ style printf string</param>
        /// <param name="args">params to use with format</param>
        [SuppressMessage("Microsoft.Naming", "CA1720:IdentifiersShouldNotContainTypeNames", MessageId = "0",
            Justification = "Keep parameter to be syncronoize with signatures in VSDK")]
        [SuppressMessage("Microsoft.Usage", "CA2200:RethrowToPreserveStackDetails", Justification = "To be resolved")]
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Centralized error handling")]
        [SuppressMessage("Microsoft.Globalization", "CA1305:SpecifyIFormatProvider", MessageId = "Britetec.Util.Logger.Log(Britetec.Util.Logger.LogType,System.String,System.Object[])", Justification = "To be resolved")]
        public static HResult CheckException(Exception e, string format, params object[] args)
        {
            // e must not be null, because the message below calls e.ToString(). format and args go
            // through string.Format, so the placeholders in format must match args.
            HResult hr = GetHResult(e);

            // document the origin of the exception
            string msg = string.Format(format, args) + "(" + hr.ToString() + "): " + e.ToString();

            // The whole message is passed as the format with no args, so braces in the exception
            // text are written as they stand. Error entries are always flushed.
            Logger.Log(Logger.LogType.Error, msg);
            return hr;
        }

        /// <summary>
        /// Not to be used, please apply fix for breakpoint on throw in visual studio instead
        /// </summary>
        private static void KillProcess()
        {
            // Only kill once, not for each exception
            Process me = Process.GetCurrentProcess();
            if (me != null)
            {
                try
                {
                    me.Kill();
                }
                catch (Exception)
                {
                    //
                    // Do nothing
                    // The process was just killed to fast and an exception is thrown
                    // The result is just wanted...
                }

            }
        }
    }
}
