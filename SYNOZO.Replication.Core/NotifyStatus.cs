using SYNOZO.Replication.Utility;
using System.Data.SQLite;
using ICSharpCode.SharpZipLib.Zip;
using System.Data.SqlClient;

namespace SYNOZO.Replication.Core
{
    public enum NotifyStatus
    {
        UPLOADING,
        UPLOAD_COMPLETE,
        UPLOAD_FAILURE,
        PARSING,
        PARSE_SUCCESS,
        PARSE_FAILURE,
    }
}
