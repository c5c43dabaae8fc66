using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SQLite;
using System.IO;

namespace Zensaro.Data.SQLite
{
    /// <summary>
    /// SQLite Database Access
    /// </summary>
    public class SQLiteAccess : IDBDataAccess, IDisposable
    {
        /// <summary>
        /// isDisposed guards Dispose so that it runs its work at most once.
        /// </summary>
        private bool isDisposed;
        /// <summary>
        /// transaction holds at most one open transaction; it is null when none is active.
        /// </summary>
        private SQLiteTransaction transaction;
        private List<string> attachedAliases = new List<string>();

        private SQLiteConnection Connection { get; set; }

        /// <summary>
        /// Gets the current SQLite Transaction
        /// </summary>
        public SQLiteTransaction Transaction 
        {
            get 
            {
                return (transaction);
            }
        }


        /// <summary>
        /// SQLiteAccess Constructor
        /// </summary>
        public SQLiteAccess()
            : base()
        {
            Connection = null;
        }

        /// <summary>
        /// SQLiteAccess Constructor
        /// </summary>
        /// <param name="databaseFile">Database File Name</param>
        public SQLiteAccess(string databaseFile)
            : base()
        {
            Connection = null;

            // This constructor throws if the file does not exist, and it always turns constraints
            // on.
            Open(databaseFile);
        }

        /// <summary>
        /// Open Database
        /// </summary>
        /// <param name="databaseName">Database File Name</param>
        public void Open(string databaseName)
        {
            Open(databaseName, true);
        }

        /// <summary>
        /// Open Database
        /// </summary>
        /// <param name="databaseName">Database File Name</param>
        /// <param name="enforceConstraints">If true, apply constraints</param>
        public void Open(string databaseName, bool enforceConstraints)
        {
            // Every failure in here, including the two checks below, reaches the caller as
            // DBOpenFailed with the file name, and the original exception is not kept.
            try
            {
                if (string.IsNullOrEmpty(databaseName))
                {
                    throw new Exception(SQLiteDataAccess.SQLiteAccessResource.DBFileNameRequired);
                }

                // Open refuses a missing file so that a mistyped path cannot quietly produce a new
                // empty database; use Create for new files.
                if (!File.Exists(databaseName))
                {
                    throw new Exception(
                        string.Format(
                            SQLiteDataAccess.SQLiteAccessResource.DBDoesNotExist,
                            databaseName));
                }

                // Open the database
                open(databaseName);

                if (enforceConstraints)
                {
                    EnforceConstraints();
                }

            }
            catch (Exception)
            {
                // Something bad happened.
                throw new Exception(
                    string.Format(
                        SQLiteDataAccess.SQLiteAccessResource.DBOpenFailed,
                        databaseName));
            }
        }

        /// <summary>
        /// Private open function
        /// </summary>
        /// <param name="databaseName">Database File Name</param>
        private void open(string databaseName)
        {
            // Make sure we have established the connection.
            if (Connection == null)
            {
                Connection = new SQLiteConnection();
            }

            // If we are currently open, close the connection.
            if (Connection.State != ConnectionState.Closed)
            {
                // The connection object is reused, and ADO.NET does not allow ConnectionString to
                // change while it is open, so any earlier database is closed first.
                Connection.Close();
                // The databases attached to it are gone with it.
                attachedAliases.Clear();
            }

            // Prepare the connection string - adding the datasource, page size
            Connection.ConnectionString = string.Format(
                SQLiteDataAccess.SQLiteAccessResource.ConnectionString,
                databaseName,
                SQLiteDataAccess.SQLiteAccessResource.DefaultPageSize,
                SQLiteDataAccess.SQLiteAccessResource.DefaultCacheSize,
                SQLiteDataAccess.SQLiteAccessResource.DefaultSynchronous);

            // SQLite creates the file if it is missing, which is what Create relies on. The page
            // size of 16384 from the resource only takes effect when a file is first created.
            Connection.Open();
        }

        /// <summary>
        /// Makes sure FK constraints are on
        /// </summary>
        private void EnforceConstraints()
        {
            using (SQLiteCommand command = Connection.CreateCommand())
            {
                command.CommandText = SQLiteDataAccess.SQLiteAccessResource.PragmaForeignKeys;
                command.ExecuteNonQuery();

                command.CommandText = SQLiteDataAccess.SQLiteAccessResource.PragmaCheckConstraints;
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Close Database
        /// </summary>
        public void Close()
        {
            // The transaction is disposed without a commit, so closing discards any work not yet
            // committed.
            EndTransaction();

            if (IsOpen())
            {
                // Detach removes each alias from the list, so loop over a copy.
                foreach (string alias in new List<string>(attachedAliases))
                {
                    Detach(alias);
                }

                Connection.Close();

                Connection.Dispose();
                Connection = null;
            }
        }

        /// <summary>
        /// Check Database Open Status
        /// </summary>
        /// <returns>true, if database is open; false, otherwise.</returns>
        public bool IsOpen()
        {
            if (Connection == null)
            {
                return false;
            }

            // A connection that is still Connecting counts as not open, so commands are refused
            // until Open has finished.
            if ((Connection.State == ConnectionState.Broken) ||
                (Connection.State == ConnectionState.Closed) ||
                (Connection.State == ConnectionState.Connecting))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Create a Database
        /// </summary>
        /// <param name="databaseName">Database Name</param>
        public void Create(string databaseName)
        {
            try
            {
                if (string.IsNullOrEmpty(databaseName))
                {
                    throw new Exception(SQLiteDataAccess.SQLiteAccessResource.DBFileNameRequired);
                }

                // When the file already exists, Create does nothing, leaves any current connection
                // as it was and does not open the file.
                if (File.Exists(databaseName))
                {
                    // The method returns early instead of throwing, so calling Create on an
                    // existing file is allowed.
                    return;
                }

                // Open the database
                open(databaseName);
            }
            catch (Exception ex)
            {
                throw new Exception(
                    SQLiteDataAccess.SQLiteAccessResource.DBCreationFailed,
                    ex);
            }
        }

        /// <summary>
        /// Execute Database Reader
        /// </summary>
        /// <param name="commandText">Command Text</param>
        /// <returns></returns>
        public DbDataReader ExecuteReader(string commandText)
        {
            SQLiteDataReader reader = null;

            // The caller owns the returned reader and must close it.
            ExecuteReader(commandText, out reader);

            return reader;
        }

        /// <summary>
        /// Execute Database Reader
        /// </summary>
        /// <param name="commandText">Command to execute</param>
        /// <param name="reader">Reader, as returned from executing the query</param>
        public void ExecuteReader(string commandText, out SQLiteDataReader reader)
        {
            reader = null;

            // If the database isn't open, throw an exception
            if (!IsOpen())
            {
                throw new Exception(FormatDbNotOpenMsg());
            }

            try
            {
                using (SQLiteCommand command = Connection.CreateCommand())
                {
                    if (transaction != null)
                    {
                        // Commands join the current transaction whenever one is active.
                        command.Transaction = transaction;
                    }

                    command.CommandText = commandText;

                    // Execute the Reader
                    reader = command.ExecuteReader();
                }
            }
            catch (Exception e)
            {
                // Only the message of the original exception is carried over, after the
                // ProblemDetected prefix.
                throw new Exception(FormatProblemDetectedMsg(e.Message));
            }
        }

        /// <summary>
        /// Execute Data Table
        /// </summary>
        /// <param name="commandText">Command Text</param>
        /// <returns></returns>
        public DataTable ExecuteDataTable(string commandText)
        {
            if (!IsOpen())
            {
                throw new Exception(FormatDbNotOpenMsg());
            }

            DataTable dt = new DataTable();

            try
            {
                // Create the Data Adapter and Fill the Table; disposing it also disposes its
                // select command.
                using (SQLiteDataAdapter adapter = new SQLiteDataAdapter(commandText, Connection))
                {
                    adapter.Fill(dt);
                }
            }
            catch (Exception e)
            {
                throw new Exception(FormatProblemDetectedMsg(e.Message));
            }

            return (dt);
        }

        /// <summary>
        /// Execute Scalar
        /// </summary>
        /// <param name="commandText">Command Text</param>
        /// <returns>First Column of the Result Row, which was obtained by running the query</returns>
        public object ExecuteScalar(string commandText)
        {
            try
            {
                if (!IsOpen())
                {
                    throw new Exception(FormatDbNotOpenMsg());
                }

                object result = null;

                using (IDbCommand command = Connection.CreateCommand())
                {
                    if (transaction != null)
                    {
                        command.Transaction = transaction;
                    }

                    command.CommandText = commandText;
                    // Prepare compiles the statement before it runs, so SQL errors surface here
                    // and are wrapped like any other failure.
                    command.Prepare();

                    // ADO.NET returns null when the query yields no rows and DBNull.Value when the
                    // first column of the first row is NULL; TableExists depends on the null case.
                    result = command.ExecuteScalar();
                }

                return result;
            }
            catch (Exception e)
            {
                throw new Exception(FormatProblemDetectedMsg(e.Message));
            }
        }

        /// <summary>
        /// Run the query
        /// </summary>
        /// <param name="commandText">Command Text</param>
        /// <remarks>Use transactions to speed up large changes.</remarks>
        public void ExecuteNonQuery(string commandText)
        {
            try
            {
                if (IsOpen())
                {
                    using (IDbCommand command = Connection.CreateCommand())
                    {
                        if (transaction != null)
                        {
                            command.Transaction = transaction;
                        }

                        command.CommandText = commandText;
                        command.ExecuteNonQuery();
                    }
                }
                else
                {
                    throw new Exception(FormatDbNotOpenMsg());
                }
            }
            catch (Exception e)
            {
                throw new Exception(FormatProblemDetectedMsg(e.Message));
            }
        }

        /// <summary>
        /// Create a new transaction
        /// </summary>
        /// <remarks>The end user must call CommitTransaction and/or EndTransaction to cover all bases.</remarks>
        public void BeginTransaction()
        {
            if (!IsOpen())
            {
                throw new Exception(FormatDbNotOpenMsg());
            }

            // Only one transaction may exist at a time; a second BeginTransaction throws rather
            // than nesting.
            if (transaction != null)
            {
                throw new Exception(SQLiteDataAccess.SQLiteAccessResource.FailedNewTransaction);
            }

            transaction = Connection.BeginTransaction();
        }

        /// <summary>
        /// Commit transaction
        /// </summary>
        public void CommitTransaction()
        {
            if (transaction != null)
            {
                // Commit leaves the field set, so EndTransaction must still be called before
                // BeginTransaction will succeed again; otherwise BeginTransaction throws
                // FailedNewTransaction.
                transaction.Commit();
            }
        }

        /// <summary>
        /// End the current transaction
        /// </summary>
        public void EndTransaction()
        {
            if (transaction != null)
            {
                transaction.Dispose();
                transaction = null;
            }
        }

        /// <summary>
        /// End the current transaction
        /// </summary>
        /// <param name="commitTransaction">If true, commit before ending</param>
        public void EndTransaction(bool commitTransaction)
        {
            if (transaction != null)
            {
                // Commit happens before Dispose, so work is kept only when commitTransaction is
                // true. A failed commit still ends the transaction before the error goes on.
                try
                {
                    if (commitTransaction)
                    {
                        CommitTransaction();
                    }
                }
                finally
                {
                    transaction.Dispose();
                    transaction = null;
                }
            }
        }

        /// <summary>
        /// Roll back transaction
        /// </summary>
        public void RollBack()
        {
            if (transaction != null)
            {
                transaction.Rollback();

                transaction.Dispose();
                transaction = null;
            }
        }

        /// <summary>
        /// Convert DB String To C# String.
        /// </summary>
        /// <param name="dbData">String Data From DataReader</param>
        /// <param name="value">Reference Value</param>
        /// <returns>If Succeed Return True, Else Return False.</returns>
        public bool GetDbString(object dbData, ref string value)
        {
            // Reset first so that every false return leaves an empty string.
            value = string.Empty;

            if (DBNull.Value.Equals(dbData))
            {
                return false;
            }

            try
            {
                // A plain null is not DBNull, so it reaches ToString and throws; the catch turns
                // that into false with value empty.
                value = dbData.ToString();
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Convert DB DateTime To C# DateTime.
        /// </summary>
        /// <param name="dbData">DateTime Data From DataReader</param>
        /// <param name="value">Reference Value</param>
        /// <returns>If Succeed Return True, Else Return False.</returns>
        public bool GetDbDateTime(object dbData, ref DateTime value)
        {
            // Unlike the other converters, this one does not reset value, so on DBNull or a failed
            // conversion the caller's previous value stays.
            if (DBNull.Value.Equals(dbData))
            {
                return false;
            }

            try
            {
                value = Convert.ToDateTime(dbData);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Convert DB Boolean To C# Boolean.
        /// </summary>
        /// <param name="dbData">Boolean Data From DataReader</param>
        /// <param name="value">Reference Value</param>
        /// <returns>If Succeed Return True, Else Return False.</returns>
        public bool GetDbBool(object dbData, ref bool value)
        {
            value = false;

            if (DBNull.Value.Equals(dbData))
            {
                return false;
            }

            try
            {
                // Numbers convert as nonzero to true, so 1L gives true, and the strings "True" and
                // "false" parse. The string "1" throws, and the method returns false with value
                // false.
                value = Convert.ToBoolean(dbData);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Convert DB Integer To C# Integer.
        /// </summary>
        /// <param name="dbData">Integer Data From DataReader</param>
        /// <param name="value">Reference Value</param>
        /// <returns>If Succeed Return True, Else Return False.</returns>
        public bool GetDbInt32(object dbData, ref int value)
        {
            value = 0;

            if (DBNull.Value.Equals(dbData))
            {
                return false;
            }

            try
            {
                // Convert rounds to the nearest even number, so 2.5 gives 2 and 3.5 gives 4; a
                // long of 3000000000 overflows, and the method returns false with value 0.
                value = Convert.ToInt32(dbData);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Fix Invalid Characters in a String.
        /// </summary>
        /// <param name="inputString">Orginally String</param>
        /// <returns></returns>
        public bool FixInvalidDBCharacters(ref string inputString)
        {
            // Each quote kind is doubled, so a"b'c becomes a""b''c. The && stops after a first
            // failure, which only happens for a null string.
            if ((FixFowardSlash(ref inputString)) &&
                (FixSingleQuote(ref inputString)))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Fix Invalid Double Quote in a string.
        /// </summary>
        /// <param name="inputString">Orginally String</param>
        /// <returns></returns>
        public bool FixFowardSlash(ref string inputString)
        {
            try
            {
                inputString = inputString.Replace(@"""", "\"\"");

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Fix Invalid Single Quote in a string.
        /// </summary>
        /// <param name="inputString">Orginally String</param>
        /// <returns></returns>
        public bool FixSingleQuote(ref string inputString)
        {
            try
            {
                // A doubled single quote is how SQL writes one quote inside a quoted literal, so
                // O'Brien becomes O''Brien.
                inputString = inputString.Replace("'", "''");

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Attaches another database to the current database.
        /// </summary>
        /// <param name="databaseName">Database file to attach</param>
        /// <param name="alias">Alias to refer to the database file</param>
        public void Attach(string databaseName, string alias)
        {
            try
            {
                string escapedName = databaseName;
                // The AttachDatabase template puts the file name inside single quotes, so quotes
                // in the path must be doubled first.
                FixSingleQuote(ref escapedName);

                ExecuteNonQuery(
                    string.Format(
                        SQLiteDataAccess.SQLiteAccessResource.AttachDatabase,
                        escapedName,
                        alias));

                attachedAliases.Add(alias);
            }
            catch
            {
                // Something bad happened
                throw new Exception(
                    string.Format(
                        SQLiteDataAccess.SQLiteAccessResource.DBFailedAttach, 
                        databaseName));
            }
        }

        /// <summary>
        /// Detach an attached database.
        /// </summary>
        /// <remarks>
        /// Note: Can't detach the main database.
        /// </remarks>
        /// <param name="databaseName">Database to detach</param>
        public void Detach(string databaseName)
        {
            try
            {
                string escapedName = databaseName;
                // The DetachDatabase template also quotes its argument. The argument here is the
                // alias given to Attach, not a file name.
                FixSingleQuote(ref escapedName);

                ExecuteNonQuery(
                    string.Format(
                    SQLiteDataAccess.SQLiteAccessResource.DetachDatabase,
                    escapedName));

                attachedAliases.Remove(databaseName);
            }
            catch
            {
                // Something bad happened
                throw new Exception(string.Format(SQLiteDataAccess.SQLiteAccessResource.DBFailedDetach, databaseName));
            }
        }

        /// <summary>
        /// Returns true if the given table has already been created.
        /// </summary>
        /// <param name="tableName"></param>
        /// <returns></returns>
        public bool TableExists(string tableName)
        {
            // sqlite_master is the table where SQLite keeps track of its schema, so we
            // can use this to check for the table.
            FixSingleQuote(ref tableName);

            // sqlite_master lists only tables of the main database, and "=" compares the name byte
            // for byte, so "Orders" does not match a table stored as "orders".
            object result = ExecuteScalar(string.Format("SELECT name FROM sqlite_master WHERE type='table' AND name='{0}'", tableName));
            
            // Any row at all means the table exists; the returned name itself is not checked.
            if (result == null)
                return false;
            
            return true;
        }

        /// <summary>
        /// Dispose method for IDisposable interface
        /// </summary>
        public void Dispose() 
        {
            Dispose(true);
            // The connection is released here, so the finalizer has nothing left to do.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Protected Dispose that releases the connection
        /// </summary>
        /// <param name="disposing">value false only if from finalizer</param>
        protected virtual void Dispose(bool disposing) 
        {
            if (!isDisposed) 
            {
                // On the finalizer path the connection is left alone, because it may already have
                // been finalized itself.
                if (disposing) 
                {
                    // Failures while closing are ignored so that Dispose never throws.
                    try
                    {
                        if (Connection != null)
                        {
                            if (Connection.State != ConnectionState.Closed)
                            {
                                Connection.Close();
                            }

                            Connection.Dispose();
                            Connection = null;
                        }
                    }
                    catch
                    {
                    }
                }

                // Set even on the finalizer path, so later calls do nothing.
                isDisposed = true;
            }
        }

        /// <summary>
        /// Destructor for the SQLiteAccess class
        /// </summary>
        ~SQLiteAccess()
        {
            // Do not re-create Dispose clean-up code here.
            Dispose(false);
        }

        /// <summary>
        /// Formats a message for when the database isn't open, but should be
        /// </summary>
        /// <returns></returns>
        private string FormatDbNotOpenMsg()
        {
            // Get the name of the file that we have a connection string to.
            string dbName = string.Empty;

            if ((Connection != null) && 
                (!string.IsNullOrEmpty(Connection.ConnectionString)))
            {
                dbName = Path.GetFileName(Connection.ConnectionString);
            }

            return string.Format(SQLiteDataAccess.SQLiteAccessResource.DBNotOpen, dbName);
        }

        /// <summary>
        /// Formats a message with an error that was detected in attempting to access
        /// the SQLite database
        /// </summary>
        /// <param name="msg">message to append to the raw message</param>
        /// <returns>formatted message</returns>
        private string FormatProblemDetectedMsg(string msg)
        {
            // The result is ProblemDetected, a space and then the original message.
            return SQLiteDataAccess.SQLiteAccessResource.ProblemDetected + " " + msg;
        }
    }
}
