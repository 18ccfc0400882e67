/*
 * Gives EF Core design-time tools, such as migrations, an AppDbContext backed by a local SQLite
 * file, ignoring args.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;

namespace PelveNor.Core.Data;

public class DesignTimeDbContextFactory : IDesignTimeDbContextFactory<AppDbContext>
{
    public AppDbContext CreateDbContext(string[] args)
    {
        var optionsBuilder = new DbContextOptionsBuilder<AppDbContext>();
        // The relative path resolves against the tool's working directory.
        optionsBuilder.UseSqlite("Data Source=design_time.db");
        return new AppDbContext(optionsBuilder.Options);
    }
}
