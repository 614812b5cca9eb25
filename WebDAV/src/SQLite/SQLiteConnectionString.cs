/*
 * Holds the path and the date-storage choice used to open a connection; the connection string is
 * simply the path.
 */
namespace SQLite
{
	internal class SQLiteConnectionString
	{
        public string ConnectionString { get; private set; }
		public string DatabasePath { get; private set; }
        public bool StoreDateTimeAsTicks { get; private set; }

		public SQLiteConnectionString(string databasePath, bool storeDateTimeAsTicks)
		{
            ConnectionString = databasePath;
            StoreDateTimeAsTicks = storeDateTimeAsTicks;

			DatabasePath = databasePath;
		}
	}	
}
