/*
 * Adds EF Core query access to the ADO.NET-based DAL base. Each GetQueryable call builds a new
 * DbContext from the connection string and the entity mapping supplied by the subclass, then hands
 * its Items set, together with the context, to QueryableResult. EF log events go through a private
 * provider to this project's logger, and only command execution events are written, at trace
 * level.
 */
using System;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.EntityFrameworkCore.SqlServer.Infrastructure.Internal;
using Microsoft.Extensions.Logging;
using ILogger = Microsoft.Extensions.Logging.ILogger;
using DorbeRex.Search.Logging;
using LogLevel = Microsoft.Extensions.Logging.LogLevel;

namespace DorbeRex.Search.DataAccess.DbImpl
{
    public abstract class DbQueryableDalServiceBase<TItem> : DbDalServiceBase<TItem>, IQueryableDalService<TItem>
        where TItem : ItemBase
    {
        /// <summary>
        /// Each subclass supplies the EF table mapping for TItem; GetQueryable requests a new
        /// mapping on every call.
        /// </summary>
        protected abstract IEntityTypeConfiguration<TItem> CreateEntityMapping();

        public DbQueryableDalServiceBase(string connectionString, string tableName)
            : base(connectionString, tableName)
        {
        }

        public QueryableResult<TItem> GetQueryable()
        {
            // The context is not disposed here but passed in the result along with the query,
            // since it has to stay alive for as long as the query is enumerated.
            var itemsContext = new ItemsContext(_connectionString, CreateEntityMapping());
            return new QueryableResult<TItem>(itemsContext.Items, itemsContext);
        }

        class ItemsContext : DbContext
        {
            private readonly IEntityTypeConfiguration<TItem> _entityMap;

            static ItemsContext()
            {
                var forceReferenceToEFSqlServer = typeof(SqlServerOptionsExtension);
            }

            /// <summary>
            /// Static, so all contexts for a given TItem share one LoggerFactory rather than
            /// creating a new one per call.
            /// </summary>
            private static readonly ILoggerFactory _loggerFactory = new LoggerFactory(new[] {new LoggerProvider()});

            private static DbContextOptions GetOptions(string connectionString)
            {
                var optionsBuilder = new DbContextOptionsBuilder();
                // One shared LoggerFactory is used for all contexts, routing EF messages into this
                // service's own logger.
                optionsBuilder.UseLoggerFactory(_loggerFactory);
                return optionsBuilder.UseSqlServer(connectionString).Options;
            }

            public ItemsContext(string connectionString, IEntityTypeConfiguration<TItem> entityMap)
                : base(GetOptions(connectionString))
            {
                _entityMap = entityMap;
            }

            public DbSet<TItem> Items { get; set; }

            protected override void OnModelCreating(ModelBuilder modelBuilder)
            {
                // EF Core caches the built model per context type by default, so the mapping from
                // the first context of a given TItem is the one that gets used.
                modelBuilder.ApplyConfiguration(_entityMap);
            }
        }

        /// <summary>
        /// Every category name gets a new Logger, and each Logger writes to the same shared project
        /// logger.
        /// </summary>
        class LoggerProvider : Microsoft.Extensions.Logging.ILoggerProvider
        {
            public ILogger CreateLogger(string categoryName)
            {
                return new Logger();
            }

            public void Dispose()
            {
            }
        }

        class Logger : ILogger
        {
            /// <summary>
            /// The category is the open generic type, so messages for every TItem go to one logger.
            /// </summary>
            private static readonly Logging.ILogger _logger = LogManager.GetLogger(typeof(DbQueryableDalServiceBase<>));

            public IDisposable BeginScope<TState>(TState state) => null;

            /// <summary>
            /// All levels are accepted here; the filtering is done in Log by event name instead.
            /// </summary>
            public bool IsEnabled(LogLevel logLevel)
            {
                return true;
            }

            public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception,
                Func<TState, Exception, string> formatter)
            {
                // The prefix matches events such as CommandExecuting and CommandExecuted but not
                // CommandError. Those two are traced with their event id and formatted message,
                // and every other event is dropped.
                if (eventId.Name.StartsWith("Microsoft.EntityFrameworkCore.Database.Command.CommandEx"))
                    _logger.Trace(string.Format("EventID: {0}, {1}", eventId, formatter(state, exception)));
            }
        }
    }
}
