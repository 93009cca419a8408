/*
 * Writable key/value row in the Config table, with Key as its primary key.
 */
using Braroro.Elvovia.TC.Omnia.RtmsAdapter.Abstractions.Data.Models;

namespace Braroro.Elvovia.TC.Omnia.RtmsAdapter.Data.Models
{
    public class ConfigDB : IConfigDB, Abstractions.Data.IPersistenceEntity
    {
        public string Key { get; set; }
        public string Value { get; set; }
    }
}
