/*
 * Exception carrying a failure kind plus the type name and message of the exception behind the
 * failure. IsRecoverable is true only for TransportError and CallExecutionRecoverableError. Every
 * other kind, CallExecutionError included, reports false.
 */
#region Using directives

using System;

#endregion

namespace Renrilio.InputAccel.RemoteAccess
{
    public sealed class RemoteCallFailedException : Exception
    {
        private string _targetExceptionClassName;
        private string _targetExceptionMessage;
        private RemoteCallFailedKind _errorCode;

        /// <summary>
        /// The base constructor gets no message. Message is overridden instead, so its text is
        /// rebuilt from the stored fields on each read.
        /// </summary>
        public RemoteCallFailedException(
            RemoteCallFailedKind code, string targetExceptionClass, string targetExceptionMessage)
        {
            _errorCode = code;
            _targetExceptionClassName = targetExceptionClass;
            _targetExceptionMessage = targetExceptionMessage;
        }

        /// <summary>
        /// Example: TransportError with class System.TimeoutException and message "timed out" reads
        /// "IsRecovarable: True, Target Exception class: System.TimeoutException, Target exception
        /// message: timed out".
        /// </summary>
        public override string Message
        {
            get
            {
                return "IsRecovarable: " + IsRecoverable + ", Target Exception class: " + _targetExceptionClassName +
                    ", Target exception message: " + _targetExceptionMessage;
            }
        }

        public string TargetExceptionClassName
        {
            get
            {
                return _targetExceptionClassName;
            }
        }

        public string TargetExceptionMessage
        {
            get
            {
                return _targetExceptionMessage;
            }
        }

        public RemoteCallFailedKind RemoteCallFailedKind
        {
            get
            {
                return _errorCode;
            }
        }


        public bool IsRecoverable
        {
            get
            {
                return _errorCode == RemoteCallFailedKind.CallExecutionRecoverableError || 
                    _errorCode == RemoteCallFailedKind.TransportError;
            }
        }
    }
}
