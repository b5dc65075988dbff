/*
 * A named registrar that lists its entity types, applies their EF Core model configuration, and
 * accepts further entity registrations.
 */
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using xModels.Base;

namespace xDataService.Interfaces
{
    public interface IXEntityRegisterar
    {
        string Name { get; }
        IEnumerable<Type> GetEntityTypes();
        void ConfigureEntities(ModelBuilder modelBuilder);
        void AddEntity<TEntity, TKey>() where TEntity : XBaseEntity<TKey>;
    }
}
