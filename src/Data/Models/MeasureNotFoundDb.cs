/*
 * A row recording a detection unit id, a timestamp and an external id. ToString joins the three
 * values with spaces, in that order.
 */
using System;
using Braroro.Elvovia.TC.Omnia.RtmsAdapter.Abstractions.Data.Models;

namespace Braroro.Elvovia.TC.Omnia.RtmsAdapter.Data.Models
{
	public class MeasureNotFoundDb : IMeasureNotFoundDb, Abstractions.Data.IPersistenceEntity
	{
		public int DetectionUnitId { get; set; }
		public DateTime TimeStamp { get; set; }
		public string ExternalId { get; set; }
		public override string ToString()
		{
			return $"{DetectionUnitId} {TimeStamp} {ExternalId}";
		}
    }
}
