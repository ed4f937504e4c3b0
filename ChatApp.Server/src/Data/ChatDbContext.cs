using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

namespace ChatApp.Server.Data;

public class ChatDbContext : DbContext
{
    public ChatDbContext(DbContextOptions<ChatDbContext> options) : base(options) { }

    public DbSet<User> Users => Set<User>();
    public DbSet<AdminUser> Admins => Set<AdminUser>();
    public DbSet<Message> Messages => Set<Message>();
    public DbSet<StoredFile> Files => Set<StoredFile>();
    public DbSet<Setting> Settings => Set<Setting>();
    public DbSet<Contact> Contacts => Set<Contact>();
    public DbSet<Block> Blocks => Set<Block>();
    public DbSet<UserAvatar> Avatars => Set<UserAvatar>();
    public DbSet<AuditEntry> Audit => Set<AuditEntry>();
    public DbSet<OneTimeCode> Codes => Set<OneTimeCode>();

    protected override void OnModelCreating(ModelBuilder b)
    {
        b.Entity<Setting>().HasKey(s => s.Key);
        b.Entity<Contact>().HasKey(c => new { c.OwnerId, c.ContactUserId });
        b.Entity<Block>().HasKey(x => new { x.BlockerId, x.BlockedId });
        b.Entity<UserAvatar>().HasKey(a => a.UserId);
        b.Entity<OneTimeCode>().HasKey(c => new { c.UserId, c.Purpose });
    }

    /// <summary>SQLite hands times back unspecified; every stored time is UTC, so it is read back as UTC.</summary>
    protected override void ConfigureConventions(ModelConfigurationBuilder b)
    {
        b.Properties<DateTime>().HaveConversion<UtcConverter>();
        b.Properties<DateTime?>().HaveConversion<UtcConverter>();
    }

    private class UtcConverter() : ValueConverter<DateTime, DateTime>(v => v, v => DateTime.SpecifyKind(v, DateTimeKind.Utc));
}
