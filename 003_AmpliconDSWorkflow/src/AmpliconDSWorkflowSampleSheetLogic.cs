/*
 * Supplies this workflow's fixed module settings and forwards every sample sheet write to the
 * shared ModuleCommon SampleSheetWriter, which controls the sheet layout; this class only fixes
 * the arguments it receives.
 */
namespace AmpliconDSWorkflow
{
    using System.IO;
    using System.Collections.Generic;
    using Ralnedex.MAP.Api.Client.Interfaces;
    using Ralnedex.MAP.Api.Model.Model;
    using ModuleCommon.SampleSheetHelper;

    public static class AmpliconDSWorkflowSampleSheetLogic
    {
        /// <summary>
        /// Static, so every write passes this same dictionary instance, setting variantannotation
        /// to MARS and legacyfastqgeneration to TRUE.
        /// </summary>
        private static Dictionary<string, string> moduleSettings = new Dictionary<string, string>() { { "variantannotation", "MARS" }, { "legacyfastqgeneration", "TRUE" } };

        /// <summary>
        /// Provide implementation to module common
        /// </summary>
        /// <param name="stream"></param>
        /// <param name="analysis"></param>
        /// <param name="run"></param>
        /// <param name="libraries"></param>
        /// <param name="uniqueManifests"></param>
        /// <param name="manifests"></param>
        /// <param name="connection"></param>
        /// <param name="module"></param>
        /// <param name="workflowName"></param>
        public static void WriteSampleSheet(Stream stream, Analysis analysis, Run run, List<Library> libraries, Dictionary<string, string> uniqueManifests, Dictionary<string, string> manifests, IMapConnection connection, string workflowName, Module module)
        {
            // manifests arrives keyed by library id and uniqueManifests by manifest file id. The
            // literal true, false, false and null arguments are the same on every call.
            ModuleCommon.SampleSheetHelper.SampleSheetWriter.WriteSampleSheet(stream, analysis, run, libraries, uniqueManifests, manifests, connection, true, workflowName, moduleSettings, false, false, module, null);
        }
    }
}
