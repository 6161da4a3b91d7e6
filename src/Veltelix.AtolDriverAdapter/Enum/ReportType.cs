/*
 * Report kinds, each with an explicit integer from 0 to 19 and no gaps. Because every value is
 * spelled out, reordering the members does not change their numbers.
 */
namespace Veltelix.AtolDriverAdapter.Enum
{
    public enum ReportType
    {
        /// <summary>
        /// Zero is also the default of an unset ReportType field, so an uninitialized value reads
        /// as this member.
        /// </summary>
        LibfptrRtCloseShift = 0,

        LibfptrRtX = 1,

        LibfptrRtLastDocument = 2,

        LibfptrRtOfdExchangeStatus = 3,

        LibfptrRtKktDemo = 4,

        LibfptrRtKktInfo = 5,

        LibfptrRtOfdTest = 6,

        LibfptrRtFnDocByNumber = 7,

        LibfptrRtQuantity = 8,

        LibfptrRtDepartments = 9,

        LibfptrRtOperators = 10,

        LibfptrRtHours = 11,

        LibfptrRtFnRegistrations = 12,

        LibfptrRtFnShiftTotalCounters = 13,

        LibfptrRtFnTotalCounters = 14,

        LibfptrRtFnNotSentDocumentsCounters = 15,

        LibfptrRtCommoditiesByTaxationTypes = 16,

        LibfptrRtCommoditiesByDepartments = 17,

        LibfptrRtCommoditiesBySums = 18,

        LibfptrRtStartService = 19,
    }
}
