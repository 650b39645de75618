using Microsoft.EntityFrameworkCore;
using POS.Core.Entities;

namespace POS.Data;

/// <summary>The POS database. The caller picks the provider and connection in the options.</summary>
public class PosDbContext(DbContextOptions<PosDbContext> options) : DbContext(options)
{
    public DbSet<AppConfiguration> Configurations => Set<AppConfiguration>();
    public DbSet<Sale> Sales => Set<Sale>();
    public DbSet<Counter> Counters => Set<Counter>();
    public DbSet<AuditLog> AuditLogs => Set<AuditLog>();
}
