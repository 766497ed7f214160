/*
 * States reported while a file uploads and while it is parsed afterwards.
 */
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
