/*
 * Entity Framework Core context with one DbSet for each of ten entity types; with no
 * OnModelCreating, EF Core conventions name each table after its DbSet property and use each
 * entity's Id as key. Program calls EnsureCreated on it at start-up.
 */
using Microsoft.EntityFrameworkCore;
using GALREVAN.APIGateway.Admin.Infrastructure.Context.AM;

namespace GALREVAN.APIGateway.Admin.Infrastructure
{
    public class APIMngDbContext : DbContext
    {
        public APIMngDbContext(DbContextOptions<APIMngDbContext> options) : base(options)
        {
        }

        public DbSet<AmApi> AmApi { get; set; }

        public DbSet<AmApplication> AmApplication { get; set; }

        public DbSet<AmPolicy> AmPolicy { get; set; }

        public DbSet<AmToken> AmToken { get; set; }

        public DbSet<AmSubscriber> AmSubscriber { get; set; }

        public DbSet<AmSubscriberMapApi> AmSubscriberMapApi { get; set; }

        public DbSet<AmSubscriberMapApplication> AmSubscriberMapApplication { get; set; }

        public DbSet<AmCategory> AmCategory { get; set; }

        public DbSet<AmCategoryMapApplication> AmCategoryMapApplication { get; set; }

        public DbSet<AmGlobalConfig> AmGlobalConfig { get; set; }
    }
}
