/*
 * Pins the observable behavior of SQLiteAccess with xUnit facts: exact exception messages and
 * inner exceptions, which calls need an open connection, how transactions keep or discard rows,
 * what the Get converters return and write back on DBNull or out-of-range input, and how attaching
 * and closing interact. Most facts build their files through NewDb, which leaves an open instance
 * with one row in table t, and later assertions count from that starting row. The constructor and
 * Dispose bracket every fact, so no file carries over between facts.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Data.SQLite;
using System.IO;
using Xunit;
using Zensaro.Data;
using Zensaro.Data.SQLite;

namespace SQLiteDataAccess.Tests
{
    /// <summary>
    /// Each test works on database files of its own in a temporary folder.
    /// </summary>
    public class SQLiteAccessTests : IDisposable
    {
        /// <summary>
        /// A fresh GUID per instance; xUnit builds a new class instance for every fact, so each
        /// fact gets its own folder.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "sqliteaccess-" + Guid.NewGuid());

        public SQLiteAccessTests()
        {
            Directory.CreateDirectory(folder);
        }

        public void Dispose()
        {
            // The recursive delete removes every database file the fact left behind, including the
            // attached ones.
            Directory.Delete(folder, true);
        }

        private string DbPath(string name = "test.db")
        {
            return Path.Combine(folder, name);
        }

        /// <summary>
        /// Creates a new database file holding table t (id, name) with one row (1, 'one').
        /// </summary>
        private SQLiteAccess NewDb(string name = "test.db")
        {
            SQLiteAccess db = new SQLiteAccess();
            db.Create(DbPath(name));
            db.ExecuteNonQuery("CREATE TABLE t (id INTEGER PRIMARY KEY, name TEXT)");
            db.ExecuteNonQuery("INSERT INTO t VALUES (1, 'one')");
            // The instance is returned still open and the caller owns it; NewDb().Dispose() is
            // used when only the file is needed.
            return db;
        }

        [Fact]
        public void Create_MakesFileAndLeavesItOpen()
        {
            using (SQLiteAccess db = new SQLiteAccess())
            {
                db.Create(DbPath());

                Assert.True(File.Exists(DbPath()));
                // Create both writes the file and opens a connection, so no Open call is needed
                // afterwards.
                Assert.True(db.IsOpen());
            }
        }

        [Fact]
        public void Create_EmptyNameFails_ExistingFileIsLeftClosed()
        {
            using (SQLiteAccess db = new SQLiteAccess())
            {
                // Create wraps its argument check: the outer message is generic and the reason
                // sits in InnerException.
                Exception ex = Assert.Throws<Exception>(() => db.Create(""));
                Assert.Equal("Could not create the database.", ex.Message);
                Assert.Equal("DB File Name is required.", ex.InnerException.Message);

                // An existing zero-byte file makes Create return without throwing and without
                // opening it.
                File.WriteAllBytes(DbPath(), new byte[0]);
                db.Create(DbPath());
                Assert.False(db.IsOpen());
            }
        }

        [Fact]
        public void Open_AllFormsOpenAnExistingFile()
        {
            NewDb().Dispose();

            // The path constructor opens the file at once.
            using (SQLiteAccess db = new SQLiteAccess(DbPath()))
            {
                Assert.Equal("one", db.ExecuteScalar("SELECT name FROM t WHERE id = 1"));
            }

            using (SQLiteAccess db = new SQLiteAccess())
            {
                db.Open(DbPath());
                Assert.True(db.IsOpen());

                // Calling Open again on an already open instance, here with the false argument,
                // still leaves a working connection; count(*) comes back as Int64, hence 1L.
                db.Open(DbPath(), false);
                Assert.Equal(1L, db.ExecuteScalar("SELECT count(*) FROM t"));
            }
        }

        [Fact]
        public void Open_MissingFileOrEmptyNameFails()
        {
            string missing = DbPath("missing.db");
            using (SQLiteAccess db = new SQLiteAccess())
            {
                // The message quotes the given path, and for an empty name the quotes are empty.
                Assert.Equal($"Open failed on '{missing}'.", Assert.Throws<Exception>(() => db.Open(missing)).Message);
                Assert.Equal("Open failed on ''.", Assert.Throws<Exception>(() => db.Open("")).Message);
                // A failed Open must not create the file as a side effect.
                Assert.False(File.Exists(missing));
            }

            // The path constructor throws the same message as Open.
            Assert.Equal($"Open failed on '{missing}'.", Assert.Throws<Exception>(() => new SQLiteAccess(missing)).Message);
        }

        [Fact]
        public void Close_LeavesItClosedAndOpenableAgain()
        {
            using (SQLiteAccess db = NewDb())
            {
                Assert.True(db.IsOpen());

                db.Close();

                Assert.False(db.IsOpen());
                // After Close, ExecuteScalar refuses with this message instead of a driver error.
                Assert.Equal("Error. Database is not open.", Assert.Throws<Exception>(() => db.ExecuteScalar("SELECT 1")).Message);

                // Reopening the same instance after Close gives full access again.
                db.Open(DbPath());
                Assert.Equal("one", db.ExecuteScalar("SELECT name FROM t WHERE id = 1"));
            }
        }

        [Fact]
        public void ExecuteNonQuery_RunsStatements()
        {
            using (SQLiteAccess db = NewDb())
            {
                db.ExecuteNonQuery("UPDATE t SET name = 'uno' WHERE id = 1");

                Assert.Equal("uno", db.ExecuteScalar("SELECT name FROM t WHERE id = 1"));
            }
        }

        [Fact]
        public void Commands_BadSqlCarrySQLitesMessage()
        {
            using (SQLiteAccess db = NewDb())
            {
                // Driver errors are wrapped in a plain Exception whose message is "Error. "
                // followed by SQLite's own text, so the table name still shows.
                Exception ex = Assert.Throws<Exception>(() => db.ExecuteNonQuery("INSERT INTO nowhere VALUES (1)"));
                Assert.StartsWith("Error. ", ex.Message);
                Assert.Contains("no such table: nowhere", ex.Message);

                Assert.StartsWith("Error. ", Assert.Throws<Exception>(() => db.ExecuteScalar("SELEC 1")).Message);
                Assert.StartsWith("Error. ", Assert.Throws<Exception>(() => db.ExecuteReader("SELEC 1")).Message);
                Assert.StartsWith("Error. ", Assert.Throws<Exception>(() => db.ExecuteDataTable("SELEC 1")).Message);
            }
        }

        [Fact]
        public void Commands_AreRefusedWhenNotOpen()
        {
            using (SQLiteAccess db = new SQLiteAccess())
            {
                // The exact texts differ by method: ExecuteNonQuery and ExecuteScalar prefix
                // "Error. " and the others do not, so callers matching messages must match each
                // one.
                Assert.Equal("Error. Database is not open.", Assert.Throws<Exception>(() => db.ExecuteNonQuery("SELECT 1")).Message);
                Assert.Equal("Error. Database is not open.", Assert.Throws<Exception>(() => db.ExecuteScalar("SELECT 1")).Message);
                Assert.Equal("Database is not open.", Assert.Throws<Exception>(() => db.ExecuteReader("SELECT 1")).Message);
                Assert.Equal("Database is not open.", Assert.Throws<Exception>(() => db.ExecuteDataTable("SELECT 1")).Message);
                Assert.Equal("Database is not open.", Assert.Throws<Exception>(() => db.BeginTransaction()).Message);
                // Attach reports its own failure text naming the file rather than the not-open
                // message.
                Assert.Equal("Failed to attach database 'x.db'.", Assert.Throws<Exception>(() => db.Attach("x.db", "x")).Message);
            }
        }

        [Fact]
        public void ExecuteScalar_ReturnsFirstColumnOfFirstRowOrNull()
        {
            using (SQLiteAccess db = NewDb())
            {
                db.ExecuteNonQuery("INSERT INTO t VALUES (2, NULL)");

                // Only the first column of the first row is returned; SQLite integers arrive as
                // Int64, so 1L.
                Assert.Equal(1L, db.ExecuteScalar("SELECT id, name FROM t ORDER BY id"));
                // A NULL cell gives DBNull.Value while an empty result gives null, letting callers
                // tell the two apart.
                Assert.Equal(DBNull.Value, db.ExecuteScalar("SELECT name FROM t WHERE id = 2"));
                Assert.Null(db.ExecuteScalar("SELECT name FROM t WHERE id = 99"));
            }
        }

        [Fact]
        public void ExecuteReader_BothFormsReadRows()
        {
            using (SQLiteAccess db = NewDb())
            {
                using (DbDataReader reader = db.ExecuteReader("SELECT id, name FROM t"))
                {
                    Assert.True(reader.Read());
                    Assert.Equal("one", reader["name"]);
                    Assert.False(reader.Read());
                }

                // The out overload hands back the concrete SQLiteDataReader for typed getters; the
                // caller must dispose it.
                SQLiteDataReader typed;
                db.ExecuteReader("SELECT name FROM t", out typed);
                using (typed)
                {
                    Assert.True(typed.Read());
                    Assert.Equal("one", typed.GetString(0));
                }
            }
        }

        [Fact]
        public void ExecuteDataTable_FillsRowsAndColumns()
        {
            using (SQLiteAccess db = NewDb())
            {
                db.ExecuteNonQuery("INSERT INTO t VALUES (2, 'two')");

                DataTable table = db.ExecuteDataTable("SELECT id, name FROM t ORDER BY id");

                // Column names come from the select list and rows keep the ORDER BY order, so
                // index 1 is id 2.
                Assert.Equal(new[] { "id", "name" }, new[] { table.Columns[0].ColumnName, table.Columns[1].ColumnName });
                Assert.Equal(2, table.Rows.Count);
                Assert.Equal("two", table.Rows[1]["name"]);
            }
        }

        [Fact]
        public void Transaction_CommittedWorkStays()
        {
            NewDb().Dispose();

            // Driven through the IDBDataAccess interface to show the transaction calls belong to
            // it.
            IDBDataAccess db = new SQLiteAccess(DbPath());
            db.BeginTransaction();
            db.ExecuteNonQuery("INSERT INTO t VALUES (2, 'two')");
            db.CommitTransaction();
            db.EndTransaction();
            ((IDisposable)db).Dispose();

            using (SQLiteAccess other = new SQLiteAccess(DbPath()))
            {
                // Count 2 is the starting row plus row 2, seen from a second instance, so the
                // commit reached the file.
                Assert.Equal(2L, other.ExecuteScalar("SELECT count(*) FROM t"));
            }
        }

        [Fact]
        public void Transaction_UncommittedWorkIsGone_AndOnlyOneAtATime()
        {
            using (SQLiteAccess db = NewDb())
            {
                db.BeginTransaction();
                db.ExecuteNonQuery("INSERT INTO t VALUES (2, 'two')");
                // A second BeginTransaction while one is set throws rather than nesting.
                Assert.Equal("Transaction already exists. Unable to create a new transaction.",
                    Assert.Throws<Exception>(() => db.BeginTransaction()).Message);
                db.RollBack();

                db.BeginTransaction();
                db.ExecuteNonQuery("INSERT INTO t VALUES (3, 'three')");
                // EndTransaction with no argument discards the insert, just as
                // EndTransaction(false) does below.
                db.EndTransaction();

                db.BeginTransaction();
                db.ExecuteNonQuery("INSERT INTO t VALUES (4, 'four')");
                db.EndTransaction(false);

                // Rows 2, 3 and 4 were all discarded, leaving only the starting row, and no
                // transaction object remains.
                Assert.Equal(1L, db.ExecuteScalar("SELECT count(*) FROM t"));
                Assert.Null(db.Transaction);

                // Commit keeps the transaction set until it is ended.
                db.BeginTransaction();
                db.ExecuteNonQuery("INSERT INTO t VALUES (5, 'five')");
                db.CommitTransaction();
                Assert.Throws<Exception>(() => db.BeginTransaction());
                db.EndTransaction();

                db.BeginTransaction();
                db.ExecuteNonQuery("INSERT INTO t VALUES (6, 'six')");
                // EndTransaction(true) keeps row 6 without a separate commit.
                db.EndTransaction(true);

                // Rows 1, 5 and 6 remain, giving 3.
                Assert.Equal(3L, db.ExecuteScalar("SELECT count(*) FROM t"));
            }
        }

        [Fact]
        public void Converters_ReadDatabaseValues()
        {
            using (SQLiteAccess db = NewDb())
            {
                db.ExecuteNonQuery("CREATE TABLE v (s TEXT, d DATETIME, b INTEGER, i INTEGER)");
                // The DATETIME column stores text; a leap-day value checks that GetDbDateTime
                // parses it to the exact DateTime.
                db.ExecuteNonQuery("INSERT INTO v VALUES ('text', '2024-02-29 13:45:00', 1, 42)");

                using (DbDataReader reader = db.ExecuteReader("SELECT s, d, b, i FROM v"))
                {
                    Assert.True(reader.Read());
                    string s = null;
                    DateTime d = DateTime.MinValue;
                    bool b = false;
                    int i = 0;

                    Assert.True(db.GetDbString(reader["s"], ref s));
                    Assert.True(db.GetDbDateTime(reader["d"], ref d));
                    Assert.True(db.GetDbBool(reader["b"], ref b));
                    Assert.True(db.GetDbInt32(reader["i"], ref i));

                    Assert.Equal("text", s);
                    Assert.Equal(new DateTime(2024, 2, 29, 13, 45, 0), d);
                    Assert.True(b);
                    Assert.Equal(42, i);
                }
            }
        }

        [Fact]
        public void Converters_DBNullAndBadValuesGiveFalse()
        {
            // No file is opened, because the converters and fixers work without a connection.
            SQLiteAccess db = new SQLiteAccess();
            string s = "old";
            DateTime kept = new DateTime(2000, 1, 1);
            bool b = true;
            int i = 7;

            // On DBNull each converter returns false, but they write back differently: the string
            // becomes empty, the bool false and the int 0, while the DateTime keeps its old value.
            Assert.False(db.GetDbString(DBNull.Value, ref s));
            Assert.False(db.GetDbDateTime(DBNull.Value, ref kept));
            Assert.False(db.GetDbBool(DBNull.Value, ref b));
            Assert.False(db.GetDbInt32(DBNull.Value, ref i));
            Assert.Equal(string.Empty, s);
            Assert.Equal(new DateTime(2000, 1, 1), kept);
            Assert.False(b);
            Assert.Equal(0, i);

            s = "old";
            Assert.False(db.GetDbString(null, ref s));
            Assert.Equal(string.Empty, s);
            Assert.False(db.GetDbDateTime("not a date", ref kept));
            Assert.Equal(new DateTime(2000, 1, 1), kept);
            // GetDbBool accepts no string, even "1", so it returns false.
            Assert.False(db.GetDbBool("1", ref b));
            // 3000000000 exceeds Int32.MaxValue (2147483647), so the conversion fails, returns
            // false and zeroes i.
            Assert.False(db.GetDbInt32(3000000000L, ref i));
            Assert.Equal(0, i);
        }

        [Fact]
        public void Fixers_DoubleQuotes_NullGivesFalse()
        {
            SQLiteAccess db = new SQLiteAccess();
            string both = "a\"b'c";
            string none = null;

            // FixInvalidDBCharacters runs FixFowardSlash, then FixSingleQuote.
            Assert.True(db.FixInvalidDBCharacters(ref both));
            // Each double quote and each single quote is doubled: a"b'c becomes a""b''c.
            Assert.Equal("a\"\"b''c", both);

            // A null reference is refused with false by both methods rather than throwing.
            Assert.False(db.FixInvalidDBCharacters(ref none));
            Assert.False(db.FixSingleQuote(ref none));
        }

        [Fact]
        public void Attach_QueriesAliasTables_ThenDetach()
        {
            // The apostrophe in the file name checks that Attach handles paths containing quotes.
            NewDb("it's other.db").Dispose();

            using (SQLiteAccess db = NewDb())
            {
                db.Attach(DbPath("it's other.db"), "other");
                Assert.Equal("one", db.ExecuteScalar("SELECT name FROM other.t WHERE id = 1"));

                db.Detach("other");
                // After Detach the alias no longer resolves, and detaching it again reports its
                // own failure message.
                Assert.Throws<Exception>(() => db.ExecuteScalar("SELECT name FROM other.t"));
                Assert.Equal("Failed to detach database 'other'.", Assert.Throws<Exception>(() => db.Detach("other")).Message);
            }
        }

        [Fact]
        public void Close_DetachesOnlyWhatIsStillAttached()
        {
            NewDb("a.db").Dispose();
            NewDb("b.db").Dispose();

            using (SQLiteAccess db = NewDb())
            {
                db.Attach(DbPath("a.db"), "a");
                db.Attach(DbPath("b.db"), "b");
                db.Detach("a");

                // Close runs with alias b still attached and alias a already detached, and must
                // not throw.
                db.Close();
                Assert.False(db.IsOpen());

                // Opening another file drops what was attached to the earlier connection.
                db.Open(DbPath());
                db.Attach(DbPath("a.db"), "a");
                // Opening b.db while a.db is attached to the earlier connection must succeed, and
                // the following Close must not fail over the dropped alias.
                db.Open(DbPath("b.db"));
                db.Close();
                Assert.False(db.IsOpen());
            }
        }

        [Fact]
        public void TableExists_FindsOnlyExistingTables()
        {
            using (SQLiteAccess db = NewDb())
            {
                Assert.True(db.TableExists("t"));
                Assert.False(db.TableExists("missing"));
                // A name carrying quotes and an always-true clause still yields false, so the
                // lookup matches the name as a whole.
                Assert.False(db.TableExists("t' OR '1'='1"));
            }
        }

        [Fact]
        public void Dispose_ClosesTheConnection()
        {
            SQLiteAccess db = NewDb();
            using (db)
            {
                Assert.True(db.IsOpen());
            }

            // IsOpen stays callable after Dispose and reports false.
            Assert.False(db.IsOpen());
        }
    }
}
