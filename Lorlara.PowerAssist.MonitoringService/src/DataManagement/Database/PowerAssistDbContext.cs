using Ardalis.SmartEnum;
using Lorlara.PowerAssist.DataManagement.Database.Entities;
using Lorlara.PowerAssist.DataManagement.Database.Enums;
using Microsoft.EntityFrameworkCore;

namespace Lorlara.PowerAssist.DataManagement.Database
{
    /// <summary>
    /// The SQLite log database: the UPS units seen, their readings and their events.
    /// </summary>
    public class PowerAssistDbContext : DbContext
    {
        public PowerAssistDbContext(DbContextOptions<PowerAssistDbContext> options) : base(options)
        {
        }

        public DbSet<Entities.Ups> Ups { get; set; }
        public DbSet<Event> Event { get; set; }
        public DbSet<Reading> Reading { get; set; }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            modelBuilder.Entity<Entities.Ups>().HasIndex(u => u.UniqueIdentifier).IsUnique();
            // The reading type table holds one row for each ReadingTypes member.
            modelBuilder.Entity<ReadingType>().HasData(SmartEnum<ReadingTypes>.List.Select(r => new ReadingType { Id = r.Value, Name = r.Name }));
        }
    }
}
