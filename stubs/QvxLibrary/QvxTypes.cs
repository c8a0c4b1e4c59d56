// Stand-in for the QVX library (QvxLibrary.dll), which no registry serves: the enums, the
// exception, the log and the data contracts that the connector uses, written from its callers.
using System;

namespace QlikView.Qvx.QvxLibrary
{
    public enum QvxResult
    {
        QVX_UNKNOWN_ERROR,
        QVX_CONNECT_FAILED,
        QVX_NO_MORE_DATA,
        QVX_OTHER,
        QVX_SYNTAX_ERROR,
        QVX_UNEXPECTED_EOF,
        QVX_INVALID_FIELD,
        QVX_LOAD_FAILED,
        QVX_EXCEPTION,
        QVX_INVALID_REQUEST
    }

    public enum QvxLogFacility { Application }

    public enum QvxLogSeverity { Debug, Notice, Error, Fatal }

    public enum QvxFieldType
    {
        QVX_TEXT,
        QVX_SIGNED_INTEGER,
        QVX_IEEE_REAL,
        // The same 8-byte real under its other name.
        QVX_DOUBLE = QVX_IEEE_REAL
    }

    public enum QvxNullRepresentation { QVX_NULL_FLAG_SUPPRESS_DATA }

    public enum FieldAttrType { UNKNOWN, ASCII, INTEGER }

    /// <summary>
    /// Thrown to end a request with a result code that goes back to the host.
    /// </summary>
    public class QvxPleaseSendReplyException : Exception
    {
        public QvxResult Result { get; private set; }

        public QvxPleaseSendReplyException(QvxResult result, string message) : base(message)
        {
            Result = result;
        }
    }

    /// <summary>
    /// Writes one line a message on standard error; Debug lines only while logic logging is on.
    /// </summary>
    public static class QvxLog
    {
        private static bool logLogic_;

        public static void SetLogLevels(bool logLogic, bool logTransport)
        {
            logLogic_ = logLogic;
        }

        public static void Log(QvxLogFacility facility, QvxLogSeverity severity, string message)
        {
            if (severity == QvxLogSeverity.Debug && !logLogic_) return;
            Console.Error.WriteLine(facility + " " + severity + ": " + message);
        }
    }

    public class QvDataContractResponse
    {
    }

    public class Info : QvDataContractResponse
    {
        public string qMessage { get; set; }
    }

    public class QvDataContractDatabaseListResponse : QvDataContractResponse
    {
        public Database[] qDatabases { get; set; }
    }

    public class Database
    {
        public string qName { get; set; }
    }
}
