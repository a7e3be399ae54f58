// Test support: fresh PostgreSQL databases built from src/schema.sql and the KSQL helpers (stubs/Platform/Sql/*.sql),
// dropped on Dispose. Admin connection from KD_TEST_PG (default Host=localhost;Username=kd;Password=kd;Database=postgres).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Kingdee.BOS;
using Npgsql;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class DbFixture : IDisposable
{
    private static readonly string Admin = Environment.GetEnvironmentVariable("KD_TEST_PG")
        ?? "Host=localhost;Username=kd;Password=kd;Database=postgres";
    private readonly List<string> databases = new List<string>();

    /// <summary>A fresh business database whose LogDBContext is a fresh log database.</summary>
    public Context Ctx { get; private set; }

    public DbFixture()
    {
        Ctx = NewContext(true);
    }

    public Context NewContext(bool withLogDb)
    {
        return Kingdee.BOS.Stubs.ContextFactory.Create(NewDatabase(), withLogDb ? NewDatabase() : null);
    }

    /// <summary>Raw SQL (PostgreSQL, no translation) on the Context's database, for seeding.</summary>
    public void Exec(Context c, string sql)
    {
        using (NpgsqlConnection conn = new NpgsqlConnection(c.ConnectionString))
        using (NpgsqlCommand cmd = new NpgsqlCommand(sql, conn))
        {
            conn.Open();
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>The first value of a raw SQL query on the Context's database (null for no row or NULL).</summary>
    public object Scalar(Context c, string sql)
    {
        using (NpgsqlConnection conn = new NpgsqlConnection(c.ConnectionString))
        using (NpgsqlCommand cmd = new NpgsqlCommand(sql, conn))
        {
            conn.Open();
            object v = cmd.ExecuteScalar();
            return v is DBNull ? null : v;
        }
    }

    private string NewDatabase()
    {
        string name = "kdtest_" + Guid.NewGuid().ToString("N").Substring(0, 12);
        AdminExec("CREATE DATABASE " + name);
        databases.Add(name);
        NpgsqlConnectionStringBuilder b = new NpgsqlConnectionStringBuilder(Admin) { Database = name };
        string dir = AppDomain.CurrentDomain.BaseDirectory;
        IEnumerable<string> files = new[] { Path.Combine(dir, "schema.sql") }
            .Concat(Directory.GetFiles(Path.Combine(dir, "Sql"), "*.sql").OrderBy(f => f, StringComparer.Ordinal));
        using (NpgsqlConnection conn = new NpgsqlConnection(b.ConnectionString))
        {
            conn.Open();
            foreach (string file in files)
                using (NpgsqlCommand cmd = new NpgsqlCommand(File.ReadAllText(file), conn)) cmd.ExecuteNonQuery();
        }
        return b.ConnectionString;
    }

    private static void AdminExec(string sql)
    {
        using (NpgsqlConnection conn = new NpgsqlConnection(Admin))
        using (NpgsqlCommand cmd = new NpgsqlCommand(sql, conn))
        {
            conn.Open();
            cmd.ExecuteNonQuery();
        }
    }

    public void Dispose()
    {
        NpgsqlConnection.ClearAllPools();
        foreach (string name in databases)
        {
            try { AdminExec("DROP DATABASE IF EXISTS " + name + " WITH (FORCE)"); } catch (NpgsqlException) { }
        }
    }
}
