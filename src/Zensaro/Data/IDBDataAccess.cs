using System;
using System.Data.Common;

namespace Zensaro.Data
{
	// Class Interface

	/// <summary>
	/// DataAccess Interface
	/// </summary>
	public interface IDBDataAccess
	{
		/// <summary>
		/// Open Connection
		/// </summary>
		/// <param name="connectionString"></param>
		void Open(String connectionString);

		/// <summary>
		/// Check Connection is Open
		/// </summary>
		/// <returns></returns>
		bool IsOpen();

		/// <summary>
		/// Close Connection
		/// </summary>
		void Close();

		/// <summary>
		/// Execute Reader
		/// </summary>
		/// <param name="commandText"></param>
		/// <returns></returns>
		DbDataReader ExecuteReader(String commandText);

		/// <summary>
		/// Execute Scalar
		/// </summary>
		/// <param name="commandText"></param>
		/// <returns></returns>
		object ExecuteScalar(String commandText);

		/// <summary>
		/// Execute Database Action
		/// </summary>
		/// <param name="commandText"></param>
		void ExecuteNonQuery(String commandText);

        /// <summary>
        /// BeginTransaction requests a write lock on database file.
        /// </summary>
        void BeginTransaction();

        /// <summary>
        /// End Transactions
        /// </summary>
        void EndTransaction();

        /// <summary>
        /// Commit Transactions
        /// </summary>
        void CommitTransaction();

		/// <summary>
		/// Roll Back
		/// </summary>
		void RollBack();
	}
}
