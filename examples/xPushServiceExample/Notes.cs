/*
 * Builds a note-keeping example on xPushService: a Note entity and DTO stored through an EF
 * context and repository in database "Main", four SignalR hubs, and providers that write notes and
 * then push the change to a hub's clients. Writes go from a controller or server endpoint to a
 * provider, which reaches the repository (NoteProvider) or the DTO service (NoteDtoProvider,
 * NoteChangeProvider), and NoteProvided wraps the DTO provider with role and owner checks. MainDb
 * lists no repository, so Program.cs binds each interface to these classes itself.
 */
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;
using xCommons.Configurations;
using xCommons.Providers;
using xDataService.Configuration;
using xDataService.Db;
using xDataService.Interfaces;
using xDataService.Models;
using xDataService.Providers;
using xIdentityModels.Models;
using xIdentityService.Interfaces;
using xModels.Base;
using xPushService.Base;
using xPushService.Controllers;
using xPushService.Extensions;
using xPushService.Interfaces;
using xPushService.Models;
using xPushService.Providers;

namespace xPushServiceExample
{
    public class Note : XBaseEntity<int>
    {
        public string Text { get; set; }
        public string Owner { get; set; }
    }

    public class NoteDto : XBaseEntityDto<int>
    {
        public string Text { get; set; }
        public string Owner { get; set; }
    }

    /// <summary>
    /// Relays custom actions and connection notices; Me answers the caller's identity from its token.
    /// </summary>
    public class ChatHub : XBaseHub
    {
        /// <summary>
        /// Every hub here takes ILogger&lt;XBaseHub&gt;, so their log lines share the XBaseHub
        /// category.
        /// </summary>
        public ChatHub(ILogger<XBaseHub> logger) : base(logger) { }

        /// <summary>
        /// As a public hub method, SignalR lets clients invoke it by the name "Me" and sends the
        /// result back to the caller.
        /// </summary>
        public XHubUserInfo Me() => Context.GetUserInfo();
    }

    public class NoteHub : XBaseEntityHub<Note, int>
    {
        public NoteHub(ILogger<XBaseHub> logger) : base(logger) { }
    }

    public class NoteDtoHub : XBaseDtoHub<Note, NoteDto, int>
    {
        public NoteDtoHub(ILogger<XBaseHub> logger) : base(logger) { }
    }

    public class CallHub : XBaseWebRTCHub
    {
        public CallHub(ILogger<XBaseHub> logger) : base(logger) { }
    }

    public class NoteContext : XDbContext
    {
        public NoteContext(DbContextOptions<NoteContext> options, XDataServiceConfiguration config, XEntityRegisterarHandlerService handlers)
            : base("Main", options, config, handlers) { }

        /// <summary>
        /// Adds Note to the EF model; EF conventions set its key and columns.
        /// </summary>
        public override void OnXModelCreating(ModelBuilder modelBuilder) => modelBuilder.Entity<Note>();

        public override void OnXConfiguring(DbContextOptionsBuilder optionsBuilder) { }
    }

    /// <summary>
    /// Registers only the context of database "Main"; Program.cs adds the repository itself.
    /// </summary>
    public class MainDb : XDatabaseDescriptor<NoteContext>
    {
        public MainDb() : base("Main") { }
    }

    /// <summary>
    /// Adds nothing to the base; Program.cs binds it to IXBaseRepositoryEvents&lt;Note&gt;, which
    /// NoteRepository receives.
    /// </summary>
    public class NoteEvents : XBaseRepositoryEvents<Note> { }

    public class NoteRepository : XBaseEFRepository<Note, int, NoteContext>
    {
        public NoteRepository(IXUnitOfWorks<NoteContext> unitOfWorks, XDataServiceConfiguration configuration, IXKeyGenerator<Note, int> keyGenerator, IXBaseRepositoryEvents<Note> events)
            : base(unitOfWorks, configuration, keyGenerator, events) { }
    }

    public class NoteService : XBaseRepositoryService<Note, NoteDto, int>
    {
        /// <summary>
        /// Passes no profiles, unlike ProductService.
        /// </summary>
        public NoteService(IXBaseRepository<Note, int> repository) : base(repository) { }
    }

    /// <summary>
    /// Writes entities and pushes them to the clients of NoteHub.
    /// </summary>
    public class NoteProvider : XBaseEntityProvider<Note, int, NoteHub>
    {
        /// <summary>
        /// IHubContext&lt;NoteHub&gt; lets this provider send to NoteHub's clients from outside a
        /// hub call, such as from a controller or the /server/entity endpoint.
        /// </summary>
        public NoteProvider(IHubContext<NoteHub> hub, IXBaseRepository<Note, int> repository, XDataServiceConfiguration configuration, IXIdentityProvider identityProvider)
            : base(hub, repository, configuration, identityProvider) { }
    }

    /// <summary>
    /// Writes DTOs and pushes them to the clients of NoteDtoHub.
    /// </summary>
    public class NoteDtoProvider : XBaseDtoProvider<Note, NoteDto, int, NoteDtoHub>
    {
        /// <summary>
        /// Works on NoteDto through the service, which wraps the repository, instead of on the
        /// entity.
        /// </summary>
        public NoteDtoProvider(IHubContext<NoteDtoHub> hub, XDataServiceConfiguration configuration, IXBaseRepositoryService<Note, NoteDto, int> service, IXIdentityProvider identityProvider)
            : base(hub, configuration, service, identityProvider) { }
    }

    /// <summary>
    /// Writes DTOs and pushes them to the clients of NoteHub.
    /// </summary>
    public class NoteChangeProvider : XBaseProvider<Note, NoteDto, int>
    {
        /// <summary>
        /// Registered as its own type rather than an interface and taken only by /server/changes;
        /// it pairs the DTO service with NoteHub's context, whereas NoteDtoProvider uses
        /// NoteDtoHub's.
        /// </summary>
        public NoteChangeProvider(IHubContext<NoteHub> hub, IXBaseRepositoryService<Note, NoteDto, int> service, XDataServiceConfiguration configuration)
            : base(hub, service, configuration) { }
    }

    /// <summary>
    /// Admins may change and see every note; anyone else only the notes whose Owner is their user name.
    /// </summary>
    public class NoteProvided : XBaseProvided<Note, NoteDto, int, NoteDtoHub>
    {
        public NoteProvided(IXBaseDtoProvider<Note, NoteDto, int, NoteDtoHub> provider) : base(provider, new[] { "admin" }) { }

        /// <summary>
        /// Owner and UserName are compared with C# ==, which is ordinal and case-sensitive: Owner
        /// "ann" with UserName "ann" is owned, with "Ann" it is not; a null userInfo never owns.
        /// </summary>
        public override bool IsOwned(NoteDto item, XUserClaimsInfoDto userInfo) => userInfo != null && item?.Owner == userInfo.UserName;

        /// <summary>
        /// The same rule for the entity, so ownership is judged alike whether the base checks a
        /// Note or a NoteDto.
        /// </summary>
        public override bool IsOwned(Note item, XUserClaimsInfoDto userInfo) => userInfo != null && item?.Owner == userInfo.UserName;
    }

    /// <summary>
    /// api/v1.0/Notes: entity writes pushed to NoteHub.
    /// </summary>
    public class NotesController : XBaseRepositoryProviderController<Note, int, NoteHub>
    {
        /// <summary>
        /// Its logger is typed on NotesController itself, while OwnedNotesController's uses the
        /// base class, so their log categories differ.
        /// </summary>
        public NotesController(ILogger<NotesController> logger, XAppConfiguration appConfiguration, IXIdentityProvider identityProvider, XValidationProvider validationProvider, IXBaseEntityProvider<Note, int, NoteHub> provider)
            : base(logger, appConfiguration, identityProvider, validationProvider, provider) { }
    }

    /// <summary>
    /// api/v1.0/NoteDtos: DTO writes pushed to NoteDtoHub.
    /// </summary>
    public class NoteDtosController : XBaseServiceProviderController<Note, NoteDto, int, NoteDtoHub>
    {
        public NoteDtosController(ILogger<NoteDtosController> logger, XAppConfiguration appConfiguration, IXIdentityProvider identityProvider, XValidationProvider validationProvider, IXBaseDtoProvider<Note, NoteDto, int, NoteDtoHub> provider)
            : base(logger, appConfiguration, identityProvider, validationProvider, provider) { }
    }

    /// <summary>
    /// api/v1.0/OwnedNotes: DTO writes with NoteProvided's role and ownership rules, pushed to NoteDtoHub.
    /// </summary>
    public class OwnedNotesController : XBaseProvidedController<Note, NoteDto, int, NoteDtoHub>
    {
        /// <summary>
        /// Gets NoteProvided through its interface; writes here reach NoteDtoHub through the DTO
        /// provider that NoteProvided wraps.
        /// </summary>
        public OwnedNotesController(ILogger<XBaseProvidedController<Note, NoteDto, int, NoteDtoHub>> logger, XAppConfiguration appConfiguration, IXIdentityProvider identityProvider, XValidationProvider validationProvider, IXBaseProvided<Note, NoteDto, int, NoteDtoHub> provided)
            : base(logger, appConfiguration, identityProvider, validationProvider, provided) { }
    }
}
