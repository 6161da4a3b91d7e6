/*
 * Device model codes. The values are sparse, not sequential, so they cannot be derived from list
 * position, and casting an arbitrary int may give a value with no named member.
 */
namespace Veltelix.AtolDriverAdapter.Enum
{
    public enum SettingsModel
    {
        /// <summary>
        /// Zero marks an unknown model and is also the default of an unset field.
        /// </summary>
        LibfptrModelUnknown = 0,

        /// <summary>
        /// АТОЛ 25Ф
        /// </summary>
        LibfptrModelAtol25F = 57,

        /// <summary>
        /// АТОЛ 30Ф
        /// </summary>
        LibfptrModelAtol30F = 61,

        /// <summary>
        /// АТОЛ 55Ф
        /// </summary>
        LibfptrModelAtol55F = 62,

        LibfptrModelAtol22F = 63,

        LibfptrModelAtol52F = 64,

        LibfptrModelAtol11F = 67,

        LibfptrModelAtol77F = 69,

        /// <summary>
        /// АТОЛ 90Ф
        /// </summary>
        LibfptrModelAtol90F = 72,

        LibfptrModelAtol60F = 75,

        LibfptrModelAtol42Fs = 77,

        LibfptrModelAtol15F = 78,

        LibfptrModelAtol50F = 80,

        LibfptrModelAtol20F = 81,

        LibfptrModelAtol91F = 82,

        LibfptrModelAtol92F = 84,

        LibfptrModelAtolSigma10 = 86,

        LibfptrModelAtol50 = 100,

        /// <summary>
        /// The largest code, far above the other model numbers.
        /// </summary>
        LibfptrModelAtolAuto = 500,
    }
}
