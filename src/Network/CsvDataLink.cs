/*
 * CsvDataLink answers a fixed set of query texts from CSV files instead of a database. It matches
 * the first two queries by exact text and the other two by substring. Each match becomes a
 * DataTable column projection, a row filter, or both, and any other query returns null.
 * SetCommandType does nothing, so the command type has no effect here.
 */
using Braroro.Elvovia.TC.Libs.Abstractions.Logging;
using System.Data;
using System.IO;

namespace Braroro.Elvovia.TC.Omnia.RtmsAdapter.Network
{
    public class CsvDataLink : IMySqlDataLink
    {
        public CsvDataLink()
        {

        }
        
        public void SetCommandType(CommandType CommandType)
        {
        }

        public DataTable ExecuteQuery(string strQuery)
        {
            // The match is exact, so any change in spacing, case or column order falls through to
            // null.
            if (strQuery == "SELECT DISTINCT id,name,LanesCnt,Lane1,Lane2,Lane3,Lane4,Lane5,Lane6,Lane7,Lane8,Lane9,Lane10,Lane11,Lane12 FROM rtms_live_view Order By id")
            {
                DataTable dt_rtmslist = ConvertCSVtoDataTable(@"CSV/rtms_live_view.csv");
                // ToTable(true, ...) keeps only the named columns and drops duplicate rows, which
                // takes the place of DISTINCT.
                return dt_rtmslist.DefaultView.ToTable(true, new string[] { "id", "name", "LanesCnt", "Lane1", "Lane2", "Lane3", "Lane4", "Lane5", "Lane6", "Lane7", "Lane8", "Lane9", "Lane10", "Lane11", "Lane12" });
            }
            else if (strQuery == "SELECT DISTINCT id,enabled,State,lastUpdate FROM rtms_live_view")
            {
                DataTable dt_ComStates = ConvertCSVtoDataTable(@"CSV/rtms_live_view.csv");
                return dt_ComStates.DefaultView.ToTable(true, new string[] { "id", "enabled", "State", "lastUpdate" });
            }
            else if (strQuery.Contains("SELECT * FROM rtmsdata WHERE date"))
            {
                DataTable dt_Measurement = ConvertCSVtoDataTable(@"CSV/rtmsdata.csv");
                // Keeps the text from the first "date" to the end, turning the SQL condition into
                // a Select filter. E.g. "... WHERE date > X" becomes "date > X".
                strQuery = strQuery.Substring(strQuery.IndexOf("date"), strQuery.Length - strQuery.IndexOf("date"));
                // Every column is a string column, so the filter compares text.
                DataRow[] dr_Results = dt_Measurement.Select(strQuery);
                if (dr_Results.Length > 0)
                {
                    return dr_Results.CopyToDataTable();
                }
                else
                {
                    return new DataTable();
                }
            }
            else if (strQuery.Contains("SELECT DISTINCT id,State FROM rivercomm.rtms_live_view where id"))
            {
                DataTable dt_RtmsLiveView_States = ConvertCSVtoDataTable(@"CSV/rtms_live_view.csv");
                dt_RtmsLiveView_States = dt_RtmsLiveView_States.DefaultView.ToTable(true, new string[] { "id", "State" });
                // Skips the first "id", which is in the column list, and starts at the one after
                // "where". E.g. "... where id = 5" becomes "id = 5".
                strQuery = strQuery.Substring(strQuery.IndexOf("id", strQuery.IndexOf("id") + 1), strQuery.Length - strQuery.IndexOf("id", strQuery.IndexOf("id") +1));
                DataRow[] dr_Results = dt_RtmsLiveView_States.Select(strQuery);
                // CopyToDataTable throws on an empty array, hence the explicit empty table.
                return dr_Results.Length > 0 ? dr_Results.CopyToDataTable() : new DataTable();
            }
            return null;
        }
        private static DataTable ConvertCSVtoDataTable(string strFilePath)
        {
            DataTable dt = new DataTable();
            // The relative path resolves against the process's current directory.
            using (StreamReader sr = new StreamReader(strFilePath))
            {
                // The first line is the header; each name becomes a string column.
                string[] headers = sr.ReadLine().Split(',');
                foreach (string header in headers)
                {
                    dt.Columns.Add(header);
                }
                while (!sr.EndOfStream)
                {                   
                    // A plain comma split with no quote handling. Each row needs at least as many
                    // fields as the header has, and extra fields are ignored.
                    string[] rows = sr.ReadLine().Split(',');
                    DataRow dr = dt.NewRow();
                    for (int i = 0; i < headers.Length; i++)
                    {
                        dr[i] = rows[i];
                    }
                    dt.Rows.Add(dr);                    
                }
            }
            return dt;
        }      
    }
}
