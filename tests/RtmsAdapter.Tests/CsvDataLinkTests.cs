/*
 * Runs the diagnostic and measurement tasks on CSV files in place of MySQL: it writes a live-view
 * file and a data file under CSV, swaps in CsvDataLink, gives the status map unit 5 with one lane,
 * ticks each task once and checks what the broker recorded.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Braroro.Elvovia.TC.Libs.DataModels;
using Braroro.Elvovia.TC.Libs.StatusMap;
using Braroro.Elvovia.TC.Omnia.RtmsAdapter.Network;
using Braroro.Elvovia.TC.Omnia.RtmsAdapter.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Braroro.Elvovia.TC.Omnia.RtmsAdapter.Tests
{
    public class CsvDataLinkTests
    {
        [Fact]
        public void TasksReadTheirRowsFromTheCsvFiles()
        {
            var end = Adapter.CurrentPeriod();
            Directory.CreateDirectory("CSV");
            // State 2 and one lane W1, so unit 5 and its single detector should both report 2.
            File.WriteAllLines("CSV/rtms_live_view.csv", new[]
            {
                "id,name,enabled,State,lastUpdate,LanesCnt,Lane1,Lane2,Lane3,Lane4,Lane5,Lane6,Lane7,Lane8,Lane9,Lane10,Lane11,Lane12",
                "5,West,1,2,2026-01-02 03:04:05,1,W1,,,,,,,,,,,"
            });
            // Rows m = 0..5 run from end minus 5 minutes up to end with volume m, speed 50 and
            // occupancy m; dropping m = 0 leaves volume 15 and a volume-weighted occupancy of
            // 55/15, about 3.67, asserted as 4.
            File.WriteAllLines("CSV/rtmsdata.csv", new[] { "id,date,msg,zone,volume,speed,occupancy,volume0,volume1,volume2,volume3,volume4,volume5" }
                .Concat(Enumerable.Range(0, 6).Select(m => $"5,{end.AddMinutes(m - 5):yyyy-MM-dd HH:mm:ss},{m},0,{m},50,{m},{m},0,0,0,0,0")));
            // The registration added last is the one the container resolves, so the tasks read
            // these files.
            using var adapter = new Adapter(services => services.AddTransient<IMySqlDataLink, CsvDataLink>());
            adapter.Get<IStatusMap>().Assets = new List<Asset> { Adapter.Unit(5, 1) };

            Adapter.Tick(adapter.Task<TaskDiagnostic>());
            Adapter.Tick(adapter.Task<TaskMeasurement>());

            Assert.Equal(new[] { "uid-5 2", "uid-5-1 2" },
                adapter.Broker.Sent<DiagnosticStatusCollection>("diagnostic.status").Select(c => $"{c.Items[0].AssociatedAsset} {c.Items[0].Parameters[0].Value}"));
            // The row at the period's start belongs to the period before.
            Assert.Equal(new[] { 15.0, 50, 4 }, adapter.Broker.Sent<MeasurementCollection>("measurements.live")[0].Items.Single().Samples.Select(s => s.Value));
            // A filter on an id absent from the file gives an empty table, not null.
            Assert.Empty(new CsvDataLink().ExecuteQuery("SELECT DISTINCT id,State FROM rivercomm.rtms_live_view where id = '9'").Rows);
        }
    }
}
