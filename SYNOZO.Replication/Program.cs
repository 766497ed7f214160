namespace SYNOZO.Replication
{
    public class Program
    {
        public static void Main(string[] args)
        {
        }
    }
}
