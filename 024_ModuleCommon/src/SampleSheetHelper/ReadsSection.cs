using System;
using System.Collections.Generic;
using System.Linq;

namespace ModuleCommon.SampleSheetHelper
{
    public class ReadsSection : SectionBase, ISampleSheetSection
    {
        public ReadsSection() : base(Sections.Reads)
        {
        }

        /// <summary>
        /// Accepts one or two rows, each with exactly one non-blank cell, and turns them into a
        /// list of read lengths.
        /// </summary>
        protected override bool GetDataCollection(string[][] data, ref SampleSheetHelperResponse resp)
        {
            //if we do not have any data, then add the error and return false
            if (data.Count() < 1)
            {
                resp.AddError("Reads section has no values. At least one read is required.");                
                return false;
            }

            //if we have more than 2 reads, thats not allowed for a run, so add the error and return false
            if (data.Count() > 2)
            {
                resp.AddError("Sample sheet contains more than two reads. Only two reads are allowed.");
                return false;
            }            

            //check to see if any of the rows do not have exactly 1 non-blank value
            var invalidRows = data.Where(readLine => readLine.Where(val => !String.IsNullOrWhiteSpace(val)).Count() != 1).ToList();

            //if invalid rows is > 0, then add the header and then the bad rows and exit
            if (invalidRows.Any())
            {
                foreach(var row in invalidRows)
                {
                    resp.AddError(String.Format("Invalid read value on this line:{0}", String.Join(",", row)));
                }
                
                return false;
            }

            //create a list of ints for the important data for the kit validation along with working as the dataObject
            List<int> readValues = new List<int>();

            foreach( var readLine in data)
            {
                int outVal;

                //try and parse this value, if we fail, add the error and continue on to the next line
                if(!Int32.TryParse(readLine[0], out outVal))
                {
                    resp.AddError(String.Format("Invalid read value on this line:{0}", String.Join(",", readLine)));
                    continue;
                }
                else
                {
                    //if we have read 1 defined and this is greater than 0, simply add it to
                    //the list of reads
                    if (readValues.Count == 1 && outVal == 0)
                    {
                        //break out here as they are likely adding defaults after the first 0 in the list, we do not care whats
                        //there as only the first 2 values are allowed...
                        break;
                    }
                    readValues.Add(outVal);
                }
            }            

            //set the dataObject to be the finished thing
            _dataObject = readValues;
           
            return true;

        }

        protected override Type GetSupportedDataType()
        {
            return typeof(List<int>);
        }


    }
}
