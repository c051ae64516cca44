/*
 * Turns the raw split lines of the sample sheet's Data section into a DataTable of string columns,
 * the type GetSupportedDataType reports. The first remaining line names the columns, each later
 * line becomes one row, and any row whose value count differs stops parsing with an error.
 */
using System;
using System.Data;
using System.Linq;

namespace ModuleCommon.SampleSheetHelper 
{
    public class DataSection : SectionBase, ISampleSheetSection
    {
        public DataSection():base(Sections.Data){}

        protected override bool GetDataCollection(string[][] data, ref SampleSheetHelperResponse ret)
        {
            // Only lines with zero values are dropped; a line made of empty strings still counts
            // as a line.
            data = data.Where(dataLine => dataLine.Any()).ToArray();

            // At least two lines are needed: the header line plus one data row.
            if (data.Count() < 2) //Data section has no columns, and we don't want that!
            {
                ret.AddError("Data section is empty. This section is required.");
                return false;
            }
        
            var table = new DataTable();

            foreach (var column in data[0]) //Columns are the first element of the bidimensional array
            {
                table.Columns.Add(column, typeof(String));
            }

            for (int i = 1; i < data.Length; i++) //This skips the colun
            {
                var dataLine = data[i];

                // A line of three values under four columns is rejected rather than padded.
                if (dataLine.Length != table.Columns.Count)
                {
                    ret.AddError(string.Format("The number of values for this line:\r\n{0}\r\ndoes not match the number of columns found on this sample sheet.", string.Join(",", dataLine)));
                    return false;
                }

                table.Rows.Add(dataLine);
            }

            _dataObject = table;
            return true;
        }

        protected override Type GetSupportedDataType()
        {
            return typeof (DataTable);
        }
    }
}
