using System.Data.Linq;

namespace CloudNotes
{
    /// <summary>
    /// LINQ to SQL context for the on-device database; Items is its only table.
    /// </summary>
    public class dbDataContext : DataContext
    {
        // Pass the connection string to the base class.
        public dbDataContext(string connectionString)
            : base(connectionString)
        { }

        // Specify a single table for the baby memo.
        public Table<BabyMemo> Items;
    }
}
