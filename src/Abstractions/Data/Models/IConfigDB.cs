/*
 * Read-only key/value pair, stored by ConfigDB in the Config table.
 */
namespace Braroro.Elvovia.TC.Omnia.RtmsAdapter.Abstractions.Data.Models
{
    public interface IConfigDB
    {
        public string Key { get; }
        public string Value { get; }
    }
}
