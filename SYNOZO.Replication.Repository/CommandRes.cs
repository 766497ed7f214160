namespace SYNOZO.Replication.Repository
{
    /// <summary>
    /// 数据库脚本
    /// </summary>
    public static class CommandRes
    {
        /// <summary>
        /// 枚举名称以 @name 开头的数据库
        /// </summary>
        public static readonly string EnumerableDB = "select name from master.dbo.sysdatabases where name like concat(@name, '%')";
    }
}
