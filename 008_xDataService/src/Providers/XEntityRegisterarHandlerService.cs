/*
 * Finds every concrete IXEntityRegisterar in the DLLs of the application base directory and keeps
 * one instance of each. It then serves their entity types or applies their Entity Framework Core
 * configuration to a ModelBuilder. HandleRegisteredEntities must run first; until then no
 * registerars are held and AllEntityTypes is null.
 */
using System.Reflection;

using xCommons.Extensions;

using xDataService.Interfaces;

namespace xDataService.Providers
{
    public class XEntityRegisterarHandlerService
    {
        private readonly List<IXEntityRegisterar> registerars = new List<IXEntityRegisterar>();

        public IReadOnlyList<Type> AllEntityTypes { get; private set; }

        public IReadOnlyList<Type> GetEntityTypes(string[] names = null)
        {
            var types = new List<Type>();
            // Null or empty names give an empty list, not every type; names must match a
            // registerar's Name exactly.
            if(!names.IsNull() && names.HasChild<string>())
            {
                types = this.registerars
                            .Where(r => names.Contains(r.Name))
                            .SelectMany(r => r.GetEntityTypes()).ToList();
            }

            return types.AsReadOnly();
        }

        public void HandleRegisteredEntities()
        {
            var types = new List<Type>();
            var directory = AppContext.BaseDirectory;
            var assemblies = Directory.GetFiles(directory, "*.dll");
            foreach(var assemblyFile in assemblies)
            {
                var assembly = Assembly.LoadFrom(assemblyFile);
                // Interfaces and abstract classes are skipped; each remaining type needs a public
                // parameterless constructor for Activator.CreateInstance.
                var registerarTypes = assembly.GetExportedTypes()
                                              .Where(t => !t.IsAbstract && typeof(IXEntityRegisterar).IsAssignableFrom(t));
                foreach(var type in registerarTypes)
                {
                    var registerar = (IXEntityRegisterar)Activator.CreateInstance(type);
                    if(!registerar.IsNull())
                    {
                        this.registerars.Add(registerar);
                        types.AddRange(registerar.GetEntityTypes());
                    }
                }

                // Reassigned after each file, so it grows as assemblies load; if no DLLs are
                // present it keeps its earlier value.
                this.AllEntityTypes = types.AsReadOnly();
            }
        }

        public void HandleApplyRegisteredEntitiesConfigurations(Microsoft.EntityFrameworkCore.ModelBuilder modelBuilder, string[] names = null)
        {
            IEnumerable<IXEntityRegisterar> items;
            // Unlike GetEntityTypes, null or empty names here select every registerar.
            items = names.IsNull() || !names.HasChild<string>()
                  ? this.registerars
                  : this.registerars.Where(r => names.Contains(r.Name));

            foreach(var registerar in items)
            {
                registerar.ConfigureEntities(modelBuilder);
            }
        }
    }
}
