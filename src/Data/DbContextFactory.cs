/*
 * Creates a new context on every call, first creating the database and schema if they are missing.
 */
namespace Braroro.Elvovia.TC.Omnia.RtmsAdapter.Data
{
	public class DbContextFactory: IDbContextFactory<RtmsContext>
	{    
		public RtmsContext GetDbContext()
		{
            var context = new RtmsContext();
			context.Database
				.EnsureCreated();
			return context;
		}
	}
}
