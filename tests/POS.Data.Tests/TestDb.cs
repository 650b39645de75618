/*
 * Gives each test its own SQLite file in the temp folder, with the schema created up front, and
 * deletes the file on Dispose.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using POS.Data;

namespace POS.Data.Tests;

/// <summary>A temporary SQLite database file, made with EnsureCreated and deleted on Dispose.</summary>
public sealed class TestDb : IDisposable
{
    private readonly string _path = Path.Combine(Path.GetTempPath(), $"pos-test-{Guid.NewGuid():N}.db");

    public TestDb()
    {
        // Pooling=False stops pooled connections from holding the file open when Dispose deletes
        // it.
        Factory = new PooledDbContextFactory<PosDbContext>(new DbContextOptionsBuilder<PosDbContext>()
            .UseSqlite($"Data Source={_path};Pooling=False").Options);
        using var db = Factory.CreateDbContext();
        db.Database.EnsureCreated();
    }

    public IDbContextFactory<PosDbContext> Factory { get; }

    public void Dispose() => File.Delete(_path);
}
