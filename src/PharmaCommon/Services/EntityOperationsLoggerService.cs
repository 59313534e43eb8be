using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using PharmaCommon.Models.Log;

namespace PharmaCommon.Services
{
    /// <summary>
    /// Audit log of pending changes: adds one EntityOperationsLog row for each added, modified or
    /// deleted entry of the change tracker, for the caller's next SaveChanges to store.
    /// </summary>
    public class EntityOperationsLoggerService
    {
        public void GenerateOperationsLog(DbContext context)
        {
            var entries = context.ChangeTracker.Entries()
                .Where(x => x.Entity is not EntityOperationsLog && (x.State == EntityState.Added || x.State == EntityState.Modified || x.State == EntityState.Deleted))
                .ToList();
            foreach (var entry in entries)
            {
                var values = entry.Properties
                    .Where(x => entry.State != EntityState.Modified || x.IsModified)
                    .ToDictionary(x => x.Metadata.Name, x => entry.State == EntityState.Deleted ? x.OriginalValue : x.CurrentValue);
                var key = entry.Metadata.FindPrimaryKey()?.Properties.Select(x => entry.Property(x.Name).CurrentValue);
                context.Set<EntityOperationsLog>().Add(new EntityOperationsLog
                {
                    EntityName = entry.Metadata.ClrType.Name,
                    // Store-generated keys of added rows are not known until SaveChanges.
                    EntityKey = entry.State == EntityState.Added ? null : string.Join(",", key ?? Enumerable.Empty<object>()),
                    Operation = entry.State.ToString(),
                    Values = JsonConvert.SerializeObject(values),
                    OperationDateTime = DateTime.Now
                });
            }
        }
    }
}
