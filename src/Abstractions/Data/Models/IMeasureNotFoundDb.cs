/*
 * Read-only view of a MeasureNotFound row, keyed by unit and timestamp.
 */
using System;

namespace Braroro.Elvovia.TC.Omnia.RtmsAdapter.Abstractions.Data.Models
{
    public interface IMeasureNotFoundDb
    {
        DateTime TimeStamp { get; }
        int DetectionUnitId { get; }
        string ExternalId { get; }
    }
}
