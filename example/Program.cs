/*
 * Runs as a top-level program that takes one database path. It opens the file when it exists and
 * creates it otherwise. The notes table is added only when absent, so every run appends two more
 * rows. It then prints all rows through the typed converters.
 */
using System;
using System.Data.Common;
using System.IO;
using Zensaro.Data.SQLite;

// A caller of the library: creates or opens the file, writes two rows in a transaction and reads
// them back.
if (args.Length != 1)
{
    Console.Error.WriteLine("usage: dotnet run --project example -- <file.db>");
    // A nonzero exit code signals the wrong argument count.
    return 1;
}

using (SQLiteAccess db = new SQLiteAccess())
{
    if (File.Exists(args[0]))
    {
        db.Open(args[0]);
    }
    else
    {
        db.Create(args[0]);
    }

    if (!db.TableExists("notes"))
    {
        db.ExecuteNonQuery("CREATE TABLE notes (id INTEGER PRIMARY KEY, text TEXT, done INTEGER, created DATETIME)");
    }

    db.BeginTransaction();
    db.ExecuteNonQuery("INSERT INTO notes (text, done, created) VALUES ('Buy milk', 0, datetime('now', 'localtime'))");
    // The doubled quote is SQL's escape for one apostrophe inside a literal.
    db.ExecuteNonQuery("INSERT INTO notes (text, done, created) VALUES ('Call O''Brien', 1, datetime('now', 'localtime'))");
    // Commit must come before EndTransaction, because ending without it discards the inserts.
    db.CommitTransaction();
    db.EndTransaction();

    using (DbDataReader reader = db.ExecuteReader("SELECT id, text, done, created FROM notes ORDER BY id"))
    {
        while (reader.Read())
        {
            int id = 0;
            string text = null;
            bool done = false;
            DateTime created = DateTime.MinValue;

            db.GetDbInt32(reader["id"], ref id);
            db.GetDbString(reader["text"], ref text);
            db.GetDbBool(reader["done"], ref done);
            db.GetDbDateTime(reader["created"], ref created);

            Console.WriteLine($"{id}\t{text}\tdone={done}\t{created:yyyy-MM-dd HH:mm:ss}");
        }
    }

    db.Close();
}

return 0;
