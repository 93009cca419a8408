using System.Threading.Tasks;
using Braroro.Elvovia.TC.Libs.MicroserviceChassis;

namespace Braroro.Elvovia.TC.Omnia.RtmsAdapter
{
	/// <summary>
	/// Application statics/entry-point.
	/// </summary>
	public static class Program
	{
		/// <summary>
		/// Microservice application's init.
		/// </summary>
		public static async Task Main()
		{
			// The shared chassis builds the host from this factory's registrations and runs until
			// shutdown.
			await ServiceProgram.Main(DependencyFactory.Instance);
		}
	}
}
