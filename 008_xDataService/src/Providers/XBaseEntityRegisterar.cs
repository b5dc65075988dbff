/*
 * Keeps a named list of entity types that subclasses fill through AddEntity and read back through
 * GetEntityTypes. ConfigureEntities does nothing unless a subclass overrides it to configure the
 * ModelBuilder.
 */
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using xDataService.Interfaces;
using xModels.Base;

namespace xDataService.Providers
{
    public abstract class XBaseEntityRegisterar : IXEntityRegisterar
    {
        public string Name { get; }

        private readonly List<Type> entityTypes = new List<Type>();

        protected XBaseEntityRegisterar(string name)
        {
            Name = name;
        }

        public void AddEntity<TEntity, TKey>() where TEntity : XBaseEntity<TKey>
        {
            // Nothing checks for duplicates, so adding the same type twice lists it twice.
            entityTypes.Add(typeof(TEntity));
        }

        public IEnumerable<Type> GetEntityTypes()
        {
            return entityTypes;
        }

        public virtual void ConfigureEntities(ModelBuilder modelBuilder)
        {
        }
    }
}
