/*
 * Maps exceptions to a small set of COM-style HRESULT values and logs each one with that code
 * through Logger.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows.Forms;


namespace Britetec.Util
{
    /// <summary>
    /// Offers static functions to deal with exceptions, show message boxes and generate log messages.
    /// </summary>
    public static class ErrorHandler
    {
        /// <summary>
        /// Other and IgnoreAndFixLater lie outside the listed COM codes. GetHResult returns Other
        /// for anything it does not recognize.
        /// </summary>
        public enum HResult : uint
        {
            S_OK = 0,
            E_FAIL = 0x80004005,
            E_UNEXPECTED = 0x8000FFFF,
            E_NOTIMPL = 0x80004001,
            E_INVALIDARG = 0x80070057,
            Other = 0xFFFFFFFE,
            IgnoreAndFixLater = 0xFFFFFFFF,
        };

        public static bool StopApplicationOnVsdkOtherException = true;

        private static void KillProcess()
        {
            Process currentProcess = Process.GetCurrentProcess();
            if (currentProcess != null)
            {
                try
                {
                    currentProcess.Kill();
                }
                catch (Exception)
                {
                    // ignore
                }
            }
        }

        /// <summary>
        /// Null input, and COM codes other than E_FAIL and E_UNEXPECTED, give Other. Subclasses
        /// such as ArgumentNullException also map to E_INVALIDARG.
        /// </summary>
        public static HResult GetHResult(Exception e)
        {
            HResult result = HResult.Other;
            if (e != null)
            {
                if (e is COMException)
                {
                    // ErrorCode is a signed int. The unchecked cast turns -2147467259 into
                    // 0x80004005, which matches E_FAIL.
                    uint code = (uint) (e as System.Runtime.InteropServices.COMException).ErrorCode;
                    if(code == (uint)HResult.E_FAIL)
                        result = HResult.E_FAIL;
                    else if (code == (uint)HResult.E_UNEXPECTED)
                        result = HResult.E_UNEXPECTED;
                }
                else if (e is NotImplementedException)
                    result = HResult.E_NOTIMPL;
                else if (e is ArgumentException)
                    result = HResult.E_INVALIDARG;
            }
            return result;
        }

        public static HResult CheckException(Exception e, string format, params object[] args)
        {
            HResult hResult = GetHResult(e);

            // The message is the formatted text, then the HResult name in parentheses, then the
            // full exception text including the stack trace.
            string s = string.Format(format, args) + "(" + hResult.ToString() + "): " + e.ToString();
            Britetec.Util.Logger.Log(Britetec.Util.Logger.LogType.Error, s);
            return hResult;
        }
    }
}
