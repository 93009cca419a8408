/*
 * EF Core context backed by SQLite. Each new context reads the "DefaultConnection" connection
 * string from appsettings.json in the application base directory. It maps MeasureNotFoundDb to the
 * "MeasureNotFound" table and ConfigDB to the "Config" table.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.Extensions.Configuration;
using Braroro.Elvovia.TC.Omnia.RtmsAdapter.Data.Models;

namespace Braroro.Elvovia.TC.Omnia.RtmsAdapter.Data
{
	public class RtmsContext : DbContext
	{
		public DbSet<MeasureNotFoundDb> MeasuresNotFound { get; set; }
		
		protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
		{

			// Built on every OnConfiguring call, so each new context reads the file again.
			IConfigurationRoot configuration = new ConfigurationBuilder()
				.SetBasePath(AppDomain.CurrentDomain.BaseDirectory)
				.AddJsonFile("appsettings.json")
				.Build();
			optionsBuilder.UseSqlite(configuration.GetConnectionString("DefaultConnection"));
		}
		
		protected override void OnModelCreating(ModelBuilder modelBuilder)
		{
			modelBuilder.Entity<MeasureNotFoundDb>().ToTable("MeasureNotFound");
			
			modelBuilder.Entity<MeasureNotFoundDb>(entity =>
			{
				// The key is composite: a second row with the same unit id and timestamp is a
				// duplicate. ExternalId is not part of the key.
				entity.HasKey(e => new { e.DetectionUnitId, e.TimeStamp });
				entity.Property(e => e.DetectionUnitId);
				entity.Property(e => e.ExternalId);
				entity.Property(e => e.TimeStamp);
			});
						
			// ConfigDB has no DbSet property, but mapping it here lets Set<ConfigDB>() and
			// EnsureCreated include its table.
			modelBuilder.Entity<ConfigDB>().ToTable("Config");

			modelBuilder.Entity<ConfigDB>(entity => {
				entity.HasKey(e => e.Key);
				entity.Property(e => e.Key);
				entity.Property(e => e.Value);
			});

			base.OnModelCreating(modelBuilder);
		}
	}
}
