/*
 * Status, step and file-type codes for an export run.
 */
using NavisworksPlugin.Box;
namespace NavisworksPlugin
{
    /// <summary>
    /// No member is 0, so default(ExportStatus) matches none of them.
    /// </summary>
    public enum ExportStatus
    {
        FAILED = 1,
        SERVER_REJECTED_AUTHENTICATION = 2,
        CONNECTION_ERROR = 3,
        REFILL_OPTIONS = 4,
        SOMEFAILED = 5,
        CANCELED = 6,
        SUCCESS = 10
    }

    public enum ExportSteps
    {
        /// <summary>
        /// The steps after NONE count up from 1, so COMPLETE is 11.
        /// </summary>
        NONE = 0,
        PROPERTIES,
        EXPORTROOMS,
        EXPORTVIEWS,
        EXPORT3D,
        VALIDATION_COMPLEXITY,
        EXPORTSHEETS,
        PACKAGING,
        UPLOADING,
        BOXUPLOADING,
        VALIDATING,
        COMPLETE
    }
    public enum FileType
    {
        rvt,
        ifc,
        dgn,
        none
    }
}
