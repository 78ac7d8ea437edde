using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;

namespace LearningUtils.Core.Persistence;

/// <summary>Lets dotnet-ef build the context to generate migrations; the app never uses it.</summary>
public class DesignTimeDbContextFactory : IDesignTimeDbContextFactory<LearningUtilsDbContext>
{
    public LearningUtilsDbContext CreateDbContext(string[] args) =>
        new(new DbContextOptionsBuilder<LearningUtilsDbContext>().UseSqlite("Data Source=design.db").Options);
}
