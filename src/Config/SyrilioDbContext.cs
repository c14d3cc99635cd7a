/*
 * Maps four entities to their tables for EF Core, each keyed by one column whose value the
 * application supplies instead of the database.
 */
using Microsoft.EntityFrameworkCore;

namespace Syrilio.Config;

public sealed class SyrilioDbContext(DbContextOptions<SyrilioDbContext> options) : DbContext(options)
{
    /// <summary>
    /// Each set is fetched through Set&lt;T&gt;() on every access, relying on the mappings below.
    /// </summary>
    public DbSet<Clifor.CliforEntity> Clifor => Set<Clifor.CliforEntity>();
    public DbSet<Personale.PersonaleEntity> Personale => Set<Personale.PersonaleEntity>();
    public DbSet<Funzioni.FunzioneEntity> Funzioni => Set<Funzioni.FunzioneEntity>();
    public DbSet<Articoli.ArticoloEntity> Articoli => Set<Articoli.ArticoloEntity>();

    /// <summary>
    /// Only table, key and key column names are configured; all other properties follow EF Core
    /// conventions.
    /// </summary>
    protected override void OnModelCreating(ModelBuilder model)
    {
        model.Entity<Clifor.CliforEntity>(e =>
        {
            e.ToTable("GCF_ANAGRAFICA");
            e.HasKey(x => x.IdConto);
            // ValueGeneratedNever makes EF insert the key set on the entity, so callers must
            // assign a unique IdConto before adding.
            e.Property(x => x.IdConto).HasColumnName("ID_CONTO").ValueGeneratedNever();
        });

        model.Entity<Personale.PersonaleEntity>(e =>
        {
            e.ToTable("PER_ANAGRAFICA");
            e.HasKey(x => x.IdDipendente);
            e.Property(x => x.IdDipendente).HasColumnName("ID_DIPENDENTE").ValueGeneratedNever();
        });

        model.Entity<Funzioni.FunzioneEntity>(e =>
        {
            e.ToTable("MSQ_FUNZIONI");
            e.HasKey(x => x.IdFunzione);
            e.Property(x => x.IdFunzione).HasColumnName("ID_FUNZIONE").ValueGeneratedNever();
        });

        model.Entity<Articoli.ArticoloEntity>(e =>
        {
            e.ToTable("ART_ANAGRAFICA");
            e.HasKey(x => x.IdArticolo);
            e.Property(x => x.IdArticolo).HasColumnName("ID_ARTICOLO").ValueGeneratedNever();
        });
    }
}
