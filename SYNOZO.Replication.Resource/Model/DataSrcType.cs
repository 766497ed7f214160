namespace SYNOZO.Replication.Resource.Model
{
    /// <summary>
    /// 来源类型(1:固定点供货商, 2:临时供货商)
    /// </summary>
    public enum DataSrcType
    {
        Schedule = 1,
        Manual = 2,
    }
}
