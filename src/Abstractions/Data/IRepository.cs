/*
 * Storage contract for one entity type: buffered adds, key lookups, update, delete and clear.
 * Repository implements it and writes any pending adds before the other operations run.
 */
using Braroro.Elvovia.TC.Omnia.RtmsAdapter.Data;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Braroro.Elvovia.TC.Omnia.RtmsAdapter.Abstractions.Data
{
    public interface IRepository<TEntity> where TEntity : class, IPersistenceEntity
    {
        void Add(TEntity entity);

        void AddRange(IEnumerable<TEntity> entities);

        Task Update(TEntity entity);

        IEnumerable<TEntity> GetAll();

        TEntity Get(params object[] keyvalues);

        /// <summary>
        /// Returns the stored row for the key, or saves and returns the entity made by
        /// entityFactory.
        /// </summary>
        TEntity GetOrAdd(object[] keyvalues, Func<TEntity> entityFactory);

        Task Delete(TEntity entity);

        Task Delete(IEnumerable<TEntity> entities);

        TEntity[] Clear();
    }
}
