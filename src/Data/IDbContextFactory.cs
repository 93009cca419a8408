using Microsoft.EntityFrameworkCore;

namespace Braroro.Elvovia.TC.Omnia.RtmsAdapter.Data
{
    /// <summary>
    /// Define functions for listen for all operations related to DbContext context
    /// </summary>
    public interface IDbContextFactory<out TContext> where TContext : DbContext
    {
        /// <summary>
        /// The out variance lets a factory of a derived context be used as a factory of its base
        /// context.
        /// </summary>
        TContext GetDbContext();
    }
}
