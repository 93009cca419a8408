// Stand-in for the maker's status map: the aligned asset graph shared by the tasks.
using System.Collections.Generic;
using Braroro.Elvovia.TC.Libs.DataModels;

namespace Braroro.Elvovia.TC.Libs.StatusMap
{
    public interface IStatusMap
    {
        /// <summary>
        /// The aligned detection units, each with its detectors as children; replaced as a whole.
        /// </summary>
        IReadOnlyList<Asset> Assets { get; set; }
    }

    public class AssetStatusMap : IStatusMap
    {
        public IReadOnlyList<Asset> Assets { get; set; } = new List<Asset>();
    }
}
