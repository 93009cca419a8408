/*
 * Repository keeps added entities in memory and inserts them in batches. A batch is written when
 * the buffer reaches 5000 rows, when the periodic timer started by the first add fires, or before
 * any read, update, delete or clear. That last rule means these operations also see rows that were
 * added but not yet saved. Every call opens its own context from the factory and disposes it
 * before returning.
 */
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Braroro.Elvovia.TC.Libs.Abstractions.Logging;
using Braroro.Elvovia.TC.Libs.Abstractions.Util;
using Braroro.Elvovia.TC.Omnia.RtmsAdapter.Data;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Braroro.Elvovia.TC.Omnia.RtmsAdapter.Abstractions.Data
{
    public class Repository<TEntity> : IRepository<TEntity> where TEntity : class, IPersistenceEntity
    {
        /// <summary>
        /// FlushPeriod is passed to the timer factory as its period. FlushMaxRows is the buffer
        /// size at which AddRange flushes at once.
        /// </summary>
        private const int FlushPeriod = 20;
        private const int FlushMaxRows = 5000;

        protected readonly IDbContextFactory<RtmsContext> contextFactory;
        private readonly ITimerFactory timerFactory;
        /// <summary>
        /// Created by the first AddRange and kept afterwards, so each repository has one timer.
        /// </summary>
        private ITimer timerFlush;
        /// <summary>
        /// Rows waiting to be inserted; every access locks on the list itself.
        /// </summary>
        private readonly List<TEntity> buffer = new List<TEntity>();
        /// <summary>
        /// Lets only one flush run at a time. It is separate from the buffer lock, so adds go on
        /// while a flush is writing.
        /// </summary>
        private readonly object flushSync = new object();

        public Repository(IDbContextFactory<RtmsContext> contextFactory, ITimerFactory timerFactory)
        {
            this.contextFactory = contextFactory ?? throw new ArgumentNullException(nameof(contextFactory));
            this.timerFactory = timerFactory ?? throw new ArgumentNullException(nameof(timerFactory));
        }

        public void Add(TEntity entity)
        {
            // A single add goes through AddRange, so it shares the row threshold and the timer
            // start.
            AddRange(new[] { entity });
        }

        public void AddRange(IEnumerable<TEntity> entities)
        {
            lock (buffer)
                buffer.AddRange(entities);

            // Example: with 4990 rows buffered, adding 10 reaches 5000 and the flush runs on the
            // caller's thread.
            if (buffer.Count >= FlushMaxRows)
                Flush("MaxRows");

            // The timer starts on the first add only.
            lock (buffer)
            {
                if (timerFlush == null)
                {
                    // The callback passes "Timer" as sender, and that word appears in the flush
                    // log lines.
                    timerFlush = timerFactory.CreateInstance(state => { Flush("Timer"); }, FlushPeriod);
                    timerFlush.Start();
                }
            }
        }

        public async Task Update(TEntity entity)
        {
            // Flushing first means a buffered entity is inserted before it is marked modified.
            Flush(nameof(Update));
            await using var context = contextFactory.GetDbContext();
            context.Update(entity);
            await context.SaveChangesAsync();
        }

        public IEnumerable<TEntity> GetAll()
        {
            Flush(nameof(GetAll));

            using var context = contextFactory.GetDbContext();
            // Copies the rows into a list while the context is open, so the caller can enumerate
            // them after it is disposed.
            return new List<TEntity>(context.Set<TEntity>());
        }

        public TEntity GetOrAdd(object[] keyvalues, Func<TEntity> entityFactory)
        {
            Flush(nameof(GetOrAdd));

            using var context = contextFactory.GetDbContext();
            // Find matches on the primary key; composite key values go in HasKey order, e.g.
            // DetectionUnitId then TimeStamp.
            var entity = context.Find<TEntity>(keyvalues);
            if (entity == null)
            {
                // The factory runs only when no row matches, and the new entity is saved at once
                // instead of being buffered.
                entity = entityFactory();
                context.Add(entity);
                context.SaveChanges();
            }
            return entity;
        }

        public TEntity Get(params object[] keyvalues)
        {
            Flush(nameof(Get));

            using var context = contextFactory.GetDbContext();
            // Returns null when no row has these key values.
            return context.Find<TEntity>(keyvalues);
        }

        public async Task Delete(IEnumerable<TEntity> entities)
        {
            Flush(nameof(Delete));

            await using var context = contextFactory.GetDbContext();
            context.RemoveRange(entities);
            await context.SaveChangesAsync();
        }

        public async Task Delete(TEntity entity)
        {
            Flush(nameof(Delete));

            await using var context = contextFactory.GetDbContext();
            context.Remove(entity);
            await context.SaveChangesAsync();
        }

        public TEntity[] Clear()
        {
            Flush(nameof(GetAll));

            using var context = contextFactory.GetDbContext();
            // Loads every row, deletes them all in one SaveChanges and returns the removed rows to
            // the caller.
            var entities = context.Set<TEntity>().ToArray();
            context.RemoveRange(entities);
            context.SaveChanges();

            return entities;
        }

        /// <summary>
        /// Snapshots and empties the buffer under the lock, then saves outside it so adds are not
        /// blocked during the write. One flush runs at a time, so a read waits for the rows that
        /// another flush is still saving.
        /// </summary>
        private void Flush(object sender)
        {
            lock (flushSync)
            {
                TEntity[] entitiesNotFlushed;
                lock (buffer)
                {
                    // An empty buffer returns at once without opening a context.
                    if (!buffer.Any())
                        return;

                    entitiesNotFlushed = buffer.ToArray();
                    buffer.Clear();
                }

                try
                {
                    using var context = contextFactory.GetDbContext();
                    // The whole snapshot goes in one SaveChanges, so if any row fails, the batch
                    // falls through to the per-row retry below.
                    context.AddRange(entitiesNotFlushed);
                    context.SaveChanges();

                    Logger.Debug($"{typeof(TEntity).Name} - {sender} flush from buffer to repository");
                }
                catch (Exception ex)
                {
                    Logger.Error($"{typeof(TEntity).Name} - {sender}: {ex.Message}", ex);
                    // The rows are then saved one by one: a row that breaks a constraint, such as
                    // a key already taken, is dropped; the rows that still fail return to the
                    // buffer for the next flush.
                    foreach (var entity in entitiesNotFlushed)
                    {
                        try
                        {
                            using var context = contextFactory.GetDbContext();
                            context.Add(entity);
                            context.SaveChanges();
                        }
                        catch (DbUpdateException e) when ((e.InnerException as SqliteException)?.SqliteErrorCode == 19)
                        {
                            Logger.Error($"{typeof(TEntity).Name} - {sender}: {e.InnerException.Message}", e);
                        }
                        catch (Exception)
                        {
                            lock (buffer)
                                buffer.Add(entity);
                        }
                    }
                }
            }
        }
    }
}
