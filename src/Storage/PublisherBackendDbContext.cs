/*
 * EF Core context for the module's Postgres tables. ConfigureConventions turns every JObject
 * property into a jsonb column and every StoredFraudReport into JSON text, both through
 * Newtonsoft. OnModelCreating adds the composite and alternate keys, the registration's owned and
 * one-to-one parts, and the cascading parent link of the feedback tree. QrScans and CustomerScans
 * are read-only views of the Scans set, not tables of their own.
 */
using Core.CustomerProperties.Storage;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PublisherBackend.Storage.Models;
using PublisherBackend.Storage.Models.CustomerProperties.Tags;
using PublisherBackend.Storage.Models.Shop;

namespace PublisherBackend.Storage;

public class PublisherBackendDbContext(DbContextOptions<PublisherBackendDbContext> options) : DbContext(options)
{
    public DbSet<CustomerRegistration> CustomerRegistrations { get; set; }
    public DbSet<CustomerExternalId> CustomerExternalIds { get; set; }
    public DbSet<DbMarketplaceEmail> MarketplacesEmails { get; set; }
    public DbSet<CustomerSourceOption> CustomerSourceOptions { get; set; }
    public DbSet<Campaign> Campaigns { get; set; }
    public DbSet<CustomerStatistic> CustomersStatistic { get; set; }
    public DbSet<CustomerBalance> CustomerBalances { get; set; }
    public DbSet<DbAccrual> Accruals { get; set; }
    public DbSet<DbPayroll> Payrolls { get; set; }
    public DbSet<ShopOrder> ShopOrders { get; set; }
    public DbSet<Scan> Scans { get; set; }
    /// <summary>
    /// Each returns the Scans DbSet typed as IQueryable, so queries hit the same table and nothing
    /// can be added through these properties.
    /// </summary>
    public IQueryable<Scan> QrScans => Scans;
    public IQueryable<Scan> CustomerScans => Scans;
    public DbSet<CustomerCard> CustomerCards { get; set; }
    public DbSet<StoredCustomerProperty> CustomersProperties { get; set; }
    public DbSet<StoredFraudReportPublisherModel> FraudReports { get; set; }
    public DbSet<CustomerFraudReport> CustomerFraudReports { get; set; }
    public DbSet<CustomerFeedbackNode> CustomerFeedbackNodes { get; set; }
    public DbSet<CustomerFeedback> CustomerFeedbacks { get; set; }
    public DbSet<Models.Tag.Tag> Tags { get; set; }
    public DbSet<Models.Tag.CustomerTag> CustomerTags { get; set; }
    public DbSet<TagTitle> TagsTitles { get; set; }

    protected override void ConfigureConventions(ModelConfigurationBuilder builder)
    {
        // Applies to every JObject property in the model, such as Def, DestinationDef and
        // AdditionalInformation. The comparer lets EF notice in-place edits to a JObject by
        // comparing serialized text.
        builder.Properties<JObject>().HaveConversion<JsonValueConverter<JObject>, JsonValueComparer<JObject>>().HaveColumnType("jsonb");
        // The comparer snapshots by a serialize/deserialize round trip, so adding to Matters.Items
        // in place still counts as a change on SaveChanges.
        builder.Properties<StoredFraudReport>().HaveConversion<JsonValueConverter<StoredFraudReport>, JsonValueComparer<StoredFraudReport>>();
    }

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<CustomerRegistration>(e =>
        {
            // Unique pair that the three collections below use as their principal key instead of
            // Id.
            e.HasAlternateKey(x => new { x.CustomerId, x.PublisherId });
            e.OwnsOne(x => x.PhoneHash);
            // The key is a shadow column UtmOptionsId on the registration table, with no CLR
            // property.
            e.HasOne(x => x.UtmOptions).WithOne().HasForeignKey<CustomerRegistration>("UtmOptionsId");
            e.HasMany(x => x.MarketplacesEmails).WithOne()
                .HasForeignKey(x => new { x.CustomerId, x.PublisherId })
                .HasPrincipalKey(x => new { x.CustomerId, x.PublisherId });
            e.HasMany(x => x.CustomerBalances).WithOne()
                .HasForeignKey(x => new { x.CustomerId, x.PublisherId })
                .HasPrincipalKey(x => new { x.CustomerId, x.PublisherId });
            e.HasMany(x => x.CustomerExternalIds).WithOne()
                .HasForeignKey(x => new { x.CustomerId, x.PublisherId })
                .HasPrincipalKey(x => new { x.CustomerId, x.PublisherId });
        });
        // Four-part key, so a customer may hold several external ids, even on one platform.
        modelBuilder.Entity<CustomerExternalId>().HasKey(x => new { x.PublisherId, x.CustomerId, x.ExternalPlatformId, x.ExternalId });
        // At most one balance row per publisher, customer and currency.
        modelBuilder.Entity<CustomerBalance>().HasKey(x => new { x.PublisherId, x.CustomerId, x.Currency });
        modelBuilder.Entity<CustomerStatistic>(e =>
        {
            e.ToTable("customer_statistic");
            e.HasKey(x => new { x.PublisherId, x.CustomerId });
            // The string is written to jsonb as given, so Postgres rejects the insert or update if
            // it is not valid JSON.
            e.Property(x => x.TotalCashback).HasColumnType("jsonb");
        });
        modelBuilder.Entity<CustomerCard>().HasKey(x => new { x.PublisherId, x.CustomerId, x.Type });
        modelBuilder.Entity<CustomerFeedbackNode>(e =>
        {
            e.Property(x => x.SortOrder).HasConversion<long>();
            // Deleting a parent node deletes its children, and so on down every level of the tree.
            e.HasOne(x => x.Parent).WithMany(x => x.Children).HasForeignKey(x => x.ParentId).OnDelete(DeleteBehavior.Cascade);
        });
    }
}

/// <summary>Stores a value as JSON text through Newtonsoft (in a jsonb column where the model says so).</summary>
public sealed class JsonValueConverter<T>() : ValueConverter<T, string>(
    v => JsonConvert.SerializeObject(v),
    v => JsonConvert.DeserializeObject<T>(v)!)
    where T : class;

/// <summary>
/// Equality and hashing use the serialized text, and Newtonsoft keeps property order, so
/// {"a":1,"b":2} and {"b":2,"a":1} compare unequal. The snapshot is a deep copy made by a round
/// trip.
/// </summary>
public sealed class JsonValueComparer<T>() : ValueComparer<T>(
    (a, b) => JsonConvert.SerializeObject(a) == JsonConvert.SerializeObject(b),
    v => JsonConvert.SerializeObject(v).GetHashCode(),
    v => JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(v))!)
    where T : class;
