/*
 * Declares how shared code gets the SQLite connection to the local database.
 */
using SQLite;

namespace XForms
{

	public interface IDatabaseConnection
	{
		/// <summary>
		/// Returns the SQLite Connection Object.
		/// </summary>
		SQLiteConnection DbConnection();
	}
}
