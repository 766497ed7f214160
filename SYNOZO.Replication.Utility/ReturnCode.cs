namespace SYNOZO.Replication.Utility
{
    /// <summary>
    /// 返回码
    /// </summary>
    public enum ReturnCode
    {
        UNDEFINED,
    }
}
