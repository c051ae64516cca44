/*
 * Validates the read lengths parsed from a sample sheet against fixed bounds and, for a named kit,
 * against the kit's read type. The constructor fetches kit details from the MAP connection at
 * once, so that call is made even when customKit is true and the kit checks are later skipped.
 * Validate collects range errors first. It stops early for an empty list, a missing first read or
 * a custom kit, and only then compares the read count with the kit's Paired or Single type.
 */
using Ralnedex.MAP.Api.Client.Interfaces;
using Ralnedex.MAP.Api.Model.Model;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ModuleCommon.SampleSheetHelper
{
    public class ReadsValidator : IValidate
    {
        private readonly IMapConnection _connection;
        private readonly IEnumerable<KitCompact> _kitInfoEnum;
        private readonly bool _customKit;


        public ReadsValidator(IMapConnection connection, string kitName, bool customKit)
        {
            _connection = connection;
            _customKit = customKit;
            var response = _connection.GetKitByName(kitName);
            _kitInfoEnum = response.Items;
        }
        public SampleSheetHelperResponse Validate<T>(object obj)
        {
            if (!(obj is List<int>))
            {
                throw new ArgumentException("reads data type is not valid type");
            }

            var retResponse = new SampleSheetHelperResponse
            {
                Section = Sections.Reads,
                HasError = false
            };

            var readList = obj as List<int>;

            foreach(int read in readList)
            {
                // Runs before the other checks, so a first read of 0 yields both this error and
                // "Read value 1 is missing".
                if (read < 1 || read > 1000)
                {
                    retResponse.HasError = true;
                    retResponse.ErrorList.Add(String.Format("Read value \" {0} \" is out of specified range (1-1000) ", read));
                }
            } 

            if(readList.Count < 1)
            {
                retResponse.HasError = true;
                retResponse.ErrorList.Add("There are no read values");
                return retResponse;
            }
            if (readList[0] < 1)
            {
                retResponse.HasError = true;
                retResponse.ErrorList.Add("Read value 1 is missing");
                return retResponse;
            }
            if (_customKit)
                return retResponse;


            // Uses the first kit returned; an empty result is reported as an error.
            if (_kitInfoEnum == null || !_kitInfoEnum.Any())
            {
                retResponse.HasError = true;
                retResponse.ErrorList.Add("Kit information was not found");
                return retResponse;
            }
            // Only the first kit returned is consulted; read types other than exactly "Paired" or
            // "Single" pass without count checks.
            string readType = _kitInfoEnum.ElementAt(0).ReadType;
            // Example: a Paired kit with reads [151] gets this error, while [151, 151] passes.
            if(readType == "Paired" && readList.Count < 2)
            {
                retResponse.HasError = true;
                retResponse.ErrorList.Add("There are less than 2 read values for a paired end run type");
            }
            if (readType == "Paired" && readList.Count > 1 && readList[1] < 1)
            {
                retResponse.HasError = true;
                retResponse.ErrorList.Add("Read value 2 for a paired end run type must be greater than 0");
            }

            // Example: a Single kit with reads [151, 151] fails here.
            if (readType == "Single" && readList.Count > 1 && readList[1] > 0)
            {
                retResponse.HasError = true;
                retResponse.ErrorList.Add("There are two read values for a single read run type");
            }
            
            return retResponse;
        }
    }
}
