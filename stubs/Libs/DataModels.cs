// Stand-in for the maker's data models: the asset, measurement and diagnostic shapes the adapter
// fills and sends, serialized as JSON.
using System;
using System.Collections.Generic;

namespace Braroro.Elvovia.TC.Libs.DataModels
{
    public enum AssetType
    {
        DetectionUnit,
        Detector,
        LprUnit
    }

    /// <summary>
    /// A detection unit or detector; a unit holds its detectors as children. Uid, Id and
    /// MeasurementClassifications are given by the server on alignment.
    /// </summary>
    public class Asset
    {
        public string Uid { get; set; }
        public int Id { get; set; }
        public string ExternalId { get; set; }
        public string Name { get; set; }
        public string Type { get; set; }
        public string ParentUid { get; set; }
        public List<Parameter> Parameters { get; set; } = new List<Parameter>();
        public List<string> MeasurementClassifications { get; set; } = new List<string>();
        public List<Asset> Children { get; set; } = new List<Asset>();
    }

    public class Parameter
    {
        public string Key { get; set; }
        public object Value { get; set; }
    }

    public enum WellKnownDetectionUnitStatusType
    {
        NoInformation,
        Online,
        Offline
    }

    public class DiagnosticStatus
    {
        public string AssociatedAsset { get; set; }
        public DateTime StatusTime { get; set; }
        public DateTime LastUpdateTime { get; set; }
        public List<Parameter> Parameters { get; set; }
    }

    public class DiagnosticStatusCollection
    {
        public List<DiagnosticStatus> Items { get; set; }
    }

    public enum MeasurementType
    {
        Raw
    }

    public enum SampleType
    {
        Volume,
        LengthMeanSpeed,
        OccupancyTimeGap
    }

    public enum SampleUnitType
    {
        Count,
        kmh,
        Percent
    }

    public class SampleTypeInfo
    {
        public SampleType Type { get; set; }
        public SampleUnitType Unit { get; set; }
    }

    public class Sample
    {
        public DateTime SampleTime { get; set; }
        public double Value { get; set; }
        public int Period { get; set; }
        public SampleTypeInfo Type { get; set; }
        public int Accuracy { get; set; }
    }

    public class MeasurementClassificationData
    {
        public string UId { get; set; }
        public List<Sample> Samples { get; set; }
    }

    public class Measurement
    {
        public string AssociatedAsset { get; set; }
        public DateTime MeasurementTime { get; set; }
        public MeasurementType Type { get; set; }
        public List<Sample> Samples { get; set; }
        public List<MeasurementClassificationData> Classifications { get; set; }
    }

    public class MeasurementCollection
    {
        public MeasurementCollection(List<Measurement> items)
        {
            Items = items;
        }

        public List<Measurement> Items { get; set; }
    }
}
